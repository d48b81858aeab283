/*
 * Uploads a source stream to an RDM device as a pipelined series of FTC transfer-upload SET
 * requests, keeping up to MAX_PENDING_REQUESTS blocks queued or awaiting a response. FillRequests
 * queues requests in ScheduledSendRequests, a timer sends one per tick through OnSendNextPacket
 * and stores it in PendingRequests, and OnReceive or OnTimeout removes it and moves
 * Parameters.CurrentOffset forward or starts a resend from it. Timer ticks, timeouts and responses
 * all lock PendingRequests, so the queue, cache and offset change under one lock. UpdateLoop wires
 * these up and returns a task that completes when the transfer finishes, faults or is cancelled.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using DynamicData;
using RDM.DeviceComponents.FTC;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RDM.Ext;
using Core;
using Core.Ext;
using Core.Misc;
using RDM.PID.PD;
using Debug = System.Diagnostics.Debug;

namespace RDM.FTC;

public class FTC_AsyncUpload : FTC_Upload_Common
{
    /// <summary>
    /// Both limits are static, so the constructor's settings values apply to every instance of this
    /// class.
    /// </summary>
    public static int MAX_RETRY_COUNT = 3;
    public static uint UPLOAD_TIMEOUT = 3000;

    private IProgress<float> Progress;
    protected CThreadTimer PacketTimer;
    protected TimeSpan      LastTick;

    protected int MAX_PENDING_REQUESTS     = 4;
    /// <summary>
    /// Set only by the drop-packet test to the offset it withheld; cleared once the receiver asks
    /// for a resend at or below it.
    /// </summary>
    protected uint? ExpectedResendOffset = null;

    /// <summary>
    /// Maps an offset to the number of resends started from it, used both to cap retries and to
    /// apply test faults only on the first attempt.
    /// </summary>
    protected Dictionary<uint, uint> RetryCache = [];

    protected ConcurrentQueue<(PDSection requestPacket, bool isResend)>
    ScheduledSendRequests = [];
    
    /// <summary>
    /// Keyed by transaction number, so a response is matched by its number and a reused number
    /// replaces the earlier entry.
    /// </summary>
    protected SourceCache<UploadRequest, byte> PendingRequests =
        new(r => r.TransactionNumber);

    protected TaskCompletionSource<bool> UploadComplete     = new ();
    protected Stopwatch                  InterPacketStopWatch = new Stopwatch();

    protected ModRing<short> ResendTransactionNumber = new ModRing<short>(0, 255);
    protected int            ResendOffset            = -1;

    public FTC_AsyncUpload(UpdateTask ut, bool applyUpdate) : base(ut, applyUpdate)
    {
        UPLOAD_TIMEOUT    = CModules.Get<RDMModule>().Settings.FTCTimeoutInterval;
        MAX_RETRY_COUNT   = CModules.Get<RDMModule>().Settings.AsyncFTCRetryCount;
    }

    /// <summary>
    /// Runs on each timer tick and sends at most one queued request, so the timer interval sets the
    /// spacing between packets.
    /// </summary>
    protected void OnSendNextPacket(TimeSpan delta)
    {
        lock (PendingRequests)
        try
        {
            // An empty queue leaves p at its default, and the null packet check below then skips
            // the tick.
            ScheduledSendRequests.TryDequeue(out var p);
            if (p.requestPacket == null)
            {
                return;
            }

            Statistics.ReportInterPacketDelay((uint)delta.TotalMilliseconds);
            Statistics.PacketsSend++;
            
            var currentOffset = (uint)p.requestPacket["DataOffset"];
            // Only while RetryCache reports zero for this offset, so the test withholds the packet
            // once and the resend goes through normally; e.g. with 256-byte blocks and index 5 it
            // hits offset 1280.
            var invalidateCrc = RetryCache.Get(currentOffset) == 0 &&
                                FTCDirectory.Tests.DropPacketTest &&
                                currentOffset / Parameters.TransferBlockSize ==
                                FTCDirectory.Tests.DropPacketIndex;

            if (invalidateCrc)
            {
                Log.Warning($"Dropping packet with offset {currentOffset}.", Device.RdmUid.ToString());
                ExpectedResendOffset = currentOffset;
            }
            
            var ircResponse = Device.GetComponent<IRDMDeviceLine>()
                                    .Send(p.requestPacket, invalidateCrc);

            Log.Write($"Store pending request {ircResponse.TransactionNumber}.", Device.RdmUid.ToString());
            // Each stored request gets OnTimeout as its callback, so an unanswered send leads back
            // into the timeout handling below.
            PendingRequests.AddOrUpdate(
                    new UploadRequest(ircResponse, OnTimeout));

            // Only the first packet of a resend batch carries isResend, so this marks where the
            // resend began.
            if (p.isResend)
            {
                ResendOffset = (int)Parameters.CurrentOffset;
                ResendTransactionNumber = new ModRing<short>((short)ircResponse.TransactionNumber, 255);
                Log.Warning(
                        $"Resend started at offset {ResendOffset} with transaction number {ResendTransactionNumber.Value}.", Device.RdmUid.ToString());
            }
        }
        catch (Exception e)
        {
            // Any send failure ends the whole upload: the task faults and the timer and requests
            // are disposed.
            UploadComplete.TrySetException(new Exception($"Error sending upload request.", e));
            Dispose();
        }
    }

    /// <summary>
    /// Reads one block from the source at the given offset and queues it; nothing goes on the line
    /// until OnSendNextPacket dequeues it.
    /// </summary>
    protected void ScheduleUploadRequest(uint offset, bool startOfResend = false )
    {
        // Seeks only when needed, since consecutive blocks usually follow the last read.
        if (Source.BaseStream.Position != offset)
        {
            Source.BaseStream.Seek(offset, SeekOrigin.Begin);
        }

        long bytesLeft   = Source.BaseStream.Length - offset;
        // The last block is shorter: with 1000 bytes, 256-byte blocks and offset 768, it carries
        // 232 bytes.
        int  length        = (int)Math.Min(Parameters.TransferBlockSize, bytesLeft);
        var  data          = Source.ReadBytes(length);
        var  invalidateCrc = RetryCache.Get(offset) == 0 &&
                             FTCDirectory.Tests.InvalidPacketCrcTest &&
                             offset / Parameters.TransferBlockSize == FTCDirectory.Tests.InvalidPacketCrcIndex;

        var reqPacket = this.CreateSetTransferUpload(
                Parameters.SessionId,
                offset,
                data,
                invalidateCrc);
        Log.Write($"Scheduling upload request for offset {offset} with {data.Length} bytes.",
                  Device.RdmUid.ToString());
        ScheduledSendRequests.Enqueue((reqPacket, startOfResend));
    }

    /// <summary>
    /// Counts a resend from the given offset and throws once the count would exceed
    /// MAX_RETRY_COUNT; with a limit of 3 the calls set 1, 2, 3 and the fourth throws.
    /// </summary>
    protected uint IncrementRetryCount(uint offset)
    {
        if (RetryCache.TryGetValue(offset, out var count))
        {
            var retries = count + 1;
            Statistics.Retries++;
            if (retries > MAX_RETRY_COUNT)
            {
                throw new Exception($"Upload request for offset {offset} failed {MAX_RETRY_COUNT} times. " +
                                    $"Cancelling upload.");
            }
            else
            {
                RetryCache[offset] = retries;
            }
        }
        else
        {
            RetryCache[offset] = 1;
        }

        return RetryCache[offset];
    }

    /// <summary>
    /// Discards everything in flight and rebuilds the pipeline from Parameters.CurrentOffset,
    /// because responses to the old requests can no longer be matched once they are removed.
    /// </summary>
    protected void ResendFromCurrentOffset()
    {
        PendingRequests.Items.ForEach(p => p.Dispose());
        PendingRequests.Clear();
        ScheduledSendRequests.Clear();
        // Throws when the retry limit is hit; callers catch this and fault the upload.
        IncrementRetryCount(Parameters.CurrentOffset);
        FillRequests(true);
    }

    /// <summary>
    /// Tops up queued plus pending requests to MAX_PENDING_REQUESTS, each at the next offset after
    /// everything already in flight.
    /// </summary>
    protected void FillRequests(bool isResend = false)
    {
        int isFirstPacket = 0;
        
        while (PendingRequests.Count + ScheduledSendRequests.Count < MAX_PENDING_REQUESTS)
        {
            var offset = GetNextOffset();
            // Stops at the end of the data.
            if (offset >= Source.BaseStream.Length)
            {
                return;
            }

            // The post-increment makes only the first packet of a resend batch true for
            // startOfResend.
            ScheduleUploadRequest(offset, isResend && isFirstPacket++ == 0);
        }
    }

    /// <summary>
    /// Returns the offset just past the furthest block queued or pending, or the acknowledged
    /// offset if none is; e.g. CurrentOffset 0 with blocks at 0 and 256 in flight and 256-byte
    /// blocks gives 512.
    /// </summary>
    protected uint GetNextOffset()
    {
        var offset = Parameters.CurrentOffset;

        foreach (var r in ScheduledSendRequests)
        {
            offset = Math.Max(offset,(uint)r.requestPacket["DataOffset"] + Parameters.TransferBlockSize);
        }
        foreach (var r in PendingRequests.Items)
        {
            offset = Math.Max(offset, r.Offset + Parameters.TransferBlockSize);
        }

        return offset;
    }
    
    /// <summary>
    /// Returns uint.MaxValue when nothing is queued or pending.
    /// </summary>
    protected uint GetMinOffset()
    {
        var offset = uint.MaxValue;

        foreach (var r in ScheduledSendRequests)
        {
            offset = Math.Min(offset,(uint)r.requestPacket["DataOffset"]);
        }
        foreach (var r in PendingRequests.Items)
        {
            offset = Math.Min(offset, r.Offset);
        }

        return offset;
    }
    
    protected void DisposeRequests()
    {
        PendingRequests.Items.ForEach(p => p.Dispose());
        PendingRequests.Clear();
        ScheduledSendRequests.Clear();       
    }

    /// <summary>
    /// Called for a request that got no response in time; it is ignored if a later acknowledgement
    /// already moved CurrentOffset past its offset, otherwise everything is resent from
    /// CurrentOffset.
    /// </summary>
    protected void OnTimeout(IRDMPacket requestPacket)
    {
        lock (PendingRequests)
        {
            try
            {
                var packetIndex = (uint)requestPacket.PDSection["DataOffset"];

                if (Parameters.CurrentOffset > packetIndex)
                {
                    Log.Warning($"Request {requestPacket.PacketId()} DataOffset: {packetIndex} timed out after {UPLOAD_TIMEOUT}ms. " +
                                    $"Later packets have been acknowledged. " +
                                    $"Response packet loss assumed. Continuing.", Device.RdmUid.ToString());
                }
                else
                {
                    Log.Warning($"Request {requestPacket.PacketId()} DataOffset: {packetIndex} timeout after {UPLOAD_TIMEOUT}ms. " +
                                $"Resend requested.", Device.RdmUid.ToString());
                    ResendFromCurrentOffset();
                }
            }
            catch (Exception e)
            {
                // Reached when the retry limit is exceeded during the resend, which ends the
                // upload.
                UploadComplete.TrySetException(new Exception(
                                                   $"Fatal timeout error for {requestPacket.CommandClass}:{requestPacket.ParameterId}.",
                                                   e));
                Dispose();
            }
        }
    }

    /// <summary>
    /// Handles each transfer-upload SET response: it matches it to a pending request by transaction
    /// number, checks test expectations, then acts on the response status.
    /// </summary>
    protected void OnReceive(IRDMPacket receivePacket)
    {
        lock (PendingRequests)
        {
            try
            {
                PDSection d = receivePacket?.PDSection;
                var            findOld  = PendingRequests.Lookup(receivePacket.TransactionNumber);

                var logItem = findOld.HasValue 
                                    ? new LogItem(LogType.Log,
                                                  $"Received {receivePacket.CommandClass} for {receivePacket.ParameterId} with transaction number {receivePacket.TransactionNumber}. Data offset: {(uint)d["DataOffset"]}.")
                                    : new LogItem(LogType.Log,
                                                  $"Dropped {receivePacket.CommandClass} for {receivePacket.ParameterId} with transaction number {receivePacket.TransactionNumber}. Request not found/canceled.");
                logItem.AddRange(ILogItem.CreateItemsFrom(d));
                Log.Write(logItem, Device.RdmUid.ToString());
                
                // Responses to requests already removed by a resend, timeout or completion are
                // logged and ignored.
                if (!findOld.HasValue)
                {
                    return;
                }

                var request = findOld.Value;
                PendingRequests.Remove(request);
                request.Dispose();
                
                var status          = (FTC_ResponseStatus)receivePacket.PDSection["ResponseStatus"];
                var data            = (uint)receivePacket.PDSection["ResponseData"];

                // With the CRC test active on the first attempt of its block, the device must
                // answer with a packet CRC error; any other status throws and fails the upload.
                if (FTCDirectory.Tests.InvalidPacketCrcTest &&
                    RetryCache.Get(request.Offset) == 0 &&
                    request.Offset / Parameters.TransferBlockSize == FTCDirectory.Tests.InvalidPacketCrcIndex)
                {
                    (status == FTC_ResponseStatus.FTC_RS_PACKET_CRC_ERROR).ThrowIfFalse(
                        $"Expected FTC_RS_PACKET_CRC_ERROR for packet {receivePacket.TransactionNumber} offset {request.Offset} due to introduced crc error, got {status}.");
                }
                
                // Only TRANSFER_COMPLETE and STATUSOK return from here; every other status,
                // including INPROGRESS and the INITOK statuses, falls through to the resend after
                // the switch.
                switch (status)
                {
                    case FTC_ResponseStatus.FTC_RS_TRANSFER_COMPLETE:
                    {
                        // last packet update, gathers the final offset reported by the device
                        var currentOffset = (uint)receivePacket.PDSection["DataOffset"];
                        Parameters.CurrentOffset = currentOffset;
                        // Completion below the file size is treated as an error, and the catch
                        // faults the upload.
                        if (Parameters.CurrentOffset  < Parameters.FileSize)
                        {
                            throw new Exception($"Received FTC_RS_TRANSFER_COMPLETE but current offset {Parameters.CurrentOffset} does not match file size {Parameters.FileSize}.");
                        }
                        Progress?.Report(Parameters.Progress);
                        FinalizeUpload(LogType.Log, $"Upload completed successfully.");
                        return;
                    }

                    case FTC_ResponseStatus.FTC_RS_STATUSOK:
                    {
                        var currentOffset = (uint)receivePacket.PDSection["DataOffset"];
                        // During the drop test, an acknowledgement beyond the withheld offset
                        // means the receiver skipped the gap, so the upload fails.
                        if (ExpectedResendOffset != null && currentOffset > ExpectedResendOffset)
                        {
                            throw new Exception(
                                $"Packet with offset {ExpectedResendOffset} has been deliberately dropped. It is expected, that the receiver rejects \n" +
                                $" subsequently received packets by answering with FTC_RS_OFFSET_ERROR. Instead the receiver acknowledged the receipt \n" +
                                $"of the packet with offset {currentOffset}. The receiver is expected to answer with FTC_RS_STATUS_OK,\n" +
                                $" if and only if all packets up to the current offset have been received successfully.");
                        }

                        if (Parameters.CurrentOffset >= currentOffset)
                        {
                            Log.Warning($"FTC_RS_STATUSOK received but returned offset {currentOffset} has not been increased. " +
                                            $"Expected offset {Parameters.CurrentOffset + Parameters.TransferBlockSize}", Device.RdmUid.ToString());
                        }
                        
                        Parameters.CurrentOffset = currentOffset;
                        
                        // Refills the pipeline from the new offset after each acknowledgement,
                        // keeping it full.
                        FillRequests(false);
                        if (Parameters.CurrentOffset > Parameters.FileSize)
                        {
                            Log.Warning($"Received FTC_RS_STATUS_OK for offset {Parameters.CurrentOffset} but file size is {Parameters.FileSize}. " +
                                    $"Please return offset {Parameters.FileSize}.", Device.RdmUid.ToString());
                        }
                        
                        // Finalizing here completes the task and disposes the requests, but the
                        // counters and progress below are still updated.
                        if (Parameters.CurrentOffset >= Parameters.FileSize)
                        {
                            FinalizeUpload(LogType.Warning, $"End of buffer reached, but did receive FTC_RS_STATUS_OK. " +
                                            $"FTC_RS_TRANSFER_COMPLETE was expected instead. Finalizing upload.");
                        }

                        Statistics.PacketsAcknowledged++;
                        Progress?.Report(Parameters.Progress);
                        return;
                    }

                    case FTC_ResponseStatus.FTC_RS_OFFSET_ERROR:
                    {
                        // For this status the restart offset comes from ResponseData, not
                        // DataOffset.
                        var currentOffset  = (uint)receivePacket.PDSection["ResponseData"];
                        Log.Warning($"Status FTC_RS_OFFSET_ERROR received for offset {(uint)request.RequestPacket.PDSection["DataOffset"]} " +
                                    $"TN: {receivePacket.TransactionNumber}. Last acknowledged offset: { Parameters.CurrentOffset }, receiver requests resend starting with {currentOffset}.", Device.RdmUid.ToString());

                        if (ExpectedResendOffset != null)
                        {
                            if (currentOffset > ExpectedResendOffset)
                            {
                                throw new Exception($"Packet with offset {ExpectedResendOffset} has been deliberately dropped, FTC_RS_OFFSET_ERROR was expected," +
                                                    $" but the requested offset {currentOffset} is too high.");
                            }
                            Log.Write($"The receiver successfully requested a resend of dropped packet {ExpectedResendOffset}.", Device.RdmUid.ToString());
                            ExpectedResendOffset = null;
                        }

                        // The resend after the switch starts from this offset.
                        Parameters.CurrentOffset = currentOffset;
                        break;
                    }
                    
                    case FTC_ResponseStatus.FTC_RS_STATUS_INPROGRESS:
                    {
                        Log.Warning($"More time requested by receiver. Waiting additional {data}ms.", Device.RdmUid.ToString());
                        FTCDirectory.Device.RequestDelay(data);
                        break;
                    }
                    
                    case FTC_ResponseStatus.FTC_RS_INITOK_UL:
                        break;
                    
                    case FTC_ResponseStatus.FTC_RS_INITOK_DL:
                        break;
                }
                
                Log.Warning($"Received negative response status {status}. Start resending from {Parameters.CurrentOffset}.", Device.RdmUid.ToString());
                
                ResendFromCurrentOffset();
            }
            catch (Exception e)
            {
                UploadComplete.TrySetException(new Exception($"Error processing upload response for transaction number {receivePacket.TransactionNumber}.", e));
                Dispose();
            }
        }
    }
    
    /// <summary>
    /// Logs the final state with counts still in flight, then completes the task successfully and
    /// tears down.
    /// </summary>
    private void FinalizeUpload(LogType t, string logMessage)
    {
        var logItem =
                new LogItem(t,
                            logMessage);
        logItem.Add(new  LogItem(t, $"Current offset: {Parameters.CurrentOffset}, File size: {Parameters.FileSize}."));
        logItem.Add(new LogItem(t, $"Pending requests: {PendingRequests.Count}."));
        logItem.Add(new LogItem(t, $"Scheduled requests: {ScheduledSendRequests.Count}."));
        
        Log.Write(logItem, Device.RdmUid.ToString());
        
        UploadComplete.TrySetResult(true);
        Dispose();
    }

    protected void CancelUpload()
    {
        // Registered on the cancellation token in UpdateLoop.
        UploadComplete.TrySetCanceled();
        Dispose();
    }

    /// <summary>
    /// Stops the timer first so no further tick sends after the requests are discarded.
    /// </summary>
    public override void Dispose()
    {
        PacketTimer?.Stop();
        DisposeRequests();
        base.Dispose();
    }

    /// <summary>
    /// Builds the pipeline under the lock so no tick or response runs before setup ends: timer,
    /// cancellation hook, response subscription, then the first batch of requests.
    /// </summary>
    protected override Task UpdateLoop(IProgress<float> progress = null, CancellationToken c = default)
    {
        lock (PendingRequests)
        {
            Log.Write($"Start async update loop with timeout: {UPLOAD_TIMEOUT} and retries: {MAX_RETRY_COUNT}.", Device.RdmUid.ToString());
            Progress = progress;
            PacketTimer =
                    new CThreadTimer(TimeSpan.FromMilliseconds(Parameters.InterPacketDelayTime));
            Disposables.Add(PacketTimer);

            // Subscriptions are added to Disposables, tying their lifetime to this object.
            PacketTimer.OnElapsed.Subscribe(OnSendNextPacket).DisposeWith(Disposables);
            PacketTimer.Start();
            LastTick = PacketTimer.ElapsedTime;
            
            c.Register(CancelUpload)
             .DisposeWith(Disposables);

            // Only SET responses for the transfer-upload parameter reach OnReceive.
            Device.GetComponent<IRDMDeviceLine>()
                  .ResponsePacketStream
                  .Where(p => p.ParameterId == FTCDirectory.API.FTC_TRANSFER_UPLOAD
                              && p.CommandClass == RDMCommandClass.SET_RESPONSE)
                  .Subscribe(OnReceive)
                  .DisposeWith(Disposables);
            
            FillRequests();
            return UploadComplete.Task;
        }
    }
}
