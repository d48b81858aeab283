/*
 * An async producer-consumer queue. Enqueue stores the item under the lock and then releases the
 * semaphore once, so the semaphore count matches the number of stored items. DequeueAsync waits
 * for a permit and then removes the item with the lowest priority value, so priority 1 comes out
 * before priority 5.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Misc;

public class AwaitablePriorityQueue<T>
{
    private readonly PriorityQueue<T, int> _priorityQueue = new();
    private readonly SemaphoreSlim _semaphore = new(0);
    private readonly object _syncLock = new();

    public void Enqueue(T item, int priority)
    {
        lock (_syncLock)
            _priorityQueue.Enqueue(item, priority);

        _semaphore.Release();
    }

    public async ValueTask<T> DequeueAsync(CancellationToken cancellationToken = default)
    {
        // Waiting before taking the lock means no caller holds the lock while blocked. A cancelled
        // wait throws before any item is removed.
        await _semaphore.WaitAsync(cancellationToken);

        lock (_syncLock)
        {
            return _priorityQueue.Dequeue();
        }
    }
}
