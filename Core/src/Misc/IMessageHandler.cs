/*
 * Declares a handler tied to one message Type that publishes synchronously or asynchronously with
 * cancellation, then completes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Misc {
  public interface IMessageHandler {
    Type MessageType { get; }
    void Publish(object message, CancellationToken c = default);
    Task PublishAsync(object message, CancellationToken c = default);
    void Complete();
  }
}
