/*
 * Sends RDM GET and SET requests to devices inside ArtRdm packets and matches replies by device
 * UID and transaction number. SendAsync registers a completion source in _pendingRequests, sends
 * through the runtime while holding a per-node, per-port semaphore, and waits; HandlePacketAsync
 * completes the matching source when a reply arrives. StartAsync must set the runtime before any
 * send, and StopAsync cancels waiting requests and clears all state. Timeouts and ACK_TIMER
 * replies lead to retries with growing delays, and a timeout result is returned after the last
 * attempt.
 */
using System.Collections.Concurrent;
using System.Net;
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM;

namespace CalraNo.telrebex;

public sealed class ArtNetRdmOperation : ArtNetOperation
{
	private readonly TimeSpan _responseTimeout;
	private readonly int _maxAttempts;
	/// <summary>
	/// Each entry lives only for one attempt and is removed in SendAsync's finally, so replies that
	/// arrive late find no match and are dropped.
	/// </summary>
	private readonly ConcurrentDictionary<PendingKey, TaskCompletionSource<RdmPacket>> _pendingRequests = new();
	/// <summary>
	/// Each gate is a single-slot semaphore, so each node IP and port address has at most one
	/// request in flight.
	/// </summary>
	private readonly ConcurrentDictionary<PortKey, SemaphoreSlim> _portGates = new();

	public ArtNetRdmOperation(RdmUid controllerUid, TimeSpan? responseTimeout = null, int maxAttempts = 3)
	{
		if (maxAttempts < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(maxAttempts), "At least one attempt is required.");
		}

		ControllerUid = controllerUid;
		// The default wait per attempt is one second.
		_responseTimeout = responseTimeout ?? TimeSpan.FromSeconds(1);
		_maxAttempts = maxAttempts;
	}

	public RdmUid ControllerUid { get; }

	public byte PortId { get; init; } = 1;

	/// <summary>
	/// This is multiplied by the attempt index: at 120 ms, the second attempt waits 120 ms and the
	/// third 240 ms.
	/// </summary>
	public TimeSpan RetryDelay { get; init; } = TimeSpan.FromMilliseconds(120);

	/// <summary>
	/// This pause comes after each exchange while the port gate is still held, so it spaces out
	/// requests to the same port.
	/// </summary>
	public TimeSpan InterRequestDelay { get; init; } = TimeSpan.FromMilliseconds(20);

	public ValueTask<RdmResponse> GetAsync(
		ArtNetRdmDevice device,
		RdmParameterId parameterId,
		byte[]? parameterData = null,
		ushort subDevice = 0,
		CancellationToken cancellationToken = default)
		=> SendAsync(device, RdmCommandClass.GetCommand, parameterId, parameterData, subDevice, cancellationToken);

	public ValueTask<RdmResponse> GetAsync(
		ArtNetRdmDevice device,
		RdmParameterId parameterId,
		int maxAttempts,
		TimeSpan? responseTimeout,
		CancellationToken cancellationToken = default)
		=> SendAsync(device, RdmCommandClass.GetCommand, parameterId, null, 0, cancellationToken, maxAttempts, responseTimeout);

	public ValueTask<RdmResponse> SetAsync(
		ArtNetRdmDevice device,
		RdmParameterId parameterId,
		byte[]? parameterData = null,
		ushort subDevice = 0,
		CancellationToken cancellationToken = default)
		=> SendAsync(device, RdmCommandClass.SetCommand, parameterId, parameterData, subDevice, cancellationToken);

	/// <summary>
	/// Each attempt uses a fresh transaction number and a fresh completion source. A null response
	/// (timeout) or an ACK_TIMER reply moves on to the next attempt, and any other reply is
	/// returned at once.
	/// </summary>
	public async ValueTask<RdmResponse> SendAsync(
		ArtNetRdmDevice device,
		RdmCommandClass commandClass,
		RdmParameterId parameterId,
		byte[]? parameterData = null,
		ushort subDevice = 0,
		CancellationToken cancellationToken = default,
		int? maxAttempts = null,
		TimeSpan? responseTimeout = null)
	{
		ArgumentNullException.ThrowIfNull(device);

		// A send before StartAsync, or after StopAsync, throws here.
		var runtime = Runtime ?? throw new InvalidOperationException("The operation must be added to a running ArtNetRuntime.");

		byte[] payload = parameterData ?? Array.Empty<byte>();
		// A per-call count is used only when it is positive; null, zero or negative falls back to
		// the constructor value.
		var attempts = maxAttempts is > 0 ? maxAttempts.Value : _maxAttempts;
		var timeout = responseTimeout ?? _responseTimeout;

		// The length is checked here because it is later narrowed to a byte in
		// ParameterDataLength.
		if (payload.Length > RdmConstants.MaxParameterDataLength)
		{
			throw new ArgumentException($"Parameter data must not exceed {RdmConstants.MaxParameterDataLength} bytes.", nameof(parameterData));
		}

		for (var attempt = 0; attempt < attempts; attempt++)
		{
			if (attempt > 0)
			{
				await Task.Delay(RetryDelay * attempt, cancellationToken).ConfigureAwait(false);
			}

			var transactionNumber = NextTransactionNumber();
			var packet = new RdmPacket
			{
				StartCode = RdmConstants.ScRdm,
				SubStartCode = RdmConstants.ScSubMessage,
				DestinationUid = device.Uid,
				SourceUid = ControllerUid,
				TransactionNumber = transactionNumber,
				PortIdOrResponseType = PortId,
				MessageCount = 0,
				SubDevice = subDevice,
				CommandClass = commandClass,
				ParameterId = parameterId,
				ParameterDataLength = (byte)payload.Length,
				ParameterData = payload
			};

			// The first byte of the serialized packet is dropped because ArtRdm carries the packet
			// without its start code.
			var rdmData = RdmPacketParser.Serialize(packet)[1..]; // strip start code for ArtRdm 1.0

			var key = new PendingKey(device.Uid, transactionNumber);
			// With asynchronous continuations, TrySetResult in HandlePacketAsync does not run this
			// sender's code inline on the receive path.
			var completionSource = new TaskCompletionSource<RdmPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
			// The request is registered before sending, so a reply that comes back very fast is
			// still matched.
			_pendingRequests[key] = completionSource;

			try
			{
				// When the interface is pinned, the packet goes straight to the node; otherwise it
				// is broadcast.
				var targetAddress = runtime.IsInterfacePinned ? device.NodeIP : runtime.BroadcastAddress;
				var outbound = new ArtRdmPacket
				{
					RdmVersion = 1,
					Net = device.PortAddress.Net,
					Command = 0x00,
					SubUni = device.PortAddress.SubUni,
					RdmData = rdmData
				};

				var gate = GetPortGate(device);
				await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
				RdmPacket? response;
				try
				{
					await runtime.EnqueueSendAsync(targetAddress, outbound, cancellationToken).ConfigureAwait(false);
					response = await WaitForResponseAsync(completionSource.Task, timeout, cancellationToken).ConfigureAwait(false);
				}
				finally
				{
					// The pacing delay sits in the finally block, so it also runs after failures;
					// cancellation is swallowed so that Release always runs.
					if (InterRequestDelay > TimeSpan.Zero)
					{
						try
						{
							await Task.Delay(InterRequestDelay, cancellationToken).ConfigureAwait(false);
						}
						catch (OperationCanceledException)
						{
							// ignore host shutdown while pacing
						}
					}

					gate.Release();
				}

				if (response is null)
				{
					continue;
				}

				// An ACK_TIMER reply uses up an attempt: the code waits the time the device asked
				// for, then retries with a new transaction number.
				if (response.ResponseType == RdmResponseType.AckTimer)
				{
					await DelayForAckTimerAsync(response, cancellationToken).ConfigureAwait(false);
					continue;
				}

				return new RdmResponse { Packet = response };
			}
			finally
			{
				_pendingRequests.TryRemove(key, out _);
			}
		}

		return RdmResponse.Timeout();
	}

	public override ValueTask StartAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
	{
		Runtime = runtime;
		return ValueTask.CompletedTask;
	}

	public override ValueTask StopAsync(CancellationToken cancellationToken)
	{
		// Cancelling wakes every waiting SendAsync with an OperationCanceledException.
		foreach (var pending in _pendingRequests.Values)
		{
			pending.TrySetCanceled(cancellationToken);
		}

		_pendingRequests.Clear();
		_portGates.Clear();
		Runtime = null;
		return ValueTask.CompletedTask;
	}

	public override ValueTask HandlePacketAsync(
		ArtNetRuntime runtime,
		ArtNetPacket packet,
		IPEndPoint remoteEndPoint,
		CancellationToken cancellationToken)
	{
		// Packets that are not ArtRdm, or that carry no RDM data, are ignored.
		if (packet is not ArtRdmPacket rdmUdp || rdmUdp.RdmData.Length == 0)
		{
			return ValueTask.CompletedTask;
		}

		// ArtRdm payload is [SubStartCode, ...bytes] (start code 0xCC omitted).
		var slice = rdmUdp.RdmData[0] == RdmConstants.ScRdm
			? rdmUdp.RdmData.AsSpan(1)
			: rdmUdp.RdmData.AsSpan();

		// Only replies that parse and are marked as responses can complete a request.
		if (!RdmPacketParser.TryParse(slice, out var rdm) || rdm is null || !rdm.IsResponse)
		{
			return ValueTask.CompletedTask;
		}

		// The reply's source UID is the device the request was sent to, so it rebuilds the
		// sender's key.
		var key = new PendingKey(rdm.SourceUid, rdm.TransactionNumber);
		if (_pendingRequests.TryGetValue(key, out var pending))
		{
			// TrySetResult lets the first matching reply win, and duplicates do nothing.
			pending.TrySetResult(rdm);
		}

		return ValueTask.CompletedTask;
	}

	private ArtNetRuntime? Runtime { get; set; }

	private static byte NextTransactionNumber() => RdmTransactionCounter.Next();

	/// <summary>
	/// Devices behind the same node IP and combined port address share one gate.
	/// </summary>
	private SemaphoreSlim GetPortGate(ArtNetRdmDevice device) =>
		_portGates.GetOrAdd(new PortKey(device.NodeIP.ToString(), device.PortAddress.Combined), _ => new SemaphoreSlim(1, 1));

	/// <summary>
	/// A timeout is turned into null, but cancellation still propagates as an exception.
	/// </summary>
	private static async Task<RdmPacket?> WaitForResponseAsync(Task<RdmPacket> responseTask, TimeSpan responseTimeout, CancellationToken cancellationToken)
	{
		try
		{
			return await responseTask.WaitAsync(responseTimeout, cancellationToken).ConfigureAwait(false);
		}
		catch (TimeoutException)
		{
			return null;
		}
	}

	private static Task DelayForAckTimerAsync(RdmPacket response, CancellationToken cancellationToken)
	{
		int expectedUnits;
		// If the reply carries fewer than two bytes of data, the wait defaults to one unit.
		if (response.ParameterData.Length < 2)
		{
			expectedUnits = 1;
		}
		else
		{
			// The first two bytes form a big-endian count of 100 ms units: 0x00 0x05 gives 5
			// units, which is 500 ms.
			expectedUnits = (ushort)((response.ParameterData[0] << 8) | response.ParameterData[1]);
		}

		var delayMs = expectedUnits * 100;
		return Task.Delay(TimeSpan.FromMilliseconds(delayMs), cancellationToken);
	}

	private readonly record struct PendingKey(RdmUid Uid, byte TransactionNumber);

	private readonly record struct PortKey(string? NodeIP, ushort PortAddress);
}
