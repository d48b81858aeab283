/*
 * Runs discovery for one RDM device in two stages. First it gets the model description and device
 * info and maps each response onto the device. Then it reads the supported parameter list and
 * passes the device line to each discovery module whose AppliesTo accepts it. Modules are created
 * once, in the static constructor, and are reused for every device. The ParallelDiscovery setting
 * chooses whether the work inside each stage runs at once or one task after another. Request
 * failures are logged rather than thrown, but cancellation of module tasks reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Core.Ext;
using static Core.CModules;

namespace RDM;

public static class DeviceDiscovery
{
    private static List<IDiscoveryModule> DiscoveryModules;

    static DeviceDiscovery()
    {
        DiscoveryModules  = new List<IDiscoveryModule>();
        // Distinct subtypes are instantiated here a single time, so every later discovery shares
        // these module instances.
        typeof(IDiscoveryModule).Subtypes().Distinct().Instantiate<IDiscoveryModule>().ForEach(b => DiscoveryModules.Add(b));
    }

    private static async Task DiscoverSupportedParameters(IRDMDevice d, bool discoverParallel, CancellationToken c = default)
    {
        var tasks = new List<Task>();
        var line = d.GetComponent<IRDMDeviceLine>();

        try
        {
            var request = PIDDefinition.Get(ParameterId.SUPPORTED_PARAMETERS).CreateGetRequest();
            var response = await line.RDMRequest(request, c);
            // Any failure here, including a response that fails this cast, only logs a warning,
            // and discovery goes on with whatever SupportedParameters already holds.
            var parameterList = (List<ParameterId>)response["SupportedParameters"];
            foreach (var p in parameterList)
            {
                line.SupportedParameters.Add(p);
            }
        }
        catch (Exception e)
        {
            Log.Warning("Failed to get supported parameters for device " + d.Name + ".");
        }

        // Minimal mode keeps only the FTC parameters that the device also reports; otherwise
        // DiscoveryParameters refers to the same set object as SupportedParameters.
        if (Get<RDMModule>().Settings.MinimalDiscoveryMode)
        {
            line.DiscoveryParameters = new HashSet<ParameterId>(IRDMDeviceLine.FTC_Parameters);
            line.DiscoveryParameters.IntersectWith(line.SupportedParameters);
        }
        else
        {
            line.DiscoveryParameters = line.SupportedParameters;
        }

        // Modules are chosen by DiscoveryParameters as set just above, and each one also receives
        // the discoverParallel flag.
        DiscoveryModules
            .Where(b => b.AppliesTo(line))
            .ForEach(b => { tasks.Add(b.Discover(line, discoverParallel, c)); });

        // Cancellation passes through to the caller; any other failure from a module is only
        // logged.
        try
        {
            if (discoverParallel)
            {
                await Task.WhenAll(tasks);
            }
            else
            {
                await tasks.WhenSequence();
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Exception(e);
        }
    }

    private static async Task RequestAndMap(IRDMDevice d, ParameterId pid, CancellationToken c = default)
    {
        try
        {
            var line = d.GetComponent<IRDMDeviceLine>();
            var request = PIDDefinition.Get(pid).CreateGetRequest();
            var response = await line.RDMRequest(request, c);

            PDMapper.MapTo(d, response);
        }
        catch (Exception e)
        {
            Log.Exception(new Exception($"Error while retrieving pid {pid}.", e));
        }
    }

    private static async Task BuildBasicProperties(IRDMDevice d, bool discoverParallel = true,
        CancellationToken c = default)
    {
        var propertyQueryList = new List<Func<Task>>();
        var pidList = new List<ParameterId>
        {
            ParameterId.DEVICE_MODEL_DESCRIPTION,
            ParameterId.DEVICE_INFO
        };
        foreach (var pid in pidList)
        {
            // Each pid gets its own closure, and RequestAndMap catches its own errors, so one
            // failed pid does not stop the other.
            propertyQueryList.Add(() => RequestAndMap(d, pid, c));
        }

        if (discoverParallel)
        {
            await Task.WhenAll(propertyQueryList.Select(t => t()));
        }
        else
        {
            foreach (var t in propertyQueryList)
            {
                await t();
            }
        }
    }

    /// <summary>
    /// The two stages run strictly in order; the ParallelDiscovery setting only affects the work
    /// inside each stage.
    /// </summary>
    public static async Task FullDiscovery(IRDMDevice device, CancellationToken c = default)
    {
        var discoverParallel = Get<RDMModule>().Settings.ParallelDiscovery;
        Log.Write($"Start discover {device.Name}, ParallelMode: {discoverParallel}");
        await BuildBasicProperties(device, discoverParallel, c);
        await DiscoverSupportedParameters(device, discoverParallel, c);
    }
}
