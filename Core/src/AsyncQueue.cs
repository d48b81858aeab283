/*
 * Holds items until a consumer awaits them. Enqueue gives an element straight to the oldest
 * waiting Dequeue request if one exists, and otherwise stores it with its id. Dequeue returns a
 * stored value at once, or parks a TaskCompletionSource until the next Enqueue. Both paths and
 * cancellation lock on the instance, so producers and consumers may run on different threads.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;

namespace Core;

public class AsyncQueue<T>
{
    private Queue<Entry> _Queue = new Queue<Entry>();
    public IEnumerable<Entry> Entries => _Queue;

    [MetaIgnore]
    public class Entry
    {
        public T Value;
        public string Id;
    }

    /// <summary>
    /// Waiting consumers, oldest first. Requests are only added while _Queue is empty, and Enqueue
    /// serves a request before it stores anything.
    /// </summary>
    private Queue<TaskCompletionSource<T>> PendingRequests = new Queue<TaskCompletionSource<T>>();

    public int Count => _Queue.Count;

    public void Enqueue(T element, string id = "", bool replace = false)
    {
        lock (this)
        {
            if (PendingRequests.Count > 0)
            {
                PendingRequests.Dequeue().SetResult(element);
                return;
            }
            // With replace, an element whose id equals the id at the head of the queue is dropped
            // rather than stored.
            if (replace && _Queue.Count > 0 && _Queue.Peek().Id == id)
                return;
            _Queue.Enqueue(new Entry { Value = element, Id = id });
        }
    }

    protected void CancelRequest(TaskCompletionSource<T> request)
    {
        lock (this)
        {
            PendingRequests = new Queue<TaskCompletionSource<T>>(PendingRequests.Where(x => x != request));
        }
        request.TrySetCanceled();
    }

    public Task<T> Dequeue(CancellationToken c = default)
    {
        lock (this)
        {
            if (_Queue.Count > 0)
                return Task.FromResult(_Queue.Dequeue().Value);
            var request = new TaskCompletionSource<T>();
            PendingRequests.Enqueue(request);
            var registration = c.Register(() => CancelRequest(request));
            request.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
            return request.Task;
        }
    }

    public void Clear()
    {
        lock (this)
        {
            _Queue.Clear();
        }
    }
}
