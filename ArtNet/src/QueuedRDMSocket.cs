using ArtNet.Ext;
using ArtNet.Packets;
using Core;
using Core.Net.UDP;
using Core.Ext;
using ArtNet;
using RDM;
using RDM.PID.PD;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ArtNet
{
	/// <summary>
	/// Wraps an ArtNetInterface with a paced send queue and RDM request/response matching. Sends go
	/// out one at a time with InterPacketDelay between them, and only while IsRunning is true.
	/// </summary>
	public class QueuedRDMSocket : PropertyBag
	{
		public const uint RdmTimeout = 5000;
		public const uint RdmRetries = 4;

		/// <summary>
		/// ArtNetInterface reference
		/// </summary>
		public ArtNetInterface ArtNetInterface;

		public bool IsRunning
		{
			get { return IsRunningProperty.Value; }
			set { IsRunningProperty.Value = value; }
		}

		[Internal] public IProperty<bool> IsRunningProperty;

		uint RequestedDelay = 0;

		/// <summary>
		/// inter packet delay in ms
		/// </summary>
		public uint InterPacketDelay = 50;

		// queues
		protected TaskQueue SendQueue = new TaskQueue();
		/// <summary>
		/// Requests go through this queue so each one waits for its reply before the next starts
		/// competing for the send queue.
		/// </summary>
		protected PriorityTaskQueue RequestQueue = new PriorityTaskQueue(5);

		public QueuedRDMSocket(ArtNetInterface artNetInterface)
		{
			IsRunningProperty = AddCompileTimeProperty("IsRunning", false);

			this.ArtNetInterface = artNetInterface;

			// Starts the consumer loop without awaiting it; it runs until Dispose cancels
			// SendQueueCancellation. Its exceptions are not observed here.
			ConsumeSendQueue(SendQueueCancellation.Token);
		}

		protected void OnIsRunningChanged(IProperty<bool> IsRunning)
		{
			if (IsRunning.Value == true)
			{
				Log.Write("Starting send queue.");
			}
			else
			{
				Log.Write("Stopping send queue.");
			}
		}

		/// <summary>
		/// Delays add up: two calls of 100 before the next loop pass give one 200 ms pause. The
		/// pause happens before the next dequeue, not in the middle of a send.
		/// </summary>
		public void RequestDelay(uint delay)
		{
			RequestedDelay += delay;
		}

		CancellationTokenSource SendQueueCancellation = new CancellationTokenSource();
		/// <summary>
		/// Consume queue forever
		/// </summary>
		private async Task ConsumeSendQueue(CancellationToken c = default(CancellationToken))
		{
			while (true)
			{
				// throw taskcanceledexception if someone aborts our wait
				c.ThrowIfCancellationRequested();

				if (RequestedDelay > 0)
				{
					Log.Write($"Delaying send queue by {RequestedDelay} ms.");
					await Task.Delay((int)RequestedDelay, c);
					// Cleared only after the wait finishes. If cancellation fires during the wait,
					// the delay stays pending.
					RequestedDelay = 0;
				}

				// dequeue data to remain responsive to cancellation requests
				var d = await SendQueue.Dequeue(c);

				// wait until we're allowed to run
				await IsRunningProperty.WaitUntil(true, c);

				// The item is dequeued first and then held until IsRunning becomes true. So while
				// stopped, one item sits here and the rest stay in SendQueue.
				await d();
				c.ThrowIfCancellationRequested();

				// mandatory delay
				await Task.Delay((int)InterPacketDelay, c);
			}
		}

		public ArtRdm CreateArtRDMPacket(RdmEndpoint dest, RDMCommandClass c, ParameterId pid, PDSection pd)
		{
			// The endpoint's Net/Address replace the broadcast defaults of ArtRdm. Each call uses
			// up a transaction number from the interface.
			ArtRdm p = new ArtRdm() { Net = dest.Net, Address = dest.Address };
			RdmPacket rp = new RdmPacket()
			{
				DestinationId = dest.RdmUid,
				SourceId = ArtNetInterface.SourceUid,
				TransactionNumber = ArtNetInterface.GenerateNextTransactionNumber(),
				PortId_Response = (byte)dest.PortId,
				CommandClass = c,
				ParameterId = pid,
				PDSection = pd
			};
			p.RdmPacket = rp;
			return p;
		}

		/// <summary>
		/// send a packet to a rdm device after the current send queue is finished
		/// </summary>
		/// <param name="dest"></param>
		/// <param name="request"></param>
		public IRDMPacket QueuedSend(RdmEndpoint dest, PDSection request)
		{
			// The transaction number is taken now, at enqueue time, so packets queued back to back
			// carry increasing numbers whatever the send order.
			ArtRdm p = CreateArtRDMPacket(dest, request.CommandClass, request.Pid, request);

			SendQueue.Enqueue(() =>
			{
				return Task.Run(() =>
				{
					LogItem sendLog = new LogItem(LogType.Debug, $"RDM Queued Send {request.CommandClass}:{request.Pid} TN: {p.RdmPacket.TransactionNumber}.");
					sendLog.AddRange(ILogItem.CreateItemsFrom(request));
					Log.Write(sendLog, dest.RdmUid.ToString());

					// send the packet
					ArtNetInterface.Send(p, dest.IPEndpoint);
				});
			});

			// Returned before the packet is actually sent; the caller only gets the RdmPacket, for
			// example to match a reply.
			return p.RdmPacket;
		}

		public async Task QueuedSend(UDPPacket p, IPEndPoint dest = null)
		{
			await SendQueue.Enqueue(() =>
			{
				return Task.Run(() =>
				{ 
					// send the packet
					ArtNetInterface.Send(p, dest);
				});
			});
		}

		/// <summary>
		/// send a packet to a  rdm device
		/// </summary>
		/// <param name="dest"></param>
		/// <param name="request"></param>
		public IRDMPacket Send(RdmEndpoint dest, PDSection request, bool dropPacket = false)
		{
			ArtRdm p = CreateArtRDMPacket(dest, request.CommandClass, request.Pid, request);

			LogItem sendLog = new LogItem(LogType.Debug, $"RDM Send {request.CommandClass}:{request.Pid} TN: {p.RdmPacket.TransactionNumber}.");
			sendLog.AddRange(ILogItem.CreateItemsFrom(request));
			Log.Write(sendLog, dest.RdmUid.ToString());

			// With dropPacket true the packet is still built and logged, and a transaction number
			// is still used up, but nothing goes out.
			if (dropPacket == false)
			{
				// send the packet
				ArtNetInterface.Send(p, dest.IPEndpoint);
			} 

			return p.RdmPacket;
		}

		/// <summary>
		/// blocks until response is received and device responds with success
		/// will throw an exception on timeout or if we cant parse the response (bad name)
		/// </summary>
		/// <param name="dest"></param>
		/// <param name="request"></param>
		public async Task<PDSection> RDMRequest(RdmEndpoint dest, PDSection request, uint timeOut = 3000, uint retries = RdmRetries, CancellationToken c = default(CancellationToken))
		{
			return await RequestQueue.Enqueue(() => { return RDMRequestWithRetryTask(dest, request, timeOut, retries, c); }, 0
			);
		}

		/// <summary>
		/// blocks until response is received and device responds with success
		/// will throw an exception on timeout or if we cant parse the response (bad name)
		/// </summary>
		/// <param name="dest"></param>
		/// <param name="request"></param>
		public async Task<PDSection> RDMRequest(RdmEndpoint dest, PDSection request, CancellationToken c = default(CancellationToken))
		{
			// A single attempt with a fixed 1000 ms timeout and no retries.
			return await RequestQueue.Enqueue(() => { return RDMRequestTask(dest, request, 1000u, c); }, 0);
		}

		protected async Task<PDSection> RDMRequestWithRetryTask(RdmEndpoint dest, PDSection request, uint timeOut = 3000, uint retries = RdmRetries, CancellationToken c = default(CancellationToken))
		{
			// The timeout grows with each attempt: with 3000 and 4 retries, the waits are 3000,
			// 6000, 9000 and 12000 ms. Only timeouts are retried; every other exception ends the
			// loop.
			for (int i = 1; i <= retries; i++)
			{
				try
				{
					return await RDMRequestTask(dest, request, timeOut * (uint)i, c);
				}
				catch (TimeoutException) { }
				catch (OperationCanceledException) { throw; }
			}
			// Reached only if every attempt timed out. With retries = 0 it is thrown at once,
			// without sending.
			throw new Exception($"{request.Pid}:{request.CommandClass} to {dest}:finally failed due to timeout {timeOut} after {retries} tries.");
		}

		/// <summary>
		/// Non blocking request - this will timeout 
		/// </summary>
		/// <param name="dest"></param>
		/// <param name="request"></param>
		protected async Task<PDSection> RDMRequestTask(RdmEndpoint dest, PDSection request, TimeSpan timeOut, CancellationToken c = default(CancellationToken))
		{
			ArtRdm requestPacket = null;
			try
			{
				LogItem requestLog = new LogItem(LogType.Request, $"RDM Request {request.CommandClass}:{request.Pid}.");
				requestLog.AddRange(ILogItem.CreateItemsFrom(request));

				// create packet
				requestPacket = CreateArtRDMPacket(dest, request.CommandClass, request.Pid, request);

				// This awaits only the enqueue. The reply filter is registered after this returns,
				// so a reply that arrives before Receive subscribes could be missed.
				await QueuedSend(requestPacket, dest.IPEndpoint);

				// log *after* sending to avoid delays
				Log.Write(requestLog, dest.RdmUid.ToString());

				// wait for packet
				var r = await ArtNetInterface.PacketStream.Receive<ArtRdm>((x) => IdFilter(x, dest, request.Pid, requestPacket.RdmPacket.TransactionNumber), c, timeOut);

				// get data section of packet
				RdmPacket responsePacket = r?.GetRdmPacket();
				// Either part can be null. The caller then receives null rather than an exception.
				PDSection responsePacketData = responsePacket?.PDSection;

				// log responses that contain info (other than nack)
				if (responsePacketData != null && responsePacketData.Count() > 0)
				{
					LogItem responseLog = new LogItem(LogType.Response, $"Received {responsePacket.CommandClass} for {request.Pid}");
					responseLog.AddRange(ILogItem.CreateItemsFrom(responsePacketData));
					Log.Write(responseLog, dest.RdmUid.ToString());
				}

				// this doesnt always succeed so we get lots of excpetions
				return responsePacketData;
			}
			catch (TimeoutException)
			{
				// requestPacket is null if the timeout happened before the packet was built, hence
				// the ?.
				Log.Warning($"Timeout exception: {request.Name} {request.Pid} TN: {requestPacket?.RdmPacket.TransactionNumber} {request.CommandClass} timeout {timeOut}.", dest.RdmUid.ToString());

				throw;
			}
			catch (OperationCanceledException) { throw; }
			catch (PartialParseException ppex)
			{
				LogItem responsePacketLog = new LogItem(LogType.Exception, $"PD section parse exception. Expand for partial parse results.");
				responsePacketLog.AddRange(ILogItem.CreateItemsFrom(ppex.PartialParsedObject));
				Log.Write(responsePacketLog, dest.RdmUid.ToString());
				throw;
			}
			catch (Exception Ex)
			{
				// Any other failure is wrapped, so callers see a plain Exception with the original
				// as the inner exception.
				throw new Exception($"{request.Pid}:{request.CommandClass} to {dest} failed.", Ex);
			}
		}

		/// <summary>
		/// Non blocking request - this will timeout 
		/// </summary> 
		/// <param name="dest"></param>
		/// <param name="request"></param>
		protected async Task<PDSection> RDMRequestTask(RdmEndpoint dest, PDSection request, uint timeOut, CancellationToken c = default(CancellationToken))
		{
			return await RDMRequestTask(dest, request, TimeSpan.FromMilliseconds(timeOut), c);
		}

		/// <summary>
		/// Goes straight to the request task, bypassing RequestQueue, and makes one attempt only.
		/// </summary>
		public async Task<PDSection> RDMRequest(RdmEndpoint dest, PDSection request, TimeSpan timeout, CancellationToken c = default(CancellationToken))
		{
			return await RDMRequestTask(dest, request, timeout, c);
		}

		public async Task<T> RDMRequest<T>(RdmEndpoint dest, PDSection request, uint timeOut = 3000, uint retries = RdmRetries, CancellationToken c = default(CancellationToken)) where T : PDSection
		{
			return (T)await RDMRequest(dest, request, timeOut, retries, c);
		}

		public async Task<T> RDMRequest<T>(RdmEndpoint dest, PDSection request, TimeSpan timeOut, CancellationToken c = default(CancellationToken)) where T : PDSection
		{
			return (T)await RDMRequest(dest, request, timeOut, c);
		}

		public async Task<T> RDMRequest<T>(RdmEndpoint dest, PDSection request, CancellationToken c = default(CancellationToken)) where T : PDSection
		{
			return (T)await RDMRequest(dest, request, c);
		}

		/// <summary>
		/// Attempt to get a response from a device until the specified timeout period has passed
		/// </summary>
		/// <param name="dest"></param>
		/// <param name="request"></param>
		/// <param name="totalTimeout"></param>
		/// <param name="retryInterval"></param>
		/// <param name="c"></param>
		/// <returns></returns>
		public async Task<PDSection> RDMRequest(RdmEndpoint dest, PDSection request, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default(CancellationToken))
		{
			return await RDMRequestRepeat(dest, request, totalTimeout, retryInterval, true, c);
		}

		/// <summary>
		/// Attempt a request regularly at the specified intervals until the specified timeout has passed, or an exception occurs. Intended for conditions
		/// where the device may not respond ever, but may respond after a period of time.
		/// </summary>
		/// <param name="dest"></param>
		/// <param name="request"></param>
		/// <param name="totalTimeout"></param>
		/// <param name="retryInterval"></param>
		/// <param name="c"></param>
		/// <returns></returns>
		public async Task RDMRequestUntilFailure(RdmEndpoint dest, PDSection request, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default(CancellationToken))
		{
			await RDMRequestRepeat(dest, request, totalTimeout, retryInterval, false, c);
		}

		/// <summary>
		/// Repeats the request every retryInterval until totalTimeout. With untilSuccess true it
		/// returns the first reply. With it false it returns null on the first failure, and times
		/// out if every attempt succeeds.
		/// </summary>
		private async Task<PDSection> RDMRequestRepeat(RdmEndpoint dest, PDSection request, TimeSpan totalTimeout, TimeSpan retryInterval, bool untilSuccess, CancellationToken c = default(CancellationToken))
		{
			using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(c))
			{
				// One linked token limits both the total time and each attempt's wait, so an
				// attempt still running at totalTimeout is cut off.
				cts.CancelAfter(totalTimeout);
				while (true)
				{
					try
					{
						PDSection result = await RequestQueue.Enqueue(() =>
						{
							return RDMRequestTask(dest, request, (uint)retryInterval.TotalMilliseconds, cts.Token);
						}, 0);

						if (untilSuccess == true)
							return result;
					}
					catch (OperationCanceledException) when (c.IsCancellationRequested)
					{
						// this was the user cancelling - propagate
						throw;
					}
					catch (OperationCanceledException) when (cts.IsCancellationRequested)
					{
						// cts expired while an attempt was waiting: report a timeout.
						break;
					}
					catch when (!cts.IsCancellationRequested)
					{
						// This filter also catches cancellation caused by our own per-attempt
						// timeout; the expiry of cts is handled by the catch above.
						if (!untilSuccess)
							return null;
					}

					try
					{
						await Task.Delay(retryInterval, cts.Token);
					}
					catch (OperationCanceledException) when (!c.IsCancellationRequested)
					{
						// cts expired and the caller did not cancel: leave the loop and report a
						// timeout. Cancellation by the caller propagates from the delay instead.
						break;
					}
				}
				string untilResult = (untilSuccess == true) ? "succeed" : "fail";
				throw new TimeoutException($"{request.Pid}:{request.CommandClass} to {dest}:did not {untilResult} within {totalTimeout}.");
			}
		}

		public async Task<T> RDMRequest<T>(RdmEndpoint dest, PDSection request, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default(CancellationToken)) where T : PDSection
		{
			return (T)await RDMRequestRepeat(dest, request, totalTimeout, retryInterval, true, c);
		}

		/// <summary>
		/// Filter a UDP packet for ArtRDM data matching the filter specified
		/// </summary>
		private bool ReceiveFilter(UDPParser.Result r, RdmEndpoint dest, ParameterId pid, RDMCommandClass c)
		{
			if (r.Sender.Equals(dest.IPEndpoint) == false)
				return false;

			ArtRdm rm = r.Packet as ArtRdm;

			if (rm == null)
				return false;

			if (rm.RdmPacket == null)
				return false;

			if (rm.RdmPacket.SourceId.Equals(dest.RdmUid) == false)
				return false;

			if (rm.RdmPacket.CommandClass != c)
				return false;

			if (rm.RdmPacket.ParameterId != pid)
				return false;

			return true;
		}
		/// <summary>
		/// Matches only on sender, PID and transaction number; command class and source UID are not
		/// checked, unlike ReceiveFilter.
		/// </summary>
		private bool IdFilter(UDPParser.Result r, RdmEndpoint dest, ParameterId pid, byte expectedTransactionNumber)
		{
			if (r.Sender.Equals(dest.IPEndpoint) == false)
				return false;

			// p is null for non-ArtRdm packets or ones without an RDM body, and the next line
			// dereferences it.
			RdmPacket p = (r.Packet as ArtRdm)?.RdmPacket;

			if (p.ParameterId != pid)
				return false;

			if (p.TransactionNumber != expectedTransactionNumber)
				return false;

			return true;
		}

		public void Dispose()
		{
			// stop the queue consumer
			SendQueueCancellation?.Cancel();
		}
	}

}
