/*
 * Sends the firmware one block at a time and waits for each block's transfer call to finish before
 * sending the next, recording inter-packet delay, counters and progress.
 */
using Core;
using Core.Ext;
using RDM.Ext;
using System.Diagnostics;

namespace RDM.FTC;

public class FTC_SyncUpload : FTC_Upload_Common
{
    public FTC_SyncUpload(UpdateTask ut, bool applyUpdate = false) : base(ut, applyUpdate)
    {
    }

    protected override async Task UpdateLoop(IProgress<float> progress = null, CancellationToken c = default)
    {
        var interPacketStopWatch = new Stopwatch();
        interPacketStopWatch.Start();

        while (Source.HasNext())
        {
            c.ThrowIfCancellationRequested();

            var uploadOffset = (uint)Source.BaseStream.Position;
            var record = Source.ReadBytes((int)Parameters.TransferBlockSize);
            Statistics.PacketsSend++;

            // Test hook that corrupts the packet CRC only for the block whose index equals the
            // configured one; for example, block size 256 and index 3 hit offset 768.
            bool breakPacketCrc = FTCDirectory.Tests.InvalidPacketCrcTest && uploadOffset / Parameters.TransferBlockSize == FTCDirectory.Tests.InvalidPacketCrcIndex;

            await FTC_SessionExt.Transfer_Upload(this, this.Parameters.SessionId, uploadOffset, record, c, 3, breakPacketCrc);

            Statistics.ReportInterPacketDelay((uint)interPacketStopWatch.ElapsedMilliseconds);
            interPacketStopWatch.Restart();
            Statistics.PacketsAcknowledged++;

            // Records the start offset of the block just acknowledged, not its end.
            Parameters.CurrentOffset = uploadOffset;
            progress?.Report(Parameters.Progress);
        }
    }
}
