/*
 * Holds the firmware image as an in-memory reader, plus two completion tasks that let outside code
 * await the end of the data transfer and the end of the whole upload separately.
 */
using Metalama.Patterns.Memoization;

namespace RDM.FTC;

public abstract class FTC_Upload : FTC_Session
{
    public BinaryReader Source;
    public bool ApplyUpdate;

    protected TaskCompletionSource<bool> TransferCompleted = new TaskCompletionSource<bool>();
    public Task<bool> TransferComplete => TransferCompleted.Task;

    protected TaskCompletionSource<bool> UpdateCompleted = new TaskCompletionSource<bool>();
    public Task<bool> UploadComplete => UpdateCompleted.Task;

    public FTC_Upload(UpdateTask ut, bool applyUpdate) : base(ut)
    {
        Source = new BinaryReader(new MemoryStream(ut.Firmware));
        ApplyUpdate = applyUpdate;
    }
}
