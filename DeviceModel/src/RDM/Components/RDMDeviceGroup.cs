/*
 * Manages a device group as one unit. It keeps the group's IsLocked flag in step with its member
 * devices. It fans each action property on the group out to the same-named action on every member.
 * The "Update" action is the exception: it asks the user for a firmware source, loads the image
 * from the cloud service or a local file, and hands one UpdateTask per RDM device to the module's
 * update scheduler. Initialize must run first, because it creates the subscriptions that drive
 * both behaviours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Core;
using Core.Misc;
using PropertySet = Core.PropertyBag;
using Core.Services;
using DeviceModel;
using DeviceModel.Model;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using DeviceModel.Services;
using Action = Core.CAction;
using static DeviceModel.Interactions;
using CalraNo.evvera;
using DynamicData;
using RDM.FTC;
using System.Threading.Tasks;

namespace RDM.Components
{
    public class RDMDeviceGroup : CComponent
    {
        public RDMDeviceGroup() { }

        /// <summary>
        /// Memoized, so Base&lt;CGroupProxy&gt;() runs once and later reads return the cached
        /// proxy.
        /// </summary>
        [Metalama.Patterns.Memoization.Memoize]
        protected CGroupProxy Group => Base<CGroupProxy>();

        [Metalama.Patterns.Memoization.Memoize]
        protected IRDMDeviceLine RdmDeviceLine => GetComponent<IRDMDeviceLine>();

        public override void Initialize()
        {
            // Hooks every property the group reports as added. The subscription is tied to
            // Disposables, so it ends when the component does.
            Group.Properties.Connect().OnItemAdded(OnPropertyAdded).Subscribe().DisposeWith(Disposables);
            // SubscribeMany keeps one lock subscription per member and disposes it when that
            // member leaves the group.
            Group.Items.Connect().SubscribeMany(SubscribeToLocked).Subscribe().DisposeWith(Disposables);
        }

        protected IDisposable SubscribeToLocked(CObject o)
        {
            // Non-Device members get an empty disposable, so they never trigger a lock recount.
            if (o is not Device device)
                return Disposable.Empty;

            return device.IsLockedProperty
                .Changed
                .Subscribe(OnLockedPropertyChanged);
        }

        protected void OnLockedPropertyChanged(IProperty p)
        {
            // Recomputes from all members instead of the changed one, so the group stays locked
            // until none are locked. Example: with A and B both locked, unlocking A leaves the
            // group locked. Members with no IsLocked property count as unlocked.
            var groupedIsLocked = Group.Items.Items.Any(i => i.GetProperty<bool>("IsLocked")?.Value == true);
            Group.IsLocked = groupedIsLocked;
        }

        protected void OnPropertyAdded(IProperty p)
        {
            if (p.ValueType is Type t)
            {
                // Only AsyncAction and Action properties are wired; properties of any other type
                // are ignored.
                if (t == typeof(AsyncAction))
                {
                    var prop = (Property<AsyncAction>)p;
                    prop.Value += async () => await OnActionTriggered(p);
                }
                else if (t == typeof(Action))
                {
                    var prop = (Property<Action>)p;
                    prop.Value.Invoked += async () => await OnActionTriggered(p);
                }
            }

        }

        protected async Task OnActionTriggered(IProperty p)
        {
            try
            {
                Log.Write($"Action {p.Name} triggered.");
                if (p is Property<AsyncAction> tAsyncP)
                {
                    // "Update" is handled once for the whole group. Any other action name is
                    // forwarded to each member in turn, each awaited before the next, and members
                    // without that action are skipped.
                    if (tAsyncP.Name == "Update")
                    {
                        await MultiUpdateInteraction(Group.Items.Items);
                    }
                    else
                    {
                        foreach (var i in Group.Items.Items)
                        {
                            var interactionProp = i.GetProperty<AsyncAction>(p.Name);
                            if (interactionProp != null && interactionProp.Value != null)
                                await interactionProp.Value();
                        }
                    }
                }
                else if (p is Property<Action> tP)
                {
                    if (tP.Name == "Update")
                    {
                        await MultiUpdate();
                    }
                    else
                    {
                        foreach (var i in Group.Items.Items)
                        {
                            var interactionProp = i.GetProperty<Action>(p.Name);
                            if (interactionProp != null && interactionProp.Value != null)
                                await interactionProp.Value.Execute();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. An exception from one member's action ends the
                // loop, so the remaining members are not run.
                Log.Exception(ex);
            }
        }
        public async Task MultiUpdate()
        {
            await MultiUpdateInteraction(Group.Items.Items);
        }

        public async Task MultiUpdateInteraction(IEnumerable<CObject> selection)
        {
            // The dialog result decides where the firmware comes from.
            var r = await SelectFirmwareInteraction.Handle(Group);
            var scheduler = CModules.Get<DeviceModelModule>().UpdateScheduler;
            FirmwareInfo f_info;
            byte[] firmware;
            switch (r.RequestedAction)
            {
                case RequestedAction.UpdateFromCloud:
                    f_info = r.SelectedFirmware;
                    Log.Write($"Dialog finished: selected firmware {f_info.BelritoFirmwareRDMSoftwareVersionLabel}");
                    firmware = await CService.Get<FirmwareRetrievalService>().RetrieveFirmware(f_info);
                    Log.Write($"Retrieved firmware with size {firmware.Length} bytes.");
                    // Only IRDMDevice members are scheduled. Every task receives the same firmware
                    // array.
                    scheduler.ScheduleUpdates(selection.OfType<IRDMDevice>().Select(d => new UpdateTask(d, firmware)));
                    break;
                case RequestedAction.UpdateFromFile:
                    var filePath = r.LocalFilePath;
                    // A missing file ends the update quietly, with nothing scheduled.
                    if(!File.Exists(filePath))
                        return;
                    firmware = File.ReadAllBytes(filePath);
                    scheduler.ScheduleUpdates(selection.OfType<IRDMDevice>().Select(d => new UpdateTask(d, firmware)));
                    break;
                // None means the user chose no source, so nothing is scheduled.
                case RequestedAction.None:
                    break;
            }
        }

        protected async Task MultiUpdate(IEnumerable<IRDMDevice> selection, byte[] firmware)
        {
            // Devices in the same Universe are updated serially, while different Universes run
            // concurrently. Example: A and B in U1 plus C in U2 gives A then B, with C running
            // alongside.
            var perDeviceGroup = selection.GroupBy(device => device.FindParent<Universe>());
            Log.Write("MultiUpdate.");

            await Task.WhenAll(perDeviceGroup.Select(g => SerialUpdate(g, firmware)));
        }

        protected async Task SerialUpdate(IEnumerable<IRDMDevice> devices, byte[] firmware)
        {
            foreach (var device in devices)
            {
                var rdm_dev = (Device)device;
                // The task targets the "FIRMWARE" entry of the device's FTC directory.
                var firmwareUpdateItem = new UpdateTask(rdm_dev.GetProperty<FTC_Directory>("FTCDirectory").Value["FIRMWARE"], firmware);
                // The gate starts already completed, so RunTask does not wait on a scheduler
                // release.
                firmwareUpdateItem.ScheduledGate = new();
                firmwareUpdateItem.ScheduledGate.SetResult();
                await rdm_dev.RunTask(firmwareUpdateItem);
            }
        }
    }


}
