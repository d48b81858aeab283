using System;
using System.Collections.Generic;
using LanteTra.Interfaces;

namespace LanteTra.Services;

/// <summary>
/// Keeps the app on the screen while a patch is in progress.
/// </summary>
/// <remarks>
/// <para>
/// Acquisition uses an owner-based protocol because more than one process step can overlap.
/// The screen stays on while at least one owner holds the service.
/// </para>
/// <para>
/// The platform access is delivered by <see cref="Register"/>. On platforms without a registered
/// implementation <see cref="IsAvailable"/> stays <see langword="false"/> and every call is a quiet no-op.
/// </para>
/// </remarks>
public sealed class KeepAwakeService
{
    private const string LogSource = "KeepAwake";

    /// <summary>
    /// Single process-wide instance; the private constructor keeps callers from creating a second
    /// owner set.
    /// </summary>
    public static KeepAwakeService Instance { get; } = new KeepAwakeService();

    private IKeepAwakeService? _platformService;

    /// <summary>
    /// The owners currently holding the screen awake. The set keeps every owner exactly once, so a
    /// repeated <see cref="Acquire"/> or <see cref="Release"/> (e.g. from a retry loop) cannot
    /// miscount, and releasing an owner that was never acquired is a no-op.
    /// </summary>
    private readonly HashSet<string> _owners = new HashSet<string>(StringComparer.Ordinal);
    private readonly object _gate = new object();

    private KeepAwakeService() { }

    /// <summary>
    /// <see langword="true"/> when the running platform implements the feature; hide any setting
    /// that depends on it otherwise.
    /// </summary>
    public bool IsAvailable => _platformService != null;

    /// <summary>
    /// <see langword="true"/> while at least one owner holds the service, i.e. while the app is
    /// being prevented from turning the screen off.
    /// </summary>
    public bool IsKeepingAwake
    {
        get
        {
            lock (_gate)
            {
                return _owners.Count > 0;
            }
        }
    }

    /// <summary>
    /// Registers the platform implementation. A platform that has none simply never calls this.
    /// </summary>
    /// <remarks>
    /// If an owner is already holding the service when the implementation arrives, the screen is
    /// switched on right away so no owner ever waits unserved.
    /// </remarks>
    public void Register(IKeepAwakeService service)
    {
        ArgumentNullException.ThrowIfNull(service);

        bool mustApply;
        lock (_gate)
        {
            _platformService = service;
            // Read under the same lock as the assignment, so an Acquire racing with registration
            // is either seen here or sees the new service itself.
            mustApply = _owners.Count > 0;
        }

        LogService.Instance.Info(LogSource, $"Keep awake service registered: {service.GetType().Name}");

        if (mustApply)
        {
            Apply(service, keepScreenOn: true);
        }
    }

    /// <summary>
    /// Keeps the screen on on behalf of <paramref name="owner"/>.
    /// </summary>
    public void Acquire(string owner)
    {
        // An empty owner name is rejected here, while Release quietly ignores it, so a cleanup
        // path never throws.
        ArgumentException.ThrowIfNullOrEmpty(owner);

        IKeepAwakeService? service;
        lock (_gate)
        {
            // Only the first owner switches the screen on; every owner is recorded, since
            // releasing one of them must not allow the screen to turn off as long as another owner
            // is still active.
            if (!_owners.Add(owner) || _owners.Count != 1)
            {
                return;
            }

            service = _platformService;
        }

        Apply(service, keepScreenOn: true);
    }

    /// <summary>
    /// Releases the awake lock held for <paramref name="owner"/>.
    /// </summary>
    public void Release(string owner)
    {
        if (string.IsNullOrEmpty(owner))
        {
            return;
        }

        IKeepAwakeService? service;
        lock (_gate)
        {
            // Only the last owner switches the screen off again; an owner that was never
            // acquired (or was already released) is ignored.
            if (!_owners.Remove(owner) || _owners.Count != 0)
            {
                return;
            }

            service = _platformService;
        }

        // Reached only when the last recorded owner left, so screen-off is sent once per acquire
        // cycle.
        Apply(service, keepScreenOn: false);
    }

    /// <summary>
    /// Forwards the state to the platform. Called outside the lock so a service that reaches back
    /// into the app cannot deadlock on this object.
    /// </summary>
    private static void Apply(IKeepAwakeService? service, bool keepScreenOn)
    {
        // No platform implementation registered: owners are still counted, and Register applies
        // the state later.
        if (service == null)
        {
            return;
        }

        try
        {
            service.SetKeepScreenOn(keepScreenOn);
            LogService.Instance.Info(LogSource,
                keepScreenOn ? "Screen is kept on." : "Screen may turn off again.");
        }
        catch (Exception ex)
        {
            // A platform failure is logged and swallowed so Acquire and Release never throw from
            // the platform call.
            LogService.Instance.Error(LogSource, $"Could not change the keep screen on state: {ex.Message}");
        }
    }
}
