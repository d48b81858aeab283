/*
 * Starts an asynchronous job on the thread pool as soon as it is constructed. It tracks the job's
 * name, status and progress as properties, and records any failure instead of letting the task
 * fault.
 */
using DynamicData;
using System;
using System.Threading.Tasks;

namespace Core.Misc
{
    public class TaskWrapper : CObject
    {
        public Task Task;
        public Exception Exception;

        [Internal]
        public IProperty<string> NameProperty;
        public string Name { get { return NameProperty.Value; } set { NameProperty.Value = value; } }

        [Internal]
        public IProperty<Status> StatusProperty;
        public Status Status { get { return StatusProperty.Value; } set { StatusProperty.Value = value; } }

        [Internal]
        public IProperty<float> ProgressProperty;
        public float Progress { get { return (float)ProgressProperty.Value; } set { ProgressProperty.Value = value; } }

        public TaskWrapper(string name, Func<IProgress<float>, Task> taskFactory)
        {
            // The properties must exist before Name is assigned below, since the accessors read
            // and write them.
            NameProperty = this.AddCompileTimeProperty<string>(nameof(Name), default);
            StatusProperty = this.AddCompileTimeProperty<Status>(nameof(Status), Status.Running);
            ProgressProperty = this.AddCompileTimeProperty<float>(nameof(Progress), default);

            Name = name;

            Task = Task.Run(async () =>
            {
                try
                {
                    // Progress<T> invokes the callback through the synchronization context
                    // captured here, which is inside Task.Run.
                    var progress = new Progress<float>(p => Progress = p);

                    Status = Status.Running;
                    await taskFactory(progress);

                    Status = Status.Finished;
                    Progress = 1;
                }
                catch (Exception ex)
                {
                    // The exception is caught, so Task completes normally, and callers must check
                    // Status and Exception. Progress keeps its last reported value.
                    Status = Status.Failed;
                    Exception = ex;
                    Log.Exception(ex);
                }
            });
        }
    }
}
