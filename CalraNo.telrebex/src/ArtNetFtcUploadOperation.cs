using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM;
using CalraNo.telrebex.RDM.Ftc;

namespace CalraNo.telrebex;

/// <summary>
/// Performs an RDM File Transfer Control (FTC) upload according to ANSI E1.37-7.
/// </summary>
/// <remarks>
/// <para>
/// The responder's timing values are respected end to end: the inter packet delay, the accumulated
/// byte delay, the initial delay, the validation delay, the in progress delays and the commit time.
/// </para>
/// <para>
/// Packets stay strictly sequential with one packet in flight at a time. The FTC specification
/// requires the controller to wait for the ACK of every request before it may send the next one, so
/// each upload sends its packets one at a time. To not overload a port or an unresponsive sender,
/// every upload passes a shared throttle first. By default one upload per port
/// (<see cref="MaxUpdatesPerPort"/>) and at most four uploads in total
/// (<see cref="MaxUpdatesTotal"/>) may be in progress at the same time.
/// </para>
/// </remarks>
public sealed class ArtNetFtcUploadOperation : ArtNetOperation
{
	private const string LogSource = "FtcUpload";

	private readonly FtcUploadThrottle _throttle;
	private readonly TimeSpan _responseTimeout;
	private readonly int _maxAttempts;
	private readonly ConcurrentDictionary<PendingKey, TaskCompletionSource<RdmPacket>> _pendingRequests = new();
	private readonly ConcurrentDictionary<RdmUid, FtcUploadProgress> _activeTransfers = new();
	/// <summary>
	/// Holds session IDs that are in use by this operation's running uploads, so two parallel
	/// uploads never share one. The value byte is not used.
	/// </summary>
	private readonly ConcurrentDictionary<byte, byte> _sessionIdsInUse = new();
	/// <summary>
	/// The start is random, so a new operation is unlikely to reuse an ID left behind by an earlier
	/// run.
	/// </summary>
	private int _sessionIdSeed = Random.Shared.Next(1, 254);

	/// <summary>
	/// The default number of uploads that may run in parallel per DMX port.
	/// </summary>
	public const int DefaultMaxUpdatesPerPort = 1;

	/// <summary>
	/// The default number of uploads that may run in parallel in total.
	/// </summary>
	public const int DefaultMaxUpdatesTotal = 4;

	/// <summary>
	/// Gets the port ID that is sent in every RDM request.
	/// </summary>
	public byte PortId { get; init; } = 0x01;

	/// <summary>
	/// Initializes a new instance of the <see cref="ArtNetFtcUploadOperation"/> class.
	/// </summary>
	/// <param name="controllerUid">The UID of the controller within the runtime network.</param>
	/// <param name="responseTimeout">The maximum amount of time to wait for an RDM response packet.</param>
	/// <param name="maxAttempts">The maximum number of attempts per RDM command.</param>
	/// <param name="maxUpdatesPerPort">The maximum number of parallel uploads per DMX port.</param>
	/// <param name="maxUpdatesTotal">The maximum number of parallel uploads in total.</param>
	public ArtNetFtcUploadOperation(
		RdmUid controllerUid,
		TimeSpan? responseTimeout = null,
		int maxAttempts = 3,
		int maxUpdatesPerPort = DefaultMaxUpdatesPerPort,
		int maxUpdatesTotal = DefaultMaxUpdatesTotal)
	{
		if (maxAttempts < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(maxAttempts), "At least one attempt is required.");
		}

		ControllerUid = controllerUid;
		_responseTimeout = responseTimeout ?? TimeSpan.FromMilliseconds(1000);
		_maxAttempts = maxAttempts;
		MaxUpdatesPerPort = maxUpdatesPerPort;
		MaxUpdatesTotal = maxUpdatesTotal;
		_throttle = new FtcUploadThrottle(maxUpdatesPerPort, maxUpdatesTotal);
	}

	/// <summary>
	/// Gets the maximum number of parallel uploads per DMX port.
	/// </summary>
	public int MaxUpdatesPerPort { get; }

	/// <summary>
	/// Gets the maximum number of parallel uploads in total.
	/// </summary>
	public int MaxUpdatesTotal { get; }

	/// <summary>
	/// Gets the UID of the controller within the runtime network.
	/// </summary>
	public RdmUid ControllerUid { get; }

	/// <summary>
	/// Occurs whenever the state of any upload on this operation changes.
	/// </summary>
	/// <remarks>
	/// The <see cref="FtcUploadProgress.Uid"/> of the event argument identifies the responder. When
	/// uploads run in parallel the handler is invoked from all of their worker contexts.
	/// </remarks>
	public event EventHandler<FtcUploadProgress> ProgressChanged;

	/// <summary>
	/// Gets a snapshot of all uploads that are currently in progress on this operation.
	/// </summary>
	public IReadOnlyCollection<FtcUploadProgress> ActiveTransfers => _activeTransfers.Values.ToArray();

	private ArtNetRuntime Runtime { get; set; }

	/// <summary>
	/// Uploads FTC file data to a responder, following ANSI E1.37-7.
	/// </summary>
	/// <remarks>
	/// The method waits for the upload throttle first: it continues once no more than
	/// <see cref="MaxUpdatesPerPort"/> uploads run towards the same DMX port and no more than
	/// <see cref="MaxUpdatesTotal"/> uploads run in total.
	/// </remarks>
	/// <param name="device">The target responder.</param>
	/// <param name="fileData">The complete file content in native byte order.</param>
	/// <param name="options">Upload parameters. <see langword="null"/> uses <see cref="FtcUploadOptions"/> defaults.</param>
	/// <param name="progress">An optional progress callback.</param>
	/// <param name="cancellationToken">A token to cancel the upload.</param>
	public async Task<FtcUploadResult> UploadAsync(
		ArtNetRdmDevice device,
		byte[] fileData,
		FtcUploadOptions options = null,
		IProgress<FtcUploadProgress> progress = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(device);
		ArgumentNullException.ThrowIfNull(fileData);

		if (fileData.Length == 0)
		{
			throw new ArgumentException("The file must not be empty.", nameof(fileData));
		}

		options ??= new FtcUploadOptions();

		Stopwatch queueStopwatch = Stopwatch.StartNew();
		// This context exists only for reporting while queued. It has session ID 0 unless the
		// caller fixed one, because a real ID is rented only after the slot is granted, so waiting
		// uploads do not hold IDs.
		SessionContext queuedSession = new(device, options.SessionId ?? 0x00, options, fileData.Length, queueStopwatch, progress);
		// Assigned only when the throttle is acquired. Every other path returns from the catch, so
		// lease is always set before the finally below disposes it.
		FtcUploadThrottle.Lease lease;

		try
		{
			Report(queuedSession, FtcUploadState.Queued, $"Waiting for a free upload slot (max {MaxUpdatesPerPort} per port, {MaxUpdatesTotal} in total).");
			lease = await _throttle.AcquireAsync(device, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return queuedSession.ToResult(Report(queuedSession, FtcUploadState.Cancelled, "Upload cancelled while queued."));
		}
		finally
		{
			queueStopwatch.Stop();
		}

		Stopwatch stopwatch = Stopwatch.StartNew();
		// Only IDs rented here are returned. A caller-supplied ID is never added to or removed
		// from the in-use set.
		bool sessionIdRented = options.SessionId is null;
		byte sessionId = options.SessionId ?? RentSessionId();
		SessionContext session = new(device, sessionId, options, fileData.Length, stopwatch, progress);
		ArtNetPortActivityRegistry.PortLease portLease = Runtime?.PortActivity.Acquire(device);

		if (portLease is not null)
		{
			ArtNetLog.Debug(LogSource, $"Port {device.PortAddress.Net}:{device.PortAddress.SubUni} of node {device.NodeIP} is reserved for the upload to {device.Uid}.");
		}

		try
		{
			return await RunSessionAsync(session, fileData, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Failure paths try to cancel the session on the responder. TryCancelSessionAsync uses
			// its own 5 s token, because the caller's token may already be cancelled.
			await TryCancelSessionAsync(device, sessionId).ConfigureAwait(false);
			return session.ToResult(Report(session, FtcUploadState.Cancelled, "Upload cancelled."));
		}
		catch (Exception exception)
		{
			await TryCancelSessionAsync(device, sessionId).ConfigureAwait(false);
			return session.ToResult(Report(session, FtcUploadState.Failed, $"{exception.GetType().Name}: {exception.Message}"));
		}
		finally
		{
			stopwatch.Stop();

			if (sessionIdRented)
			{
				ReturnSessionId(sessionId);
			}

			portLease?.Dispose();
			lease.Dispose();
		}
	}

	/// <summary>
	/// Uploads FTC file data to several responders at once. Each upload acquires its own throttle
	/// slot, so up to <see cref="MaxUpdatesTotal"/> responders are transferred in parallel.
	/// </summary>
	/// <param name="devices">The target responders.</param>
	/// <param name="fileData">The complete file content in native byte order.</param>
	/// <param name="options">Upload parameters applied to every target.</param>
	/// <param name="progress">An optional progress callback.</param>
	/// <param name="cancellationToken">A token to cancel all uploads.</param>
	/// <returns>One result per device in the order of <paramref name="devices"/>.</returns>
	public async Task<IReadOnlyList<FtcUploadResult>> UploadToManyAsync(
		IEnumerable<ArtNetRdmDevice> devices,
		byte[] fileData,
		FtcUploadOptions options = null,
		IProgress<FtcUploadProgress> progress = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(devices);

		return await Task.WhenAll(devices.Select(device => UploadAsync(device, fileData, options, progress, cancellationToken))).ConfigureAwait(false);
	}

	private async Task<FtcUploadResult> RunSessionAsync(SessionContext session, byte[] fileData, CancellationToken cancellationToken)
	{
		FtcUploadOptions options = session.Options;

		// A previous upload to the same responder may still be running with a stale session ID.
		if (options.CancelBeforeInitiate)
		{
			Report(session, FtcUploadState.Cancelling, "Cancelling previous sessions.");
			// Session ID 0xFF is sent in place of any particular session's ID, so a session left
			// behind from an earlier upload is cancelled too.
			await TryCancelSessionAsync(session.Device, FtcConstants.SessionIdAll).ConfigureAwait(false);

			if (options.DelayAfterCancel > TimeSpan.Zero)
			{
				await Task.Delay(options.DelayAfterCancel, cancellationToken).ConfigureAwait(false);
			}
		}

		Report(session, FtcUploadState.Initiating, "Sending SET:FTC_INITIATE.");
		FtcInitiateResponse initiate = await InitiateAsync(session, fileData, cancellationToken).ConfigureAwait(false);

		if (initiate is null)
		{
			return session.ToResult(Report(session, FtcUploadState.Failed, "No valid response to SET:FTC_INITIATE."));
		}

		// A device accepts an upload with InitOkUpload; Ok is tolerated as well. Every other status,
		// including InProgress or SwitchToBootloader that is still pending after the last attempt,
		// fails the upload.
		if (initiate.ResponseStatus is not FtcResponseStatus.InitOkUpload and not FtcResponseStatus.Ok)
		{
			session.LastResponseStatus = initiate.ResponseStatus;
			return session.ToResult(Report(session, FtcUploadState.Failed, $"SET:FTC_INITIATE rejected with {initiate.ResponseStatus}."));
		}

		// Give the responder time to prepare NV memory for the write, also after a plain Ok.
		if (options.DelayAfterInitiate > TimeSpan.Zero)
		{
			await Task.Delay(options.DelayAfterInitiate, cancellationToken).ConfigureAwait(false);
		}

		session.LastResponseStatus = initiate.ResponseStatus;
		// Zero or values above 0xE0 from the responder fall back to 0xE0, which keeps every block
		// within the 0xE0 bytes assumed elsewhere.
		session.BlockSize = initiate.TransferBlockSize is > 0 and <= FtcConstants.MaxTransferBlockSize ? initiate.TransferBlockSize : (byte)FtcConstants.MaxTransferBlockSize;
		// Zero or more overrides the responder's value. A negative override selects the
		// responder's normal or maximum delay.
		int interPacketDelayMilliseconds = options.OverwriteInterPacketDelay >= 0
			? options.OverwriteInterPacketDelay
			: options.UseMaxInterPacketDelay ? initiate.MaxInterPacketDelayTime : initiate.InterPacketDelayTime;
		session.InterPacketDelay = TimeSpan.FromMilliseconds(interPacketDelayMilliseconds) + options.AdditionalInterPacketDelay;
		session.AccumulatedByteCount = initiate.AccumulatedByteCount;
		session.AccumulatedByteDelay = TimeSpan.FromMilliseconds(initiate.AccumulatedByteDelayTime);
		session.ValidationDelay = TimeSpan.FromMilliseconds(initiate.ValidationDelayTime);

		// The responder's delay is capped by MaxInitialDelay, so a large reported value cannot
		// hold up the throttle slot without limit.
		TimeSpan initialDelay = Clamp(TimeSpan.FromMilliseconds(initiate.InitialDelayTime), options.MaxInitialDelay);
		if (initialDelay > TimeSpan.Zero)
		{
			Report(session, FtcUploadState.WaitingInitialDelay, $"Waiting initial delay of {initialDelay.TotalMilliseconds:F0} ms.");
			await Task.Delay(initialDelay, cancellationToken).ConfigureAwait(false);
		}

		Report(session, FtcUploadState.Transferring, "Transferring file data.");
		FtcUploadProgress transferFailure = await TransferAsync(session, fileData, cancellationToken).ConfigureAwait(false);
		if (transferFailure is not null)
		{
			return session.ToResult(transferFailure);
		}

		if (!options.Commit)
		{
			return session.ToResult(Report(session, FtcUploadState.Completed, "Transfer complete, commit skipped by configuration."));
		}

		if (session.ValidationDelay > TimeSpan.Zero)
		{
			Report(session, FtcUploadState.WaitingValidationDelay, $"Waiting validation delay of {session.ValidationDelay.TotalMilliseconds:F0} ms.");
			await Task.Delay(session.ValidationDelay, cancellationToken).ConfigureAwait(false);
		}

		Report(session, FtcUploadState.Committing, "Sending SET:FTC_COMMIT.");
		FtcCommitResponse commit = await CommitAsync(session, cancellationToken).ConfigureAwait(false);

		if (commit is null)
		{
			return session.ToResult(Report(session, FtcUploadState.Failed, "No valid response to SET:FTC_COMMIT."));
		}

		session.LastResponseStatus = commit.ResponseStatus;
		session.CalculatedFileCrc = commit.CalculatedFileCrc;
		session.ExpectedUid = commit.ExpectedUid;
		session.CommitTime = commit.CommitTime;

		// Only Ok is accepted here, while initiate also accepts InitOkUpload.
		if (commit.ResponseStatus != FtcResponseStatus.Ok)
		{
			return session.ToResult(Report(session, FtcUploadState.Failed, $"SET:FTC_COMMIT rejected with {commit.ResponseStatus}."));
		}

		// The wait is capped by MaxCommitWait. The responder may restart during this time, so the
		// throttle and port leases stay held until it ends.
		if (options.WaitForCommitTime && commit.CommitTime > TimeSpan.Zero)
		{
			// The responder restarts or switches to its new firmware once committed.
			TimeSpan commitWait = Clamp(commit.CommitTime, options.MaxCommitWait);
			Report(session, FtcUploadState.WaitingCommitTime, $"Waiting commit time of {commitWait.TotalMilliseconds:F0} ms.");
			await Task.Delay(commitWait, cancellationToken).ConfigureAwait(false);
		}

		return session.ToResult(Report(session, FtcUploadState.Completed, "Upload committed successfully."));
	}

	private async Task<FtcInitiateResponse> InitiateAsync(SessionContext session, byte[] fileData, CancellationToken cancellationToken)
	{
		byte[] payload = FtcRequestBuilder.BuildInitiateSet(
			session.SessionId,
			session.Options.FileId,
			session.Options.TransferFlags & ~FtcTransferFlags.Synchronous,
			fileData,
			3);

		// At least one attempt runs even when MaxInitiateRetries is zero or negative. Waits for
		// the bootloader or for InProgress also use up attempts.
		for (int attempt = 0; attempt < Math.Max(1, session.Options.MaxInitiateRetries); attempt++)
		{
			RdmResponse response = await SendAsync(session.Device, RdmCommandClass.SetCommand, RdmParameterId.FTC_INITIATE, payload, cancellationToken).ConfigureAwait(false);

			if (!response.IsAck || !FtcInitiateResponse.TryParse(response.ParameterData, out FtcInitiateResponse initiate) || initiate is null)
			{
				// RetryCount is reset only on success, so an upload that ends with null still
				// reports the last failed attempt number.
				session.RetryCount = attempt + 1;
				Report(session, FtcUploadState.Initiating, $"SET:FTC_INITIATE attempt {attempt + 1} failed ({response}).");
			}
			else if (initiate.ResponseStatus == FtcResponseStatus.SwitchToBootloader)
			{
				// The responder reboots into its bootloader: wait for the reported time and retry.
				TimeSpan rebootWait = Clamp(TimeSpan.FromMilliseconds(initiate.ResponseData), session.Options.MaxInitialDelay);
				Report(session, FtcUploadState.Initiating, $"Responder switching to bootloader, retrying in {rebootWait.TotalMilliseconds:F0} ms.");
				await Task.Delay(rebootWait, cancellationToken).ConfigureAwait(false);
			}
			else if (initiate.ResponseStatus == FtcResponseStatus.InProgress)
			{
				await DelayForResponseDataAsync(session, initiate.ResponseData, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				session.RetryCount = 0;
				return initiate;
			}
		}

		return null;
	}

	private async Task<FtcUploadProgress> TransferAsync(SessionContext session, byte[] fileData, CancellationToken cancellationToken)
	{
		long offset = 0;
		long bytesSinceAccumulatedDelay = 0;
		int offsetResyncAttempts = 0;
		long lastResyncOffset = -1;
		int totalOffsetResyncs = 0;
		int offsetErrorRecoveries = 0;

		while (offset < fileData.Length)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// The last block may be shorter than BlockSize. A 1000-byte file with 224-byte blocks
			// ends with a 104-byte block at offset 896.
			int blockLength = (int)Math.Min(session.BlockSize, fileData.Length - offset);
			byte[] payload = FtcRequestBuilder.BuildTransferUploadSet(session.SessionId, (uint)offset, fileData.AsSpan((int)offset, blockLength));
			FtcTransferUploadResponse transferResponse = null;

			for (int attempt = 0; attempt < Math.Max(1, session.Options.MaxBlockRetries); attempt++)
			{
				RdmResponse rdmResponse = await SendAsync(session.Device, RdmCommandClass.SetCommand, RdmParameterId.FTC_TRANSFER_UPLOAD, payload, cancellationToken).ConfigureAwait(false);

				if (!rdmResponse.IsAck || !FtcTransferUploadResponse.TryParse(rdmResponse.ParameterData, out transferResponse) || transferResponse is null)
				{
					session.RetryCount = attempt + 1;
					Report(session, FtcUploadState.Transferring, $"Block at offset {offset} attempt {attempt + 1} failed ({rdmResponse}).");
					transferResponse = null;
					continue;
				}

				if (transferResponse.ResponseStatus == FtcResponseStatus.InProgress)
				{
					await DelayForResponseDataAsync(session, transferResponse.ResponseData, cancellationToken).ConfigureAwait(false);
					transferResponse = null;
					continue;
				}

				if (transferResponse.ResponseStatus == FtcResponseStatus.PacketCrcError)
				{
					// The responder received the packet corrupted: repeat the same block.
					session.RetryCount = attempt + 1;
					session.LastResponseStatus = transferResponse.ResponseStatus;
					Report(session, FtcUploadState.Transferring, $"Packet CRC error at offset {offset} (received 0x{transferResponse.ResponseData >> 16:X4}, calculated 0x{transferResponse.ResponseData & 0xFFFF:X4}).");
					transferResponse = null;
					continue;
				}

				break;
			}

			// Null here means every attempt failed, timed out, stayed in progress or hit a packet
			// CRC error. InProgress and CRC replies use up block attempts just like lost packets.
			if (transferResponse is null)
			{
				return Report(session, FtcUploadState.Failed, $"Transfer aborted at offset {offset} after {session.Options.MaxBlockRetries} attempts.");
			}

			session.LastResponseStatus = transferResponse.ResponseStatus;
			session.RetryCount = 0;

			if (transferResponse.ResponseStatus == FtcResponseStatus.TransferComplete)
			{
				session.BytesTransferred = fileData.Length;
				Report(session, FtcUploadState.Transferring, "Responder reported FTC_RS_TRANSFER_COMPLETE.");
				return null;
			}

			// E1.37-7 step 7: on an offset error resend from the same first octet the responder just
			// reported as received. Bounded to stop a responder that keeps requesting offset zero.
			if (transferResponse.ResponseStatus == FtcResponseStatus.OffsetError)
			{
				offsetErrorRecoveries++;

				if (offsetErrorRecoveries > Math.Max(1, session.Options.MaxOffsetErrorRecoveries))
				{
					return Report(session, FtcUploadState.Failed, $"Responder reported FTC_RS_OFFSET_ERROR {offsetErrorRecoveries} times, last at offset {offset} (requested {transferResponse.DataOffset}).");
				}
			}
			else if (transferResponse.ResponseStatus != FtcResponseStatus.Ok)
			{
				return Report(session, FtcUploadState.Failed, $"Transfer rejected with {transferResponse.ResponseStatus} at offset {offset}.");
			}

			// The responder's DataOffset is the next octet it wants. With a 224-byte block at
			// offset 448 the normal reply is 672; anything else is a resync or an offset error.
			long expectedNextOffset = offset + blockLength;
			long nextOffset;

			// Offsets past the file end are never followed. The block at the current offset is
			// sent again, so the slice in the next round stays within fileData.
			if (transferResponse.DataOffset > (uint)fileData.Length)
			{
				nextOffset = offset;
				Report(session, FtcUploadState.Transferring, $"Responder requested out of range offset {transferResponse.DataOffset} (file size {fileData.Length}), resending block at offset {offset}.");
			}
			else
			{
				nextOffset = transferResponse.DataOffset;
			}

			if (transferResponse.ResponseStatus == FtcResponseStatus.OffsetError)
			{
				// An offset error has its own budget, so the per-offset resync counter starts
				// again here and the offset error does not use up resync attempts.
				Report(session, FtcUploadState.Transferring, $"FTC_RS_OFFSET_ERROR at offset {offset} (expected {expectedNextOffset}), following responder offset {nextOffset} (recovery {offsetErrorRecoveries} of {Math.Max(1, session.Options.MaxOffsetErrorRecoveries)}).");
				lastResyncOffset = -1;
				offsetResyncAttempts = 0;
			}
			else if (nextOffset != expectedNextOffset)
			{
				// Any other offset mismatch: the responder asks us to resend from a specific octet
				// because of packet CRC errors or lost data. Bounded to avoid an endless loop.
				totalOffsetResyncs++;

				if (totalOffsetResyncs > Math.Max(1, session.Options.MaxTotalOffsetResyncs))
				{
					return Report(session, FtcUploadState.Failed, $"Transfer exceeded the total offset resync budget of {Math.Max(1, session.Options.MaxTotalOffsetResyncs)} at offset {offset}.");
				}

				offsetResyncAttempts = nextOffset == lastResyncOffset ? offsetResyncAttempts + 1 : 1;
				lastResyncOffset = nextOffset;

				if (offsetResyncAttempts > Math.Max(1, session.Options.MaxOffsetResyncAttempts))
				{
					return Report(session, FtcUploadState.Failed, $"Responder kept requesting offset {nextOffset} after {offsetResyncAttempts - 1} resync attempts (expected {expectedNextOffset}).");
				}

				Report(session, FtcUploadState.Transferring, $"Responder requested offset {nextOffset} instead of {expectedNextOffset}, resyncing (attempt {offsetResyncAttempts} of {Math.Max(1, session.Options.MaxOffsetResyncAttempts)}).");
			}
			else
			{
				lastResyncOffset = -1;
				offsetResyncAttempts = 0;
			}

			bytesSinceAccumulatedDelay += Math.Max(0, nextOffset - offset);
			offset = nextOffset;
			session.BytesTransferred = offset;

			Report(session, FtcUploadState.Transferring, string.Empty);

			// E1.37-7 step 12: after every AccumulatedByteCount bytes in total wait before the next block.
			if (session.AccumulatedByteCount > 0 && bytesSinceAccumulatedDelay >= session.AccumulatedByteCount)
			{
				bytesSinceAccumulatedDelay = 0;

				if (session.AccumulatedByteDelay > TimeSpan.Zero)
				{
					await Task.Delay(session.AccumulatedByteDelay, cancellationToken).ConfigureAwait(false);
				}
			}

			// E1.37-7 step 13: the inter packet delay is NOT optional and must be respected.
			if (session.InterPacketDelay > TimeSpan.Zero)
			{
				await Task.Delay(session.InterPacketDelay, cancellationToken).ConfigureAwait(false);
			}
		}

		// Reaching the file end is not enough: only FTC_RS_TRANSFER_COMPLETE ends the transfer
		// successfully.
		return Report(session, FtcUploadState.Failed, "All data was sent but the responder never reported FTC_RS_TRANSFER_COMPLETE.");
	}

	private async Task<FtcCommitResponse> CommitAsync(SessionContext session, CancellationToken cancellationToken)
	{
		FtcTransferFlags payloadFlags = session.Options.TransferFlags & ~FtcTransferFlags.Synchronous;
		byte[] payload = FtcRequestBuilder.BuildCommit(session.SessionId, payloadFlags);

		// Commit shares the initiate retry budget. Unlike initiate, it does not update RetryCount.
		for (int attempt = 0; attempt < Math.Max(1, session.Options.MaxInitiateRetries); attempt++)
		{
			RdmResponse response = await SendAsync(session.Device, RdmCommandClass.SetCommand, RdmParameterId.FTC_COMMIT, payload, cancellationToken).ConfigureAwait(false);

			if (!response.IsAck || !FtcCommitResponse.TryParse(response.ParameterData, out FtcCommitResponse commit) || commit is null)
			{
				Report(session, FtcUploadState.Committing, $"SET:FTC_COMMIT attempt {attempt + 1} failed ({response}).");
				continue;
			}

			if (commit.ResponseStatus == FtcResponseStatus.InProgress)
			{
				await DelayForResponseDataAsync(session, commit.ResponseData, cancellationToken).ConfigureAwait(false);
				continue;
			}

			return commit;
		}

		return null;
	}

	/// <summary>
	/// Any other exception from SendAsync still reaches the caller, for example when the operation
	/// is not attached to a runtime.
	/// </summary>
	private async Task TryCancelSessionAsync(ArtNetRdmDevice device, byte sessionId)
	{
		try
		{
			using CancellationTokenSource cancelTimeout = new(TimeSpan.FromSeconds(5));
			await SendAsync(device, RdmCommandClass.SetCommand, RdmParameterId.FTC_CANCEL, FtcRequestBuilder.BuildCancel(sessionId), cancelTimeout.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Best effort only.
		}
	}

	private Task DelayForResponseDataAsync(SessionContext session, uint responseDataMilliseconds, CancellationToken cancellationToken)
	{
		TimeSpan delay = Clamp(TimeSpan.FromMilliseconds(responseDataMilliseconds), session.Options.MaxInProgressDelay);
		return delay > TimeSpan.Zero ? Task.Delay(delay, cancellationToken) : Task.CompletedTask;
	}

	private static TimeSpan Clamp(TimeSpan value, TimeSpan max) => value < TimeSpan.Zero ? TimeSpan.Zero : value > max ? max : value;

	private FtcUploadProgress Report(SessionContext session, FtcUploadState state, string message)
	{
		FtcUploadState previousState = session.State;
		session.State = state;
		FtcUploadProgress progress = session.CreateSnapshot(message);

		// A finished state takes the responder out of the snapshot. Any other state replaces its
		// entry, so ActiveTransfers holds one entry per responder UID.
		if (progress.IsFinished)
		{
			_activeTransfers.TryRemove(session.Device.Uid, out _);
		}
		else
		{
			_activeTransfers[session.Device.Uid] = progress;
		}

		LogProgress(progress, previousState);
		session.Progress?.Report(progress);
		// Runs synchronously on the upload's worker context, so a slow handler delays the transfer
		// and can push the inter-packet timing beyond the responder's values.
		ProgressChanged?.Invoke(this, progress);
		return progress;
	}

	private static void LogProgress(FtcUploadProgress progress, FtcUploadState previousState)
	{
		bool stateChanged = progress.State != previousState;
		// A transferring report with a message comes from a retry, resync or error, and these are
		// logged as warnings. Routine progress reports have empty messages and are not logged.
		bool transferStatus = progress.State == FtcUploadState.Transferring && !string.IsNullOrEmpty(progress.Message);

		if (!stateChanged && !transferStatus)
		{
			return;
		}

		string message =
			$"{progress.Uid} session 0x{progress.SessionId:X2} file 0x{progress.FileId:X2}: {progress.State} at {progress.BytesTransferred}/{progress.TotalBytes} bytes " +
			$"({progress.PercentComplete:F1}%), retries {progress.RetryCount}, " +
			$"status {progress.LastResponseStatus?.ToString() ?? "none"}, " +
			$"elapsed {progress.Elapsed.TotalSeconds:F2} s" +
			(string.IsNullOrEmpty(progress.Message) ? string.Empty : $" - {progress.Message}");

		switch (progress.State)
		{
			case FtcUploadState.Failed:
				ArtNetLog.Error(LogSource, message);
				break;
			case FtcUploadState.Cancelled:
				ArtNetLog.Warning(LogSource, message);
				break;
			case FtcUploadState.Completed:
				ArtNetLog.Info(LogSource, message);
				break;
			default:
				if (transferStatus)
				{
					ArtNetLog.Warning(LogSource, message);
				}
				else
				{
					ArtNetLog.Info(LogSource, message);
				}
				break;
		}
	}

	private byte RentSessionId()
	{
		// Tries at most 254 candidates, one per value in 1..254, so a full set of IDs fails
		// instead of looping forever.
		for (int attempt = 0; attempt < 0xFE; attempt++)
		{
			int seed = Interlocked.Increment(ref _sessionIdSeed);
			// Maps any seed, also a negative one after Interlocked.Increment wraps, into 1..254,
			// so 0x00 and 0xFF are never rented. A seed of 253 gives 1 + 253 % 254 = 254.
			byte candidate = (byte)(1u + (uint)seed % 0xFEu);

			if (_sessionIdsInUse.TryAdd(candidate, 0))
			{
				return candidate;
			}
		}

		throw new InvalidOperationException("No free FTC SessionID available.");
	}

	private void ReturnSessionId(byte sessionId) => _ = _sessionIdsInUse.TryRemove(sessionId, out _);

	private static byte NextTransactionNumber() => RdmTransactionCounter.Next();

	private async Task<RdmResponse> SendAsync(ArtNetRdmDevice device, RdmCommandClass commandClass, RdmParameterId parameterId, byte[] parameterData, CancellationToken cancellationToken)
	{
		ArtNetRuntime runtime = Runtime ?? throw new InvalidOperationException("The operation must be added to a running ArtNetRuntime.");

		if (parameterData.Length > RdmConstants.MaxParameterDataLength)
		{
			throw new ArgumentException($"Parameter data must not exceed {RdmConstants.MaxParameterDataLength} bytes.", nameof(parameterData));
		}

		// Each attempt uses a new transaction number, so a late reply to an earlier attempt does
		// not match the new pending key and is dropped.
		for (int attempt = 0; attempt < _maxAttempts; attempt++)
		{
			byte transactionNumber = NextTransactionNumber();
			byte[] bytes = RdmPacketParser.Serialize(new RdmPacket
			{
				StartCode = RdmConstants.ScRdm,
				SubStartCode = RdmConstants.ScSubMessage,
				DestinationUid = device.Uid,
				SourceUid = ControllerUid,
				TransactionNumber = transactionNumber,
				PortIdOrResponseType = PortId,
				MessageCount = 0,
				SubDevice = 0,
				CommandClass = commandClass,
				ParameterId = parameterId,
				ParameterDataLength = (byte)parameterData.Length,
				ParameterData = parameterData
			})[1..];
			PendingKey pending = new(device.Uid, transactionNumber);
			// Continuations run asynchronously, so HandlePacketAsync does not run the rest of the
			// upload inline on the receive path.
			TaskCompletionSource<RdmPacket> responseSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
			_pendingRequests[pending] = responseSource;

			try
			{
				await runtime.EnqueueSendAsync(
					device.NodeIP,
					new ArtRdmPacket { RdmVersion = 0x01, Net = device.PortAddress.Net, Command = 0x00, SubUni = device.PortAddress.SubUni, RdmData = bytes },
					cancellationToken).ConfigureAwait(false);

				RdmPacket response;

				try
				{
					// A timeout moves on to the next attempt. Cancellation goes through to the
					// caller.
					response = await responseSource.Task.WaitAsync(_responseTimeout, cancellationToken).ConfigureAwait(false);
				}
				catch (TimeoutException)
				{
					continue;
				}

				// ACK_TIMER gives the wait in tenths of a second, so 25 means 2.5 s. The request
				// is then sent again and uses one attempt. Without two data bytes the wait is 100
				// ms.
				if (response.ResponseType == RdmResponseType.AckTimer)
				{
					int deferTimeTenths = response.ParameterData.Length >= 2 ? BinaryPrimitives.ReadUInt16BigEndian(response.ParameterData) : 1;
					await Task.Delay(TimeSpan.FromMilliseconds(deferTimeTenths * 100), cancellationToken).ConfigureAwait(false);
					continue;
				}

				return new RdmResponse { Packet = response };
			}
			finally
			{
				_ = _pendingRequests.TryRemove(pending, out _);
			}
		}

		// After the last attempt the caller gets a timeout response rather than an exception, and
		// its retry loop treats it as a failed attempt.
		return RdmResponse.Timeout();
	}

	public override ValueTask StartAsync(ArtNetRuntime runtime, CancellationToken cancellationToken)
	{
		Runtime = runtime;
		return ValueTask.CompletedTask;
	}

	public override ValueTask StopAsync(CancellationToken cancellationToken)
	{
		// Pending waits end as cancelled, so their uploads fail or stop instead of waiting for the
		// response timeout.
		foreach (TaskCompletionSource<RdmPacket> source in _pendingRequests.Values)
		{
			source.TrySetCanceled(cancellationToken);
		}

		_pendingRequests.Clear();
		_activeTransfers.Clear();
		Runtime = null;
		return ValueTask.CompletedTask;
	}

	public override ValueTask HandlePacketAsync(ArtNetRuntime runtime, ArtNetPacket packet, IPEndPoint remoteEndPoint, CancellationToken cancellationToken)
	{
		if (packet is not ArtRdmPacket artRdmPacket || artRdmPacket.RdmData.Length == 0)
		{
			return ValueTask.CompletedTask;
		}

		ReadOnlySpan<byte> rdmData = artRdmPacket.RdmData[0] == RdmConstants.ScRdm ? artRdmPacket.RdmData.AsSpan(1) : artRdmPacket.RdmData;

		if (!RdmPacketParser.TryParse(rdmData, out RdmPacket rdmPacket) || rdmPacket is null || !rdmPacket.IsResponse)
		{
			return ValueTask.CompletedTask;
		}

		// A reply's source UID is the responder, so it matches the key that was registered under
		// the destination UID of the request.
		PendingKey key = new(rdmPacket.SourceUid, rdmPacket.TransactionNumber);

		if (_pendingRequests.TryGetValue(key, out TaskCompletionSource<RdmPacket> responseSource))
		{
			_ = responseSource.TrySetResult(rdmPacket);
		}

		return ValueTask.CompletedTask;
	}

	private readonly record struct PendingKey(RdmUid Uid, byte TransactionNumber);

	private sealed class SessionContext
	{
		private readonly Stopwatch _stopwatch;

		public SessionContext(ArtNetRdmDevice device, byte sessionId, FtcUploadOptions options, long totalBytes, Stopwatch stopwatch, IProgress<FtcUploadProgress> progress)
		{
			_stopwatch = stopwatch;
			Device = device;
			SessionId = sessionId;
			Options = options;
			TotalBytes = totalBytes;
			Progress = progress;
			BlockSize = FtcConstants.MaxTransferBlockSize;
		}

		public ArtNetRdmDevice Device { get; }

		public byte SessionId { get; }

		public FtcUploadOptions Options { get; }

		public long TotalBytes { get; }

		public IProgress<FtcUploadProgress> Progress { get; }

		public FtcUploadState State { get; set; }

		public long BytesTransferred { get; set; }

		public int RetryCount { get; set; }

		public FtcResponseStatus? LastResponseStatus { get; set; }

		public byte BlockSize { get; set; }

		public TimeSpan InterPacketDelay { get; set; }

		public uint AccumulatedByteCount { get; set; }

		public TimeSpan AccumulatedByteDelay { get; set; }

		public TimeSpan ValidationDelay { get; set; }

		public ushort? CalculatedFileCrc { get; set; }

		public RdmUid? ExpectedUid { get; set; }

		public TimeSpan CommitTime { get; set; }

		public FtcUploadProgress CreateSnapshot(string message) => new()
		{
			Uid = Device.Uid,
			SessionId = SessionId,
			FileId = Options.FileId,
			State = State,
			BytesTransferred = BytesTransferred,
			TotalBytes = TotalBytes,
			Elapsed = _stopwatch.Elapsed,
			LastResponseStatus = LastResponseStatus,
			RetryCount = RetryCount,
			Message = message
		};

		public FtcUploadResult ToResult(FtcUploadProgress progress) => new()
		{
			Uid = progress.Uid,
			SessionId = progress.SessionId,
			Success = progress.State == FtcUploadState.Completed,
			FinalState = progress.State,
			BytesTransferred = progress.BytesTransferred,
			TotalBytes = progress.TotalBytes,
			Duration = progress.Elapsed,
			LastResponseStatus = progress.LastResponseStatus,
			Message = progress.Message,
			CalculatedFileCrc = CalculatedFileCrc,
			ExpectedUid = ExpectedUid,
			CommitTime = CommitTime
		};
	}
}
