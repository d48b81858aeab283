using CalraNo.zalleria;

namespace LanteTra.Services;

/// <summary>
/// The app's access to the platform NFC reader that Program.Main registers (on the desktop the
/// PC/SC reader of CalraNo.zalleria). Forwards the reader's events, so pages subscribe here
/// whether or not a reader is registered yet.
/// </summary>
public sealed class NfcService
{
    private const string LogSource = "NFC";
    private const string NotAvailableMessage = "NFC is not available or enabled on this device";

    private INFCService? platformService;

    public static NfcService Instance { get; } = new();

    private NfcService()
    {
    }

    /// <summary>Raised with the tag that came into range during a session.</summary>
    public event EventHandler<INFCService>? OnConnection;

    public event EventHandler<string>? OnLog;

    public bool IsNfcAvailable
    {
        get
        {
            try
            {
                return platformService?.IsNfcAvailable == true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }

    /// <summary>Why the last session could not start; null after a successful start.</summary>
    public string? LastError { get; private set; }

    /// <summary>The prompt the platform shows while it scans (mobile scan sheets).</summary>
    public string NFCScanMessage
    {
        get => platformService?.NFCScanMessage ?? string.Empty;
        set
        {
            if (platformService is not null)
            {
                platformService.NFCScanMessage = value;
            }
        }
    }

    public void Register(INFCService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        if (platformService is not null)
        {
            platformService.OnConnection -= ForwardConnection;
            platformService.OnLog -= ForwardLog;
        }

        platformService = service;
        service.OnConnection += ForwardConnection;
        service.OnLog += ForwardLog;
        LogService.Instance.Info(LogSource, $"NFC service registered: {service.GetType().Name}");
    }

    /// <summary>Returns false, with <see cref="LastError"/> set, when no session could be started.</summary>
    public bool StartSession()
    {
        LastError = NotAvailableMessage;
        // IsNfcAvailable replaces the message when asking the reader failed.
        if (platformService is null || !IsNfcAvailable)
        {
            return false;
        }

        try
        {
            platformService.StartSession();
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            LogService.Instance.Error(LogSource, "Starting the NFC session failed.", ex);
            return false;
        }
    }

    public void CloseSession()
    {
        try
        {
            platformService?.CloseSession();
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Closing the NFC session failed.", ex);
        }
    }

    public Task<byte[]> Read(ushort startAddress, ushort length)
        => (platformService ?? throw new InvalidOperationException(NotAvailableMessage)).Read(startAddress, length);

    public Task<byte[]> MailboxWrite(INFCService tag, byte[] payload) => BelritoNFC.MailboxWrite(tag, payload);

    public Task<byte[]> MailboxWriteFast(INFCService tag, byte[] payload) => BelritoNFC.MailboxWriteFast(tag, payload);

    private void ForwardConnection(object? sender, INFCService tag) => OnConnection?.Invoke(this, tag);

    private void ForwardLog(object? sender, string message) => OnLog?.Invoke(this, message);
}
