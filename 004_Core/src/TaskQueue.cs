using System;
using System.Threading.Tasks;
using System.Threading;

namespace Core;

public class TaskQueue
{
    private AsyncQueue<Func<Task>> AsyncQueue = new AsyncQueue<Func<Task>>();

    public async Task<Func<Task>> Dequeue(CancellationToken c = default)
    {
        return await AsyncQueue.Dequeue(c);
    }

    public Task Enqueue(Func<Task> taskGenerator, string id = "", bool replace = false)
    {
        var result = new TaskCompletionSource<bool>();
        // The wrapper never throws; failures from the generator surface only on the returned task,
        // so a consumer loop survives them.
        AsyncQueue.Enqueue(async () => { try { await taskGenerator(); result.SetResult(true); } catch (Exception e) { result.SetException(e); } }, id, replace);
        return result.Task;
    }

    public Task<R> Enqueue<R>(Func<Task<R>> taskGenerator)
    {
        var result = new TaskCompletionSource<R>();
        // This overload has no id, so it is always queued and never replaced.
        AsyncQueue.Enqueue(async () => { try {var r = await taskGenerator(); result.SetResult(r); } catch (Exception e) { result.SetException(e); } });
        return result.Task;
    }

    public void Clear()
    {
        AsyncQueue.Clear();
    }
}
