// Stand-in for the NuGet package Microsoft.Identity.Client.Desktop, which is not served here.
// It holds only the member the project calls; the builder is handed back unchanged, so MSAL
// uses the system browser for interactive sign-in instead of the embedded Windows browser.
namespace Microsoft.Identity.Client.Desktop;

public static class DesktopExtensions
{
    public static PublicClientApplicationBuilder WithWindowsEmbeddedBrowserSupport(this PublicClientApplicationBuilder builder) => builder;
}
