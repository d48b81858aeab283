/*
 * Runs queued async jobs at most maxTasks at a time, lowest priority number first. Each Enqueue
 * stores a wrapper that passes the job's result or exception to the task returned to the caller.
 * It then starts a pass that waits for a semaphore slot and runs one queued job. When a job ends,
 * its slot is freed and another pass starts; a pass that finds the queue empty gives its slot
 * straight back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core;

public class PriorityTaskQueue
{
    private readonly SemaphoreSlim TaskLimit;
    private readonly int MaxTasks;
    private readonly PriorityQueue<Func<Task>, int> TaskQueue = new();

    public PriorityTaskQueue(int maxTasks)
    {
        MaxTasks = maxTasks;
        TaskLimit = new SemaphoreSlim(maxTasks);
    }

    public Task<T> Enqueue<T>(Func<Task<T>> taskFactory, int priority)
    {
        // RunContinuationsAsynchronously keeps the caller's continuations off the thread that
        // completes the job.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        
        lock(this)
        {
            TaskQueue.Enqueue(async () => {
                try
                {
                    var result = await taskFactory();
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }, priority);
        }

        _ = ProcessQueueAsync();
        return tcs.Task;
    }

    private async Task ProcessQueueAsync()
    {
        await TaskLimit.WaitAsync(); // Limit the number of tasks running

        Func<Task>? taskFactory;
        
        lock (this)
        {
            if (TaskQueue.Count == 0)
            {
                TaskLimit.Release();
                return;
            }

            taskFactory = TaskQueue.Dequeue();
        }

        _ = RunTaskManaged(taskFactory); // Execute the task
    }

    private async Task RunTaskManaged(Func<Task>? taskFactory)
    {
        try
        {
            await taskFactory();
        }
        finally
        {
            TaskLimit.Release();
            _ = ProcessQueueAsync();
        }
    }
}
