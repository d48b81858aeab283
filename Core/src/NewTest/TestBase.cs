/*
 * Models runnable tests as a tree of single actions, actions with a result, and containers that
 * run their children in order. Each Run sets Status and StartTime and, on success, EndTime,
 * raising change notifications. On failure, Run stores the exception and rethrows it. The static
 * Run pushes a test onto a shared replay stream before running it, so late subscribers still see
 * every test started that way.
 */
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Core.NewTest
{
    public abstract class TestBase : ReactiveObject
    {        
        public Exception TestFailedException;

        public abstract Task Run();

        public static async Task Run(TestBase? test)
        {
            // A null test is pushed to Stream before the call below throws NullReferenceException.
            Stream.OnNext(test);
            await test.Run();
        }

        /// <summary>
        /// With no buffer limit, the ReplaySubject keeps every test ever pushed and replays them to
        /// new subscribers.
        /// </summary>
        public static System.Reactive.Subjects.ReplaySubject<TestBase> Stream = new();
        private string _name;
        public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }
        private DateTime? _startTime;
        public DateTime? StartTime { get => _startTime; set => this.RaiseAndSetIfChanged(ref _startTime, value); }
        private DateTime? _endTime;
        public DateTime? EndTime { get => _endTime; set => this.RaiseAndSetIfChanged(ref _endTime, value); }
        private StatusType _status;
        public StatusType Status { get => _status; set => this.RaiseAndSetIfChanged(ref _status, value); }
        /// <summary>
        /// Read from the exception field, so it stays null until a run fails.
        /// </summary>
        public string? FailureMessage => TestFailedException?.Message;

        public virtual ObservableCollection<TestBase> Tests { get; set; } = new();
        protected TestBase(string name)
        {
            Name = name;
        }
    }

    public class Test : TestBase
    {
        private readonly Func<Task> TestAction;
        public Test(string name, Func<Task> testAction) : base(name)
        {
            TestAction = testAction;
        }

        public override async Task Run()
        {
            try
            {
                Status = StatusType.Running;
                StartTime = DateTime.Now;
                await TestAction();
                // EndTime is set only when the action completes. A failed run keeps its StartTime
                // and has no EndTime.
                EndTime = DateTime.Now;
                Status = StatusType.Passed;
            }
            catch (Exception ex)
            {
                Status = StatusType.Failed;
                TestFailedException = ex;
                throw;
            }
        }
    }

    public class Test<T> : TestBase
    {
        private readonly Func<Task<T>> TestFunction;
        public T? Result { get; private set; }
        public Test(string name, Func<Task<T>> testFunction) : base(name)
        {
            TestFunction = testFunction;
        }

        public override async Task Run()
        {
            try
            {
                Status = StatusType.Running;
                StartTime = DateTime.Now;
                // On failure, Result keeps its previous value, which is default before any
                // successful run.
                Result = await TestFunction();
                EndTime = DateTime.Now;
                Status = StatusType.Passed;
            }
            catch (Exception ex)
            {
                Status = StatusType.Failed;
                TestFailedException = ex;
                throw;
            }
        }
    }

    public class TestContainer : TestBase
    {
        public TestContainer(string name) : base(name)
        {
        }

        public TestBase Add(TestBase test)
        {
            Tests.Add(test);
            return test;
        }

        public Test Add(string name, Func<Task> t)
        {
            var test = new Test(name, t);
            Tests.Add(test);
            return test;
        }

        public Test<T> Add<T>(string name, Func<Task<T>> t)
        {
            var test = new Test<T>(name, t);
            Tests.Add(test);
            return test;
        }

        public override async Task Run()
        {
            try
            {
                Status = StatusType.Running;
                StartTime = DateTime.Now;

                // Children run one after another through their own Run, not the static one, so
                // they are not pushed to Stream. The first failure stops the loop and marks the
                // container failed with that child's exception.
                foreach (var i in Tests)
                {
                    // Adding to Tests while this loop runs makes the enumerator throw
                    // InvalidOperationException.
                    await i.Run();
                }

                EndTime = DateTime.Now;

                Status = StatusType.Passed;
            }
            catch (Exception ex)
            {
                Status = StatusType.Failed;
                TestFailedException = ex;
                throw;
            }
        }
    }
}
