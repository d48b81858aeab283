/*
 * Routes messages to handlers keyed by message type, reusing the handler registry. Handlers come
 * in two kinds: Rx subjects from GetObservable and async callbacks from SubscribeAsync. Publishing
 * gathers the handlers of the message's runtime type and of every type Parents yields for it, then
 * calls each one. Clear completes every handler before forgetting them, which ends the observable
 * streams.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Misc
{
	public class MessageSubject<T> : IMessageHandler
	{
		readonly Subject<T> Subject = new Subject<T>();

		public Type MessageType => typeof(T);

		public IObservable<T> Observable => Subject.AsObservable();

		public void Publish(object message, CancellationToken c = default)
		{
			// Subscribers run synchronously on the publishing thread, and the token is not used.
			Subject.OnNext((T)message);
		}

		public Task PublishAsync(object message, CancellationToken c = default)
		{
			Subject.OnNext((T)message);
			return Task.CompletedTask;
		}

		public void Complete()
		{
			Subject.OnCompleted();
		}
	}

	public class AsyncMessage<T> : IMessageHandler
	{
		private Func<T, CancellationToken, Task> Handler;

		public AsyncMessage(Func<T, CancellationToken, Task> handler)
		{
			this.Handler = handler;
		}

		public Type MessageType => typeof(T);

		public void Publish(object message, CancellationToken c = default)
		{
			// The caller is not blocked here, and a faulted handler task is logged on the default
			// scheduler instead of being lost.
			PublishAsync(message, c).ContinueWith(t =>
			{
				Log.Exception(new("Async message publish failed.", t.Exception));
			}, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
		}

		public Task PublishAsync(object message, CancellationToken c = default)
		{
			return Handler((T)message, c);
		}

		public void Complete()
		{
			// nop
		}
	}

	public class MessageBus : HandlerRegistry<IMessageHandler>, IDisposable
	{
		public IDisposable SubscribeAsync<T>(Func<T, CancellationToken, Task> handler)
		{
			var asyncHandler = new AsyncMessage<T>(handler);
			Register(typeof(T), asyncHandler);

			// unsubscribe on dispose
			return Disposable.Create(() =>
			{
				// Removing the last handler drops the key, so single-handler lookups for this type
				// fall back to parent types again.
				if (Handlers.TryGetValue(typeof(T), out var handlers))
				{
					lock (handlers)
					{
						handlers.Remove(asyncHandler);
						if (handlers.Count == 0)
						{
							Handlers.TryRemove(typeof(T), out _);
						}
					}
				}
			});
		}

		public IObservable<T> GetObservable<T>()
		{
			if (Handlers.TryGetValue(typeof(T), out var handlers))
			{
				// One subject is shared per exact type T, so repeated calls return streams over
				// the same Subject.
				var subject = handlers.OfType<MessageSubject<T>>().FirstOrDefault();
				if (subject != null)
				{
					return subject.Observable;
				}
			}

			var msh = new MessageSubject<T>();
			Register(typeof(T), msh);
			return msh.Observable;
		}

		public void Publish(object message, CancellationToken c = default)
		{
			if(message == null)
			{
				return;
			}
			var handlers = GetAllHandlers(message.GetType(), true).ToList();

			if (!handlers.Any())
			{
				Log.Error($"Could not deliver message of type {message.GetType().Name}.");
			}

			foreach(var handler in handlers)
			{
				handler.Publish(message, c);
			}
		}
		
		public async Task PublishAsync(object message, CancellationToken c = default)
		{
			if (message == null)
			{
				return;
			}
			var handlers = GetAllHandlers(message.GetType(), true).ToList();

			if (!handlers.Any())
			{
				Log.Error($"Could not deliver message of type {message.GetType().Name}.");
				return;
			}

			// Handlers run concurrently, and the returned task faults if any handler task faults.
			await Task.WhenAll(handlers.Select(handler => handler.PublishAsync(message, c)));
		}

		public void Clear()
		{
			foreach(var h in Handlers.Values.SelectMany(list => list))
			{
				h.Complete();
			}
			Handlers.Clear();
		}

		public void Dispose()
		{
			Clear();
		}
    }
}
