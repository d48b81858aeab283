/*
 * Lets a caller wait for whichever of several delegates is invoked first, with the index of that
 * delegate as the task's result. Get builds a fresh completion source and wraps each delegate in
 * an ActionListener that shares it. Each listener keeps its own copy of the delegate combined with
 * Triggered, and invoking that copy completes the shared task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Ext
{
    public class ActionAwaiter
    {
        protected TaskCompletionSource<int> _Tcs;
        protected List<Action> _ActionList;
        protected List<ActionListener> _Actions;

        public ActionAwaiter(Action action) : this(new List<Action> { action })
        {

        }

        public ActionAwaiter(List<Action> actions)
        {
            _ActionList = actions;
        }

        /// <summary>
        /// Each call replaces the previous completion source and listeners, so only the most recent
        /// task can be completed through the current listeners.
        /// </summary>
        public Task<int> Get()
        {
            _Tcs = new TaskCompletionSource<int>();

            _Actions = _ActionList.Select((a, i) => new ActionListener(a, i, _Tcs)).ToList();

            return _Tcs.Task;
        }

        protected class ActionListener
        {
            public Action Action;
            public int Index;
            private TaskCompletionSource<int> _Tcs;

            public ActionListener(Action action, int index, TaskCompletionSource<int> tcs)
            {
                Action = action;
                Index = index;
                _Tcs = tcs;
                // Delegates are immutable, so this builds a new combined delegate held only in
                // this field: invoking it runs the original action and then Triggered.
                Action += Triggered;
            }

            public void Triggered()
            {
                Action -= Triggered;
                // TrySetResult lets the first listener to fire win; any later trigger is ignored
                // instead of throwing.
                _Tcs.TrySetResult(Index);
            }
        }
    }
}
