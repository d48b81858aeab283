using CalraNo.evvera;

namespace LanteTra.Services;

/// <summary>
/// The app's connection to the vendor portal, over CalraNo.evvera. The portal address is the
/// library's (LANTETRA_PORTAL_URL replaces it); the inbox signs in as an API user whose name and
/// password come from LANTETRA_PORTAL_USER and LANTETRA_PORTAL_PASSWORD.
/// </summary>
public sealed class WebServiceClient
{
    private const string LogSource = "WebService";

    public static WebServiceClient Instance { get; } = new();

    private WebServiceClient()
    {
        Api.OnLogMessage += (_, message) => LogService.Instance.Debug(LogSource, message);
    }

    /// <summary>The portal client shared by the services that talk to the portal.</summary>
    public IAHWebServices Api { get; } = new PortalWebServices();

    /// <summary>The official IP tester presets; an empty list when the portal cannot be reached.</summary>
    public async Task<IEnumerable<IPTesterPreset>> GetIpTesterPresetsAsync(CancellationToken cancellationToken = default)
        => await Api.GetIPTesterPresetsAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Posts one inbox item, signing in first when needed. Throws with the portal's message when
    /// the sign-in or the post failed.
    /// </summary>
    public async Task SendToInboxAsync(string dataCategory, Dictionary<string, string> data, CancellationToken cancellationToken = default)
    {
        await RunAsync(async () =>
        {
            if (!Api.IsAuthenticated)
            {
                var user = Environment.GetEnvironmentVariable("LANTETRA_PORTAL_USER");
                var password = Environment.GetEnvironmentVariable("LANTETRA_PORTAL_PASSWORD");
                if (string.IsNullOrEmpty(user) || password is null)
                {
                    throw new InvalidOperationException("No portal account is configured (LANTETRA_PORTAL_USER, LANTETRA_PORTAL_PASSWORD).");
                }

                await Api.AuthenticateAPIUser(user, password, cancellationToken).ConfigureAwait(false);
            }

            if (Api.IsAuthenticated)
            {
                await Api.SendDataToInbox(dataCategory, data, cancellationToken).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The library reports failures only through its log event; the first error logged while
    /// the action runs is turned into an exception.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        string? error = null;
        EventHandler<string> onLog = (_, message) =>
        {
            if (message.StartsWith("Error:", StringComparison.Ordinal))
            {
                error ??= message["Error:".Length..].Trim();
            }
        };
        Api.OnLogMessage += onLog;
        try
        {
            await action().ConfigureAwait(false);
        }
        finally
        {
            Api.OnLogMessage -= onLog;
        }

        if (error is not null)
        {
            LogService.Instance.Error(LogSource, error);
            throw new InvalidOperationException(error);
        }
    }

    /// <summary>The platform-neutral client: API user sign-in only, no interactive B2C.</summary>
    private sealed class PortalWebServices : AHWebServicesBase
    {
    }
}
