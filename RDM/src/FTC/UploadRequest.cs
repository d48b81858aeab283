/*
 * Wraps an upload request packet with a one-shot timer. The timer passes the packet to a timeout
 * callback unless the request is disposed first.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

namespace RDM.FTC;

public class UploadRequest : IDisposable
{
	public IRDMPacket RequestPacket;
	protected bool Cancelled;

	public uint Offset => (uint)RequestPacket.PDSection["DataOffset"]!;
	public byte TransactionNumber => RequestPacket.TransactionNumber;

	/// <summary>
	/// Each read builds a fresh timer. TakeWhile drops the tick if Cancelled is already set.
	/// </summary>
	protected IObservable<long> TimeOut => Observable.Timer(TimeSpan.FromMilliseconds(FTC_AsyncUpload.UPLOAD_TIMEOUT))
		.TakeWhile(_ => !Cancelled);

	protected CompositeDisposable Disposables = new();

	public UploadRequest(IRDMPacket requestPacket, Action<IRDMPacket> onTimeOut)
	{
		RequestPacket = requestPacket;
		Subscribe(onTimeOut);
	}

	/// <summary>
	/// Each call adds another timer, so a second call can run the callback twice.
	/// </summary>
	public void Subscribe(Action<IRDMPacket> onTimeout)
	{
		TimeOut.Subscribe(_ => onTimeout(RequestPacket)).DisposeWith(Disposables);
	}

	public void Dispose()
	{
		Cancelled = true;
		Disposables?.Dispose();
	}
}
