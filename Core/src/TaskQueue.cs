/*
 * Queues async jobs for a consumer to run. Enqueue wraps the caller's generator in a job that
 * completes the caller's task, and Dequeue hands jobs out through an AsyncQueue. The consumer must
 * invoke each dequeued job for the caller's task to finish. Each job's cancel action is kept until
 * the job is dequeued, so Clear can cancel the callers of jobs not yet taken.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Core;

public class TaskQueue
{
    private AsyncQueue<Func<Task>> AsyncQueue = new AsyncQueue<Func<Task>>();
    // Items still in the queue, each with the action that cancels its caller's task.
    private readonly Dictionary<Func<Task>, Action> PendingCancels = new Dictionary<Func<Task>, Action>();

    public async Task<Func<Task>> Dequeue(CancellationToken c = default)
    {
        var job = await AsyncQueue.Dequeue(c);
        lock (PendingCancels) PendingCancels.Remove(job);
        return job;
    }

    public Task Enqueue(Func<Task> taskGenerator, string id = "", bool replace = false)
    {
        var result = new TaskCompletionSource<bool>();
        Func<Task> job = async () => { try { await taskGenerator(); result.TrySetResult(true); } catch (Exception e) { result.TrySetException(e); } };
        Add(job, () => result.TrySetCanceled(), id, replace);
        return result.Task;
    }

    public Task<R> Enqueue<R>(Func<Task<R>> taskGenerator)
    {
        var result = new TaskCompletionSource<R>();
        Func<Task> job = async () => { try {var r = await taskGenerator(); result.TrySetResult(r); } catch (Exception e) { result.TrySetException(e); } };
        Add(job, () => result.TrySetCanceled());
        return result.Task;
    }

    private void Add(Func<Task> job, Action cancel, string id = "", bool replace = false)
    {
        // Recording the cancel action and enqueuing under one lock keeps Clear from seeing a job
        // in one collection but not the other.
        lock (PendingCancels)
        {
            PendingCancels[job] = cancel;
            AsyncQueue.Enqueue(job, id, replace);
        }
    }

    /// <summary>
    /// Drops the queued items and cancels the tasks their callers await; an item already dequeued
    /// still runs.
    /// </summary>
    public void Clear()
    {
        List<Action> cancels;
        lock (PendingCancels)
        {
            AsyncQueue.Clear();
            cancels = new List<Action>(PendingCancels.Values);
            PendingCancels.Clear();
        }
        foreach (var cancel in cancels)
            cancel();
    }
}
