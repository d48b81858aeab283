/*
 * Checks a remote JSON document for a newer application version, and only does so on Windows.
 * CheckForUpdateAsync fetches the document through one shared HTTP client. It requires both a
 * version and an absolute download URL. It then compares that version number by number with the
 * running assembly's version. A bad status, invalid content, a timeout or any of the caught
 * exception kinds yields the shared None result instead of an error.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace LanteTra.Services
{
    public sealed record AppUpdateInfo(
        bool IsUpdateAvailable,
        string? LatestVersion,
        string? DownloadUrl)
    {
        /// <summary>
        /// Shared "no update" result returned on every negative or failed path.
        /// </summary>
        public static AppUpdateInfo None { get; } = new(false, null, null);
    }

    public static class AppUpdateService
    {
        /// <summary>
        /// One client is reused for all checks; the five-second timeout surfaces as a
        /// TaskCanceledException, which the catch below converts to None.
        /// </summary>
        private static readonly HttpClient HttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Case-insensitive matching lets both "latestVersion" and "LatestVersion" keys bind.
        /// </summary>
        private static readonly JsonSerializerOptions JsonSerializerOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        private const string UpdateInfoUrl = "https://downloads.example/app/app_version.json";
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1812:Avoid uninstantiated internal classes", Justification = "Instantiated via JSON deserialization at runtime.")]
        private sealed class UpdateVersionResponse
        {
            public string? LatestVersion { get; set; }

            public string? DownloadUrl { get; set; }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "External HTTP calls may throw various exceptions that should be handled gracefully.")]
        public static async Task<AppUpdateInfo> CheckForUpdateAsync(CancellationToken cancellationToken = default)
        {
            // Updates are currently only served for Windows desktop downloads.
            if (!OperatingSystem.IsWindows())
            {
                return AppUpdateInfo.None;
            }

            try
            {
                using var response = await HttpClient.GetAsync(UpdateInfoUrl, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return AppUpdateInfo.None;
                }

                await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

                var updateResponse = await JsonSerializer.DeserializeAsync<UpdateVersionResponse>(
                    contentStream,
                    JsonSerializerOptions,
                    cancellationToken).ConfigureAwait(false);

                // Both fields must be non-blank, and the URL must parse as absolute; otherwise no
                // update is offered.
                if (updateResponse is null || string.IsNullOrWhiteSpace(updateResponse.LatestVersion) ||
                    string.IsNullOrWhiteSpace(updateResponse.DownloadUrl) ||
                    !Uri.TryCreate(updateResponse.DownloadUrl, UriKind.Absolute, out _))
                {
                    return AppUpdateInfo.None;
                }

                var currentVersion = GetCurrentVersion();
                return IsVersionNewer(currentVersion, updateResponse.LatestVersion)
                    ? new AppUpdateInfo(true, updateResponse.LatestVersion, updateResponse.DownloadUrl)
                    : AppUpdateInfo.None;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
            {
                // Only the four listed exception kinds become None; any other exception reaches
                // the caller.
                return AppUpdateInfo.None;
            }
        }

        private static string GetCurrentVersion()
        {
            var version = typeof(AppUpdateService).Assembly.GetName().Version;
            // Formats as major.minor.build; an assembly without a version compares as "0.0.0".
            return version?.ToString(3) ?? "0.0.0";
        }

        /// <summary>
        /// Compares parts pairwise and treats missing parts as 0. "1.2" against "1.2.1" returns
        /// true at the third part, while equal versions fall through to false.
        /// </summary>
        private static bool IsVersionNewer(string currentVersion, string latestVersion)
        {
            var currentVersionParts = ParseVersionParts(currentVersion);
            var latestVersionParts = ParseVersionParts(latestVersion);

            var maxParts = Math.Max(currentVersionParts.Length, latestVersionParts.Length);
            for (var i = 0; i < maxParts; i++)
            {
                var currentPart = i < currentVersionParts.Length ? currentVersionParts[i] : 0;
                var latestPart = i < latestVersionParts.Length ? latestVersionParts[i] : 0;

                if (latestPart > currentPart)
                {
                    return true;
                }

                if (latestPart < currentPart)
                {
                    return false;
                }
            }

            return false;
        }

        private static int[] ParseVersionParts(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return [];
            }

            // Keeps only the text before the first '-' or '+', so "2.1.0-beta+5" becomes "2.1.0".
            var normalized = version.Split(new[] { '-', '+' }, 2, StringSplitOptions.RemoveEmptyEntries)[0];
            var splittedParts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
            var parsedParts = new int[splittedParts.Length];

            for (var i = 0; i < splittedParts.Length; i++)
            {
                // Non-numeric parts count as 0, so "1.x.3" parses to 1, 0, 3.
                parsedParts[i] = int.TryParse(splittedParts[i], out var parsed) ? parsed : 0;
            }

            return parsedParts;
        }
    }
}
