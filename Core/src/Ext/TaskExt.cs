/*
 * Runs and combines tasks with ordering, error collection, timeouts, retries and cancellation.
 * WhenAll starts task factories together or one by one, WhenSequence awaits started tasks in order
 * and gathers their failures, InvokeTask routes results to callbacks, WithTimeout races a task
 * against a delay that throws, and WithCancellation lets a caller stop waiting while the task
 * keeps running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Ext
{
    public static class TaskExt
    {
        public delegate void OnException(Task t, Exception e);
        public delegate void OnSuccess(Task task);

        public static async Task WhenAll(
            this IEnumerable<Func<Task>> tasks,
            bool executeParallel = false)
        {
            // Parallel mode starts every factory at once; sequential mode starts each only after
            // the previous finishes, and the first failure stops the remaining ones.
            if (executeParallel)
                await Task.WhenAll(tasks.Select(t => t()));
            else
                foreach (var task in tasks)
                    await task();
        }

        public static async Task WhenSequence(this IEnumerable<Task> sequence)
        {
            var exceptions = new List<Exception>();
            // Each task is awaited even if an earlier one failed, and all failures are thrown
            // together as one AggregateException at the end.
            foreach (var task in sequence)
            {
                try
                {
                    await task;
                }
                catch(Exception ex)
                {
                    exceptions.Add(ex);
                }
            }
            if(exceptions.Count > 0)
                    throw new AggregateException("WhenSequence: one or more tasks failed.", exceptions);
        }

        public static async Task InvokeTask(this Task task, OnSuccess? onSuccess = null, OnException? onException = null)
        {
            try
            {
                await task;

                if (onSuccess != null)
                    onSuccess.Invoke(task);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Without an onException callback the error is logged, so the returned task does
                // not fault for ordinary failures.
                if (onException != null)
                    onException.Invoke(task, ex);
                else
                {
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Never produces a T; it exists so WhenAny can race a task of the same type.
        /// </summary>
        private static async Task<T> ExceptionAfterDelay<T>(int delay)
        {
            await Task.Delay(delay);
            throw new TimeoutException($"Operation timed out after {delay} ms.");
        }

        public static async Task<T> WithTimeout<T>(Task<T> task, int ms)
        {
            // A value of 0 disables the timeout.
            if (ms == 0)
                return await task;
            // The outer await gets the first task to finish and the inner await gives its result
            // or rethrows; with ms 200 and a 500 ms task, a TimeoutException is thrown at 200 ms
            // while the original task keeps running.
            return await await Task.WhenAny(task, ExceptionAfterDelay<T>(ms));
        }

        public static async Task TryRepeat(this Task task, int times)
        {
            // Attempts are numbered from 0 in the log, and with times 0 the loop is skipped and
            // the final exception is thrown without awaiting.
            for (int i = 0; i < times; i++)
            {
                try
                {
                    await task;
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warning($"Attempt {i} to run task failed: {ex.Message}.");
                }
            }
            throw new Exception("Final attempt to perform task has failed.");
        }

        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            // A completed task is returned as is, so its result or fault is seen directly.
            if (task.IsCompleted)
                return task;

            // When the token is cancelled first, the continuation task becomes cancelled while the
            // original task runs on; otherwise GetResult passes through its result or exception.
            return task.ContinueWith(
                completedTask => completedTask.GetAwaiter().GetResult(),
                cancellationToken,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

    }
}
