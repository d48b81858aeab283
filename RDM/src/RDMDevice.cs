/*
 * Device component that keeps an RDM device in step with its device line. Initialize subscribes to
 * local property changes, to added properties and to two message-bus messages, and ties all of
 * them to Disposables. Local edits to PROPERTY-category pids are throttled and sent as SET
 * requests. Invoking a CAction property sends a SET request for METHOD_CALL pids. A
 * SynchronizeProperties message starts a parallel poll of GET requests whose responses are mapped
 * back onto the device, and an InitialDiscovery message runs full discovery as a device task and
 * then raises DiscoveryCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Core.Ext;
using DynamicData;
using RDM.PID.PD;
using static Core.CModules;

namespace RDM;

/// <summary>
/// Empty marker messages; the subscriptions in Initialize react to their type, not to any content.
/// </summary>
public class SynchronizeProperties
{
}

public class InitialDiscovery
{
}

public class RDMDevice : CComponent, IDisposable
{
    /// <summary>
    /// Invoked after the initial discovery task has finished; when it is null, nothing is called.
    /// </summary>
    public Action DiscoveryCompleted;

    protected IRDMDevice RdmDevice => Base<IRDMDevice>();
    protected IRDMDeviceLine RdmDeviceLine => GetComponent<IRDMDeviceLine>();

    /// <summary>
    /// Dispose cancels this source.
    /// </summary>
    protected CancellationTokenSource PollCancellation = new();

    public override void Initialize()
    {
        // Changes that come from the network are filtered out, so values just read from the device
        // are not sent back; the remaining changes pass through a 400 ms ThrottleProperties window
        // before a SET is sent.
        RdmDevice.Changed.Where(p => p.ChangedSource != ChangedSource.NETWORK).ThrottleProperties(TimeSpan.FromMilliseconds(400)).Select(async p => { await OnPropertyChanged(p); }).Subscribe().DisposeWith(Disposables);
        RdmDevice.Properties.Connect().OnItemAdded(OnPropertyAdded).Subscribe().DisposeWith(Disposables);
        // A SynchronizeProperties message starts a parallel poll that includes DEVICE_INFO and
        // uses the bus's cancellation token.
        RdmDevice.MessageBus.SubscribeAsync((SynchronizeProperties _, CancellationToken c) => PollProperties(true, c: c)).DisposeWith(Disposables);
        RdmDevice.MessageBus.SubscribeAsync((InitialDiscovery message, CancellationToken c) => StartInitialDiscoveryTask(message)).DisposeWith(Disposables);
    }

    protected void OnPropertyAdded(IProperty p)
    {
        // An FTC_Directory property makes sure an Update action exists, and every CAction property
        // gets its Invoked event wired to OnActionTriggered.
        switch (p)
        {
            case IProperty<FTC.FTC_Directory> ftcDir:
                RdmDevice.GetOrCreateProperty<CAction>("Update", new CAction());
                return;
            case IProperty<CAction> action:
            {
                var v = action.Value;
                v.Invoked += async () => await OnActionTriggered(action);
                break;
            }
        }
    }

    private IEnumerable<IProperty> GetDiscoverySet()
    {
        // CAction-valued properties are never polled, and in minimal mode only properties tagged
        // with the MINIMAL category remain.
        var sourceSet = RdmDevice.Properties.Items
            .Where(p => !typeof(CAction).IsAssignableFrom(p.ValueType));

        var resultSet = Get<RDMModule>().Settings.MinimalDiscoveryMode
            ? sourceSet.Where(p => p.Categories.Contains("MINIMAL"))
            : sourceSet;

        return resultSet;
    }

    public async Task FullDiscovery(CancellationToken c)
    {
        await DeviceDiscovery.FullDiscovery(RdmDevice, c);
    }

    private IEnumerable<(IProperty, PDSection)> EnumerateDiscoveryRequests(bool includeDevInfo)
    {
        foreach (var discoveryProp in GetDiscoverySet())
        {
            // In RDM, DEVICE_INFO already reports the current personality and DMX start address,
            // so these two are skipped while DEVICE_INFO is polled separately.
            if (includeDevInfo && (discoveryProp.Pid() == ParameterId.DMX_PERSONALITY ||
                                    discoveryProp.Pid() == ParameterId.DMX_START_ADDRESS))
            {
                continue;
            }

            // Pids for which Get returns null produce no request and are left out of the poll.
            var request = PIDDefinition.Get(discoveryProp.Pid())?.CreateGetRequest();
            if (request != null)
            {
                yield return (discoveryProp, request);
            }
        }
    }

    private async Task PollSingleProperty(string propertyName,
        PDSection request,
        Func<PDSection, CancellationToken, Task<PDSection>> requestMethod,
        CancellationToken c)
    {
        try
        {
            // Errors from the request or the mapping are logged with the property name and device
            // UID, so one failed property does not fail the whole poll.
            var response = await requestMethod(request, c);
            PDMapper.MapTo(RdmDevice, response);
        }
        catch (Exception e)
        {
            Log.Exception(new Exception($"Failed to poll property {propertyName} on device {RdmDevice.Name} {RdmDevice.RdmUid}.", e));
        }
    }

    protected async Task StartInitialDiscoveryTask(InitialDiscovery message)
    {
        // The token that FullDiscovery receives comes from the DiscoveryTask, not from the message
        // bus.
        var discoveryTask = new DiscoveryTask(RdmDevice, async ct =>
        {
            await FullDiscovery(ct);
        });

        await RdmDevice.RunTask(discoveryTask);

        DiscoveryCompleted?.Invoke();
    }

    public async Task PollProperties(bool pollParallel, bool includeDevInfo = true, CancellationToken c = default)
    {
        var pollActions = new List<Func<Task>>();

        if (includeDevInfo)
        {
            var deviceInfoRequest = PIDDefinition.Get(ParameterId.DEVICE_INFO).CreateGetRequest();
            // DEVICE_INFO uses the line's shorter RDMRequest overload, while each discovery
            // property is requested with the explicit arguments 3000 and 3.
            pollActions.Add(() => PollSingleProperty(ParameterId.DEVICE_INFO.ToString(), deviceInfoRequest,
                (request, token) => RdmDeviceLine.RDMRequest(request, token),
                c));
        }

        foreach (var discoveryRequest in EnumerateDiscoveryRequests(includeDevInfo))
        {
            pollActions.Add(() => PollSingleProperty(discoveryRequest.Item1.Name, discoveryRequest.Item2,
                (request, token) => RdmDeviceLine.RDMRequest(request, 3000, 3, token),
                c));
        }

        // Parallel mode starts every request at once, and sequential mode awaits each one before
        // starting the next.
        if (pollParallel)
        {
            await Task.WhenAll(pollActions.Select(action => action.Invoke()));
        }
        else
        {
            foreach (var action in pollActions)
            {
                await action.Invoke();
            }
        }
    }

    protected async Task OnActionTriggered(IProperty p)
    {
        var pid = p.Pid();
        // UNDEFINED marks properties with no RDM parameter behind them, so nothing is sent.
        if (pid == ParameterId.UNDEFINED) { return; }

        var def = PIDDefinition.Get(pid);
        // Only METHOD_CALL pids send anything here, and the SET request goes out without device
        // values mapped into it, unlike in OnPropertyChanged.
        if (def.Category == PIDCategory.METHOD_CALL)
        {
            Log.Write($"Pid {pid} of method call type is invoked.");

            var request = def.CreateSetRequest();
            await RdmDeviceLine.RDMRequest(request, 2500);

            // After FactoryDefaults the properties are read again without DEVICE_INFO, so
            // personality and start address are polled one by one instead of being skipped.
            if (p.Name == "FactoryDefaults")
            {
                await PollProperties(true, false);
            }
        }
    }

    protected async Task OnPropertyChanged(IProperty p)
    {
        var pid = p.Pid();
        if (pid == ParameterId.UNDEFINED) { return; }

        var def = PIDDefinition.Get(pid);
        if (def.Category == PIDCategory.PROPERTY)
        {
            Log.Write($"Pid {pid} of property type sending change.");

            var request = def.CreateSetRequest();
            // The request is filled through PDMapper.MapFrom from the device before it is sent.
            PDMapper.MapFrom(RdmDevice, request);

            await RdmDeviceLine.RDMRequest(request, 2500);
        }
    }

    /// <summary>
    /// Only cancels PollCancellation; the subscriptions are held in Disposables.
    /// </summary>
    public void Dispose()
    {
        PollCancellation.Cancel();
    }
}
