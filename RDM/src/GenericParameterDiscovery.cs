/*
 * Discovers an RDM device's parameters by sending GET requests and mapping each response onto the
 * device object through PDMapper. Discover walks the line's discovery parameters plus the basic
 * set; method-call PIDs get an action property on the device or on a mapped sub-object instead of
 * a request, while property PIDs queue a request job. When a PID has descriptions,
 * DiscoverAndMapDescriptions reads the supported count from the response and requests one
 * description per index. Queued jobs run through WhenAll, in parallel or not per the flag, and
 * each job logs its own failure rather than stopping the others.
 */
using Core;
using Core.Ext;
using RDM.FTC;
using RDM.PID;
using RDM.PID.PD;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RDM
{
    public class GenericParameterDiscovery : IDiscoveryModule
    {
        public bool AppliesTo(IRDMDeviceLine device)
            => true;

        protected async Task DiscoverAndMapDescriptions(IRDMDeviceLine device, PDSection mainResponse, bool discoverParallel = false, CancellationToken c = default)
        {
            var dev = device.Base<IRDMDevice>();

            // Property 1 of the response is taken as the number of supported entries;
            // Convert.ChangeType throws if that value cannot be converted to a uint.
            var supportedCount = (uint)Convert.ChangeType(mainResponse.GetProperty(1).Value, typeof(uint));
            var pid_def = mainResponse.PIDDefinition;

            var tasks = new List<Func<Task>>();

            // The loop runs from 1 through the count, so a count of 4 requests indexes 1, 2, 3
            // and 4, and a count of 0 requests nothing.
            for (uint supported_idx = 1; supported_idx <= supportedCount; supported_idx++)
            {
                // The loop variable is copied so each deferred job captures its own index instead
                // of the value the loop ends with.
                var index = supported_idx;

                tasks.Add(async () =>
                {
                    try
                    {
                        var desc_request = PIDDefinition.Get(pid_def.DescriptionPid).CreateGetRequest();
                        desc_request.GetProperty(0).Value = index;

                        var desc_response = await device.RDMRequest(desc_request, c);
                        PDMapper.MapTo(dev, desc_response);
                    }
                    catch (Exception e)
                    {
                        // A failed index is logged and skipped, so the remaining descriptions are
                        // still requested.
                        Log.Exception(new Exception($"Failed to get description for {pid_def.Pid} at index {index}.", e));
                    }
                });
            }

            await tasks.WhenAll(discoverParallel);
        }

        protected static IPropertyBag GetOrCreateTargetObject(MapToAttribute m, ICObject target)
        {
            var p = target.GetOrCreateProperty(m.ObjectType, m.TargetPath);

            // An existing property bag at the target path is reused; otherwise a new object of the
            // mapped type is created, stored in the property and returned.
            return p.Value as IPropertyBag ?? (p.Value = m.ObjectType.CreateInstance<CObject>(m.TargetPath)) as IPropertyBag;
        }

        protected IProperty SetOrCreateTargetProperty(IProperty p, ICObject target)
        {
            IProperty target_p = null;
            // With a MapTo attribute the property is copied onto the sub-object at the attribute's
            // path; without one it goes straight onto the target.
            var p_map_to = p.Attributes.Get<MapToAttribute>();

            if (p_map_to != null)
                target_p = GetOrCreateTargetObject(p_map_to, target).SetOrCreatePropertyFrom(p);
            else
                target_p = target.SetOrCreatePropertyFrom(p);

            return target_p;
        }

        public async Task Discover(IRDMDeviceLine device, bool discoverParallel = false, CancellationToken c = default)
        {
            var dev = device.Base<IRDMDevice>();
            var tasks = new List<Func<Task>>();

            // The basic parameters are appended, so they are queried even when DiscoveryParameters
            // omits them; Concat does not remove a PID present in both sets.
            foreach (ParameterId p in device.DiscoveryParameters.Concat(IRDMDeviceLine.BasicParameters))
            {
                var pid_def = PIDDefinition.Get(p);

                // A PID with no definition gives null here and falls to the else branch, where the
                // type pattern skips it.
                if (pid_def?.IsMethodCall ?? false)
                {
                    var inv_target = dev as IPropertyBag;

                    if (pid_def.GetType().GetAttribute<MapToAttribute>() is MapToAttribute m)
                        inv_target = GetOrCreateTargetObject(m, dev);

                    // Method-call PIDs are registered as an action named after the definition's
                    // type, and no request is sent for them.
                    inv_target.GetOrCreateProperty<CAction>(pid_def.GetType().Name, new CAction(null, null));
                }
                else
                {
                    if (pid_def is PIDDefinition d && d.IsProperty)
                    {
                        tasks.Add(async () =>
                        {
                            try
                            {
                                var get_request = pid_def.CreateGetRequest();

                                var get_response = await device.RDMRequest(get_request, c);
                                PDMapper.MapTo(dev, get_response);

                                if (pid_def.HasDescription)
                                {
                                    try
                                    {
                                        // Descriptions are requested only after the main GET has
                                        // been mapped, because their count comes from that
                                        // response.
                                        await DiscoverAndMapDescriptions(device, get_response, discoverParallel, c);
                                    }
                                    catch (AggregateException e)
                                    {
                                        // Only AggregateException is handled here; other failures
                                        // reach the outer catch and are logged there.
                                        Log.Write($"{e.InnerExceptions.Count} description requests failed.");
                                        Log.Exception(e);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Exception(new Exception($"Failed to build property {pid_def.Pid} for device {device.Name}.", e));
                            }
                        });
                    }
                }
            }

            // The list holds factories rather than started tasks, so no request is sent before
            // this call.
            await tasks.WhenAll(discoverParallel);
        }
    }
}
