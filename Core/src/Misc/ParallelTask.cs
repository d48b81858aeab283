/*
 * Tracks a set of task wrappers and exposes how many are running, finished, failed or canceled as
 * integer properties. Run subscribes to each wrapper's Status property and recounts all four
 * totals whenever any status changes, then awaits every wrapped task. The subscriptions are tied
 * to the object's Disposables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Core.Misc
{
	public class ParallelTask : CObject
	{
		protected IEnumerable<TaskWrapper> Tasks;

		[Internal]
		public IProperty<int> CanceledProperty;

		[Internal]
		public IProperty<int> FailedProperty;

		[Internal]
		public IProperty<int> FinishedProperty;

		[Internal]
		public IProperty<int> RunningProperty;

		public int Running
		{
			get 
				=> RunningProperty.Value;
			set
				=> RunningProperty.Value = value;
		}
		
		public int Finished
		{
			get
				=> FinishedProperty.Value;
			set
				=> FinishedProperty.Value = value;
		}

		public int Canceled
		{
			get
				=> CanceledProperty.Value;
			set
				=> CanceledProperty.Value = value;
		}

		public int Failed
		{
			get
				=> FailedProperty.Value;
			set
				=> FailedProperty.Value = value;
		}

		public ParallelTask(IEnumerable<TaskWrapper> tasks)
		{
			// All four properties are created here, each starting at zero, before any counter
			// accessor can read them.
			RunningProperty = AddCompileTimeProperty<int>("Running", 0);
			FinishedProperty = AddCompileTimeProperty<int>("Finished", 0);
			CanceledProperty = AddCompileTimeProperty<int>("Canceled", 0);
			FailedProperty = AddCompileTimeProperty<int>("Failed", 0);
			Tasks = tasks;
		}

		public async Task Run()
		{
			foreach(var t in Tasks)
			{
				t.GetProperty("Status").Changed.Subscribe(_ => UpdateCounts()).DisposeWith(Disposables);
			}
			await Task.WhenAll(Tasks.Select(t => t.Task));
		}
		
		protected void UpdateCounts()
		{
			// With three tasks, two running and one just finished, a recount sets Running to 2 and
			// Finished to 1. Tasks is enumerated once per counter.
			Running = Tasks.Count(t => t.Status == Status.Running);
			Finished = Tasks.Count(t => t.Status == Status.Finished);
			Failed = Tasks.Count(t => t.Status == Status.Failed);
			Canceled = Tasks.Count(t => t.Status == Status.Canceled);
		}
    }    
}
