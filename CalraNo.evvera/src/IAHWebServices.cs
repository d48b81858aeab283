/*
 * Declares an asynchronous backend client contract: API-user login, inbox upload, listing and
 * deletion, article and preset queries, file download and a connectivity check, each call
 * cancellable by token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalraNo.evvera
{
    public interface IAHWebServices
    {
        /// <summary>
        /// Carries text log messages from the implementation to subscribers.
        /// </summary>
        event EventHandler<string> OnLogMessage;

        Task AuthenticateAPIUser(string username, string password, CancellationToken ct);
        Task SendDataToInbox(string dataCategory, Dictionary<string, string> data, CancellationToken ct);
        /// <summary>
        /// Overload taking the category and data from a provider instead of passing them directly.
        /// </summary>
        Task SendDataToInbox(IAHWebServiceInboxProvider inboxProvider, CancellationToken ct);
        /// <summary>
        /// All paging and filter arguments are nullable, so each can be omitted.
        /// </summary>
        Task<List<InboxItem>> GetInboxItems(int? firstID, int? numItems, string? dataCategory, string? createdBy, CancellationToken ct);
        Task DeleteInboxItem(InboxItem inboxItem, CancellationToken ct);
        Task<List<ArticleInfo>> GetArticleInfos(int? firstID, int? numItems, string? ean, string? articleBrandNameId, CancellationToken ct);
        Task<List<IPTesterPreset>> GetIPTesterPresetsAsync(CancellationToken ct);
        /// <summary>
        /// Progress is optional and is reported as a double.
        /// </summary>
        Task<byte[]> DownloadFileAsync(string url, IProgress<double>? progress, CancellationToken ct);

        bool IsAuthenticated { get; }
        AuthenticationInfo? AuthInfo { get; set; }
        BackendEnvironment BackendEnvironment { get; set; }
        Task<bool> CheckConnectivityAsync(CancellationToken ct);
    }
}
