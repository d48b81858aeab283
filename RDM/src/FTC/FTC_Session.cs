/*
 * Base for a firmware transfer session on one RDM device: Run wraps the subclass's RunImpl with
 * the running flag, a one-second timer that writes elapsed seconds into Statistics, cancellation
 * handling and statistics logging. Run links its token with a session-owned source, so either the
 * caller's token or Cancel() stops RunImpl. On cancellation it asks the device to drop an open
 * session id before rethrowing. On any other failure it marks the owner task ERROR and wraps the
 * exception. Device, slot and directory are all reached through OwnerTask, so it must be set
 * before Run.
 */
using Core;
using Core.Ext;
using Core.Misc;
using RDM.Ext;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

namespace RDM.FTC;

/// <summary>
/// Updateable Device File Transfer Complete Session.
/// Handles the firmware update of RDM device.
/// </summary>
public abstract class FTC_Session : CObject, IDisposable
{
    [Internal]
    public IProperty<bool> IsRunningProperty;
    [Internal]
    public IProperty<UpdateTask> OwnerTaskProperty;
    [Internal]
    public IProperty<FTC_Parameters> ParametersProperty;
    [Internal]
    public IProperty<Statistics> StatisticsProperty;

    public FTC_Parameters Parameters
    {
        get => ParametersProperty.Value;
        set => ParametersProperty.Value = value;
    }

    public Statistics Statistics
    {
        get => StatisticsProperty.Value;
        set => StatisticsProperty.Value = value;
    }

    public UpdateTask OwnerTask
    {
        get => OwnerTaskProperty.Value;
        set => OwnerTaskProperty.Value = value;
    }

    /// <summary>
    /// Dereferences OwnerTask directly, while FileSlot yields null when OwnerTask is null.
    /// </summary>
    public IRDMDevice Device => OwnerTask.Device;
    public IRDMDeviceLine DeviceLine => OwnerTask.Device.GetComponent<IRDMDeviceLine>();
    public FileSlot FileSlot => OwnerTask?.Target;
    public FTC_Directory FTCDirectory => OwnerTask?.Target.FTCDirectory;
    public IRDMUniverse Universe => Device.FindParent<IRDMUniverse>();

    public bool IsRunning
    {
        get => IsRunningProperty.Value;
        set => IsRunningProperty.Value = value;
    }

    public FTC_Session(UpdateTask ownerTask)
    {
        // The property objects are registered before OwnerTask is assigned, because every wrapper
        // setter writes through them.
        ParametersProperty = AddCompileTimeProperty("Parameters", new FTC_Parameters());
        StatisticsProperty = AddCompileTimeProperty("Statistics", new Statistics());
        OwnerTaskProperty = AddCompileTimeProperty("OwnerTask", null as UpdateTask);
        IsRunningProperty = AddCompileTimeProperty("IsRunning", false);
        OwnerTask = ownerTask;
    }

    /// <summary>
    /// Session-owned cancellation: Cancel() signals it, and Run links it with the caller's token.
    /// </summary>
    CancellationTokenSource CancelSessionSource = new CancellationTokenSource();

    /// <summary>
    /// Start FTC update session.
    /// </summary>
    public async Task Run(IProgress<float> progress = null, CancellationToken c = default)
    {
        // Cancelling either the session source or c cancels the token that RunImpl receives.
        var cancelSource = CancellationTokenSource.CreateLinkedTokenSource(CancelSessionSource.Token, c);

        CThreadTimer timer = new CThreadTimer(TimeSpan.FromSeconds(1));

        try
        {
            IsRunning = true;
            // Test mode is copied from the directory at start, and later steps read it from
            // Parameters.
            Parameters.TestMode = FTCDirectory.TestMode;

            using var h = timer.OnElapsed.Subscribe(elapsedTime =>
            {
                // Truncated to whole seconds, so 12.8 s is stored as 12.
                Statistics.TotalElapsedTime = (uint)timer.ElapsedTime.TotalSeconds;
            });

            timer.Start();

            await RunImpl(progress, cancelSource.Token);

            // Progress is reset to 0 only after a successful run.
            progress?.Report(0);

            Log.Write(BuildStatisticsLogItem(), Device.RdmUid.ToString());
        }
        catch (OperationCanceledException ex)
        {
            Log.Write($"Session {GetType().Name} canceled. Shutting down.", Device.RdmUid.ToString());
            // Only a running session with a non-zero id is cancelled on the device; id 0 is
            // treated as no session.
            if (IsRunning && Parameters.SessionId != 0)
            {
                await FTC_SessionExt.Cancel(this, Parameters.SessionId);
            }
            // Cleared so the session no longer refers to the cancelled device session.
            Parameters.SessionId = 0;
            // Rethrown unwrapped, so callers see cancellation rather than the failure wrapper
            // below.
            throw;
        }
        catch (Exception ex)
        {
            OwnerTask.UpdateState = UpdateState.ERROR;
            Log.Write(BuildStatisticsLogItem(), Device.RdmUid.ToString());
            // Any failure other than cancellation is wrapped with the session type name, and the
            // original becomes the inner exception.
            throw new Exception($"Session {GetType().Name} finally failed.", ex);
        }
        finally
        {
            // Runs on every exit path, so IsRunning is false after success, cancellation or
            // failure.
            IsRunning = false;
            timer.Stop();
        }
    }
    protected abstract Task RunImpl(IProgress<float> progress = null, CancellationToken c = default);

    protected void OnTick(long elapsedMilliseconds)
    {

    }

    /// <summary>
    /// Only signals the session token; RunImpl observes it through the linked token, and Run's
    /// cancellation handler then runs.
    /// </summary>
    public async Task Cancel() => CancelSessionSource.Cancel();

    /// <summary>
    /// Builds one parent debug entry with a child entry per statistics counter; it is logged on
    /// success and on failure.
    /// </summary>
    private LogItem BuildStatisticsLogItem()
    {
        var s = Statistics;

        LogItem l = new LogItem(LogType.Debug, "Session finished.");
        l.Add(new LogItem(LogType.Debug, $"AvgInterPacketDelay: {s.AvgInterPacketDelay}"));
        l.Add(new LogItem(LogType.Debug, $"MinInterPacketDelay: {s.MinInterPacketDelay}"));
        l.Add(new LogItem(LogType.Debug, $"MaxInterPacketDelay: {s.MaxInterPacketDelay}"));
        l.Add(new LogItem(LogType.Debug, $"PacketsSend: {s.PacketsSend}"));
        l.Add(new LogItem(LogType.Debug, $"PacketsAcknowledged: {s.PacketsAcknowledged}"));
        l.Add(new LogItem(LogType.Debug, $"Retries: {s.Retries}"));
        l.Add(new LogItem(LogType.Debug, $"TotalElapsedTime: {s.TotalElapsedTime}"));

        return l;
    }
}

/// <summary>
/// Context information describing an existing FTC session conflict.
/// </summary>
public class FTC_SessionConflictContext
{
    /// <summary>
    /// Session id the device reported as already open; it is handed to the conflict handler
    /// together with the requested flags.
    /// </summary>
    public RDM.DeviceComponents.FTC.FTC_SessionId ExistingSessionId { get; init; }
    public required IRDMDevice Device { get; init; }
    public required FileSlot FileSlot { get; init; }
    public RDM.DeviceComponents.FTC.FTC_TransferFlags RequestedTransferFlags { get; init; }
}
