using LanteTra.Interfaces;

namespace LanteTra.Services;

/// <summary>
/// Hands text and e-mails to the platform's share sheet. The platform delivers its implementation
/// through <see cref="Register"/>; without one every call is a logged no-op.
/// </summary>
public sealed class ShareService
{
    private const string LogSource = "Share";

    private IShareService? platformService;

    public static ShareService Instance { get; } = new();

    private ShareService()
    {
    }

    public bool IsAvailable => platformService is not null;

    public void Register(IShareService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        platformService = service;
        LogService.Instance.Info(LogSource, $"Share service registered: {service.GetType().Name}");
    }

    public Task ShareEMail(string subject, string body, string receiver, string attachmentFileName, byte[] attachmentContent)
    {
        if (platformService is null)
        {
            LogService.Instance.Warning(LogSource, $"Sharing '{attachmentFileName}' is not available on this platform.");
            return Task.CompletedTask;
        }

        return platformService.ShareEMail(subject, body, receiver, attachmentFileName, attachmentContent);
    }
}
