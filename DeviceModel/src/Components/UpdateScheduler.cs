/*
 * Throttles device update tasks so that each controller runs only a configured number at once,
 * both in total and per port. ScheduleUpdates starts each task on the thread pool right away and
 * places it in PendingTasks. TryRunUpdates moves pending tasks into RunningTasks and completes
 * their ScheduledGate while the RDMModule limits allow, leaving the rest pending. When a task
 * ends, its finally block gives back its slot and calls TryRunUpdates again, so deferred tasks get
 * their turn. The shared lists and counters are changed under lock(this), and Monitor locks are
 * reentrant, so AddRunningTask and RemoveRunningTask can lock again from inside TryRunUpdates or
 * the finally block.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Core;
using RDM;

namespace DeviceModel.Components;

public class UpdateScheduler
{
    /// <summary>
    /// Per-controller slot counters keyed by GetControllerKey; an entry is created on first use and
    /// is not removed here.
    /// </summary>
    protected Dictionary<object, ControllerUpdateInfo> UpdateInfo = new();

    /// <summary>
    /// A Model.Controller with a non-null Mac is keyed by that Mac, so controllers with the same
    /// Mac share one counter; any other controller is keyed by its own reference.
    /// </summary>
    private static object GetControllerKey(IController controller)
    {
        return (object)(controller as Model.Controller)?.Mac! ?? controller;
    }

    /// <summary>
    /// Schedules the given tasks. Each task is added to the pending tasks and released to run
    /// as soon as the per-node and per-port update limits allow it.
    /// </summary>
    /// <param name="tasks">Tasks to be scheduled</param>
    public void ScheduleUpdates(IEnumerable<UpdateTask> tasks)
    {
        Log.Highlight($"Scheduling {tasks.Count()} updates");

        lock (this)
        {
            foreach (var taskLocal in tasks)
            {
                var task = taskLocal;

                // Cancellation is only logged, and other failures are wrapped with the device
                // name; in both cases the finally block still frees the task's slot.
                var newTask = async () =>
                {
                    try
                    {
                        await task.Device.RunTask(task);
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Write($"Update scheduler task {task.GetType()} for {task.Device.Name} was cancelled.");
                    }
                    catch(Exception e)
                    {
                        Log.Exception(new Exception($"UpdateTask failed for {task.Device.Name}.", e));
                    }
                    finally
                    {
                        lock (this)
                        {
                            // A task released by TryRunUpdates holds a slot, which
                            // RemoveRunningTask gives back; a task that ended before release is
                            // only dropped from PendingTasks.
                            if (task.Scheduled)
                            {
                                RemoveRunningTask(task);
                            }
                            else
                            {
                                PendingTasks.Remove(task);
                            }
                        }
                        
                        this.TryRunUpdates();
                    }
                };
                
                // The task is added before Task.Run starts the closure, so the finally block can
                // find it even if the task finishes at once.
                PendingTasks.Add(task);

                _ = Task.Run(newTask);
            }
        }

        
        // Runs outside the lock after every task is pending, releasing those that fit the limits.
        this.TryRunUpdates();
    }

    public ControllerUpdateInfo GetControllerInfo(DeviceTask task)
    {
        var id = GetControllerKey(task.Controller);

        if (!UpdateInfo.TryGetValue(id, out var info))
        {
            info = new ControllerUpdateInfo();
            UpdateInfo[id] = info;
        }

        return info;
    }
    public void AddRunningTask(UpdateTask t)
    {
        lock (this)
        {
            GetControllerInfo(t).Aquire(t.PortId);
            RunningTasks.Add(t);
            t.Scheduled = true;
        }
    }

    public void RemoveRunningTask(UpdateTask t)
    {
        lock (this)
        {
            GetControllerInfo(t).Release(t.PortId);
            RunningTasks.Remove(t);
            t.Scheduled = false;
        }
    }

    /// <summary>
    /// A task counts as done when it has no underlying task or that task has completed; the cast
    /// throws InvalidCastException for an UpdateTask that is not a DeviceTask.
    /// </summary>
    private static bool IsDone(UpdateTask t)
    {
        var ut = (DeviceTask)t;
        return ut.UnderlyingTask == null || ut.UnderlyingTask.IsCompleted;
    }

    protected void RemoveCompletedTasks()
    {
        // ToList takes a snapshot because RemoveRunningTask removes from RunningTasks during the
        // loop.
        foreach (var t in RunningTasks.Where(t => IsDone(t)).ToList())
        {
            RemoveRunningTask(t);
        }
    }

    protected List<UpdateTask> PendingTasks = new();
    protected List<UpdateTask> RunningTasks = new();
    protected void TryRunUpdates()
    {
        lock (this)
        {
            var settings = CModules.Get<RDMModule>().Settings;
            List<UpdateTask> deferredTasks = new();

            // Counts change as the loop runs, because AddRunningTask acquires a slot at once.
            // Example with MaxUpdatesPerNode 4, MaxUpdatesPerPort 2 and three pending tasks on
            // port 1 of an idle controller: the first two start and raise the port count to 2, and
            // the third is deferred because 2 is not less than 2.
            foreach (var t in PendingTasks)
            {
                var info = GetControllerInfo(t);
                var port = t.Universe.PortId;

                if(info.TotalUpdateCount < settings.MaxUpdatesPerNode && info.GetUpdatesOnPort(port) < settings.MaxUpdatesPerPort)
                {
                    AddRunningTask(t);
                    t.ScheduledGate.SetResult();
                }
                else deferredTasks.Add(t);
            }

            // PendingTasks is replaced rather than edited, so the loop above never changes the
            // list it enumerates.
            PendingTasks = deferredTasks;
        }

        
    }

    public class ControllerUpdateInfo : PropertyBag
    {
        /// <summary>
        /// Contains number of currently running updates per port.
        /// </summary>
        protected readonly ConcurrentDictionary<int, int> UpdatesPerPort = new();

        /// <summary>
        /// Return the total number of updates currently running across all ports.
        /// </summary>
        public int TotalUpdateCount => UpdatesPerPort.Values.Sum();

        public ControllerUpdateInfo() { }

        public void Aquire(int port)
        {
            // Increments the port count, creating the entry at 1 for a new port.
            UpdatesPerPort[port] =  UpdatesPerPort.GetValueOrDefault(port) + 1;
        }

        public void Release(int port)
        {
            // Decrements but never below zero; releasing a port that was never acquired stores 0.
            UpdatesPerPort[port] =  Math.Max(UpdatesPerPort.GetValueOrDefault(port) - 1, 0);
        }

        public int GetUpdatesOnPort(int portId)
        {
            return UpdatesPerPort.GetValueOrDefault(portId);
        }
    }
}
