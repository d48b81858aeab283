/*
 * Wraps a web portal's HTTP API for API-user login, inbox items, article and firmware lookups, IP
 * tester presets, file downloads and a connectivity check. Every call builds its URL from
 * ApiBaseUrl, which follows the selected BackendEnvironment. Login stores a bearer token and an
 * AuthenticationInfo, and the inbox calls require IsAuthenticated before they send that token.
 * Failures are reported as text through OnLogMessage and turn into early returns, empty lists or
 * empty arrays. Only the login and inbox-send methods have no try block, so their exceptions reach
 * the caller.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text;

namespace CalraNo.evvera
{
    /// <summary>
    /// Keeps the shared state that all requests depend on: the environment, the authentication info
    /// with its bearer token, and the log event. Each method creates and disposes its own
    /// HttpClient, so no connection or header state carries over from one call to the next. Derived
    /// classes can override AuthenticateB2C and can read or set the protected token fields.
    /// </summary>
    public abstract class AHWebServicesBase : IAHWebServices
    {
        /// <summary>
        /// Runs the given callback against a writer over a memory buffer and returns the written
        /// JSON as a UTF-8 string. Request bodies and query documents are built through it.
        /// </summary>
        private static string SerializeJson(Action<Utf8JsonWriter> write)
        {
            using MemoryStream ms = new MemoryStream();
            // The writer gets its own using block so that it is disposed, and its buffered output
            // flushed, before ToArray reads the stream. If ToArray were called while the writer
            // was still open, the bytes it had not yet flushed would be missing from the result.
            using (Utf8JsonWriter writer = new Utf8JsonWriter(ms))
                write(writer);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Maps each BackendEnvironment to its portal root, without a trailing slash, because paths
        /// are appended with a leading '/'. An environment value with no entry here makes the
        /// indexer in ApiBaseUrl throw KeyNotFoundException.
        /// </summary>
        private Dictionary<BackendEnvironment, string> _apiBaseUrls = new Dictionary<BackendEnvironment, string>
        {
            { BackendEnvironment.Stage, "https://stage-portal.example" },
            { BackendEnvironment.Production, "https://portal.example" }

        };
        /// <summary>
        /// Always reflects the current BackendEnvironment. Switching environments after login
        /// redirects later calls, but the stored bearer token stays the one issued by the earlier
        /// portal. The environment variable LANTETRA_PORTAL_URL, when set, replaces both roots.
        /// </summary>
        protected string ApiBaseUrl => Environment.GetEnvironmentVariable("LANTETRA_PORTAL_URL")?.TrimEnd('/') is { Length: > 0 } portalUrl ? portalUrl : _apiBaseUrls[_backendEnvironment];
        /// <summary>
        /// Starts on Stage, so until a caller changes BackendEnvironment every request goes to the
        /// stage root (or to the environment variable's URL).
        /// </summary>
        private BackendEnvironment _backendEnvironment = BackendEnvironment.Stage;

        public BackendEnvironment BackendEnvironment
        {
            get { return _backendEnvironment; }
            set { _backendEnvironment = value; }
        }

        /// <summary>
        /// Carries every status and error report from this class. Messages start with "Error:",
        /// "Info:" or "CheckOk:", and subscribers can tell the severity from that prefix.
        /// </summary>
        public event EventHandler<string>? OnLogMessage;
        private AuthenticationInfo? _authInfo;
        /// <summary>
        /// Setting this property also copies the token into _BearerToken, so the two stay in step.
        /// Assigning null clears the token as well, and IsAuthenticated then becomes false.
        /// </summary>
        public AuthenticationInfo? AuthInfo
        {
            get { return _authInfo; }
            set
            {
                _authInfo = value;
                _BearerToken = value?.BearerToken;
            }
        }
        /// <summary>
        /// Sent as the Bearer Authorization header by the inbox send, load and delete methods. The
        /// AuthInfo setter and AuthenticateAPIUser write it.
        /// </summary>
        protected string? _BearerToken;
        protected string? _IdToken;

        /// <summary>B2C application (client) id and redirect URI; configuration values that the deployment sets.</summary>
        public string ClientId { get; set; } = "";
        public string RedirectURI { get; set; } = "";

        /// <summary>Interactive B2C sign-in; only platforms with a sign-in browser override it.</summary>
        public virtual Task AuthenticateB2C(CancellationToken ct) => throw new PlatformNotSupportedException("B2C sign-in is not available on this platform.");
        /// <summary>
        /// All three conditions must hold: a non-blank token, a non-null AuthInfo, and a ValidUntil
        /// later than now in UTC. For example, a token issued with expires_in 3600 counts as
        /// authenticated for one hour and then turns false without any call.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrWhiteSpace(_BearerToken) && AuthInfo is not null && AuthInfo.ValidUntil > DateTime.UtcNow;

        public AHWebServicesBase() { }

        /// <summary>
        /// Helper to invoke the log event
        /// </summary>
        /// <param name="message"></param>
        protected void Log(string message)
        {
            // Does nothing when there are no subscribers. Handlers run synchronously on the thread
            // that made the call.
            OnLogMessage?.Invoke(this, message);
        }

        /// <summary>
        /// Posts the username and password as a JSON object to the login endpoint and reads "token"
        /// and the optional "expires_in" from the reply. On success it replaces AuthInfo and the
        /// bearer token. On a non-success status or a reply without a token it only logs, and the
        /// earlier authentication state stays unchanged.
        /// </summary>
        public async Task AuthenticateAPIUser(string inpUsername, string inpPassword, CancellationToken ct)
        {
            using HttpClient httpClient = new();
            // The login path sits at the portal root, not under /api/v1 like the inbox and article
            // endpoints.
            string tokenEndpoint = $"{ApiBaseUrl}/api-login";

            // The credentials go through Utf8JsonWriter, so quotes or control characters in them
            // are escaped as JSON.
            StringContent content = new StringContent(
                SerializeJson(writer =>
                {
                    writer.WriteStartObject();
                    writer.WriteString("username", inpUsername);
                    writer.WriteString("password", inpPassword);
                    writer.WriteEndObject();
                }),
                Encoding.UTF8,
                "application/json"
            );

            // This method has no try block, so network errors, cancellation and invalid JSON in
            // the reply propagate to the caller instead of being logged.
            HttpResponseMessage loginResponse = await httpClient.PostAsync(tokenEndpoint, content, ct);
            if (!loginResponse.IsSuccessStatusCode)
            {
                string errorMessage = await loginResponse.Content.ReadAsStringAsync(ct);
                Log($"Error: Login failed: {loginResponse.StatusCode} - {errorMessage}");
                // Returning here skips every assignment below, so a failed login leaves any
                // previous token and AuthInfo in place.
                return;
            }

            string jsonResponse = await loginResponse.Content.ReadAsStringAsync(ct);
            using JsonDocument loginDoc = JsonDocument.Parse(jsonResponse);

            // The reply is accepted only if "token" exists and its string value is not null, so a
            // JSON null token is rejected and logged like a missing one.
            if (!loginDoc.RootElement.TryGetProperty("token", out JsonElement tokenElement) || tokenElement.GetString() is null)
            {
                Log("Error: Login response does not contain token: " + jsonResponse);
                return;
            }

            _BearerToken = tokenElement.GetString();
            AuthenticationInfo authInfo = new AuthenticationInfo();
            authInfo.AuthenticationType = AuthenticationMethod.APIUser;
            authInfo.DisplayName = inpUsername;
            authInfo.BearerToken = _BearerToken;
            // "expires_in" is read as seconds. For example, 86400 gives a ValidUntil one day from
            // now. A missing or non-integer value falls back to the fixed period below.
            if (loginDoc.RootElement.TryGetProperty("expires_in", out JsonElement expiresElement) && expiresElement.TryGetInt32(out int expiresInSeconds))
            {
                authInfo.ValidUntil = DateTime.UtcNow.AddSeconds(expiresInSeconds);
            }
            else
            {
                authInfo.ValidUntil = DateTime.UtcNow.AddDays(28); // Token is valid for 28 days
            }
            // Assigning through the property rather than the field sets _BearerToken a second time
            // to the same value. It also sets the AuthInfo and ValidUntil that IsAuthenticated
            // checks.
            AuthInfo = authInfo;
            Log($"CheckOk: Successfully retrieved bearer token.");
        }

        /// <summary>
        /// Posts one inbox item as {"dataCategory": ..., "data": {key: value, ...}}. It refuses to
        /// send without a valid login and reports the outcome only through the log. Exceptions from
        /// the request are not caught here.
        /// </summary>
        public async Task SendDataToInbox(string inpDataCategory, Dictionary<string, string> inpData, CancellationToken ct)
        {
            if (!IsAuthenticated)
            {
                Log("Error: Not authenticated, cannot send inbox item");
                return;
            }

            using HttpClient httpClient = new();
            // The header is attached to this client's defaults, so it applies only to the single
            // request this method sends.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _BearerToken);

            // The same path serves as the collection resource: this method POSTs to it,
            // GetInboxItems GETs it, and DeleteInboxItem appends an ID to it.
            string requestUrl = $"{ApiBaseUrl}/api/v1/supplier/belrito-data";
            StringContent content = new StringContent(
                SerializeJson(writer =>
                {
                    writer.WriteStartObject();
                    writer.WriteString("dataCategory", inpDataCategory);
                    writer.WritePropertyName("data");
                    writer.WriteStartObject();
                    // The pairs are written in the dictionary's enumeration order. Because
                    // dictionary keys are unique, the nested object never gets a duplicate
                    // property.
                    foreach (KeyValuePair<string, string> keyValuePair in inpData)
                    {
                        writer.WriteString(keyValuePair.Key, keyValuePair.Value);
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }),
                Encoding.UTF8,
                "application/json"
            );

            HttpResponseMessage createResponse = await httpClient.PostAsync(requestUrl, content, ct);
            // The body is read whatever the status, but it is used only in the failure message.
            string responseContent = await createResponse.Content.ReadAsStringAsync(ct);
            if (createResponse.IsSuccessStatusCode)
            {
                Log($"CheckOk: Successfully sent inbox item");
            }
            else
            {
                Log($"Error: Failed to send inbox item: {createResponse.StatusCode} - {responseContent}");
            }
        }

        /// <summary>
        /// Reads the category and calls GetData once on the provider, then delegates to the
        /// dictionary overload, so authentication checks and logging are the same.
        /// </summary>
        public async Task SendDataToInbox(IAHWebServiceInboxProvider inboxProvider, CancellationToken ct)
        {
            await SendDataToInbox(inboxProvider.DataCategory, inboxProvider.GetData(), ct);
        }

        /// <summary>
        /// Builds the paging and sort document that both list endpoints expect, and embeds the
        /// filters object unchanged. countName lets callers name the page-size field ("rows" or
        /// "numItems"). For example, (0, "rows", 10, "{}") yields
        /// {"first":0,"rows":10,"sortField":"createdAt","sortOrder":1,"filters":{}}.
        /// </summary>
        private static string SerializeQuery(int first, string countName, int? count, string filtersJson)
        {
            using JsonDocument filters = JsonDocument.Parse(filtersJson);
            return SerializeJson(writer =>
            {
                writer.WriteStartObject();
                writer.WriteNumber("first", first);
                // A null count is written as an explicit JSON null under countName, not left out.
                if (count.HasValue)
                    writer.WriteNumber(countName, count.Value);
                else
                    writer.WriteNull(countName);
                writer.WriteString("sortField", "createdAt");
                writer.WriteNumber("sortOrder", 1);
                writer.WritePropertyName("filters");
                // WriteTo copies the parsed filters element into the query. The using on filters
                // keeps the document alive until the lambda has run.
                filters.RootElement.WriteTo(writer);
                writer.WriteEndObject();
            });
        }

        /// <summary>
        /// Loads one page of inbox items with optional category and creator filters. The query
        /// document goes URL-encoded in the "query" parameter of a GET. The method always returns a
        /// list, possibly empty or partial. It never throws, because authentication gaps, HTTP
        /// errors, parse errors and cancellation are all logged instead.
        /// </summary>
        public async Task<List<InboxItem>> GetInboxItems(int? firstID, int? numItems, string dataCategory, string createdBy, CancellationToken ct)
        {
            List<InboxItem> inboxItems = new List<InboxItem>();
            if (!IsAuthenticated)
            {
                Log("Error: Not authenticated, cannot load inbox items");
                return inboxItems;
            }

            // Three levels of try handling: this outer one catches request and cancellation
            // errors, the next one catches a reply that cannot be parsed, and the one inside the
            // loop skips a single bad item while keeping the rest.
            try
            {
                using HttpClient httpClient = new();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _BearerToken);

                string requestUrl = $"{ApiBaseUrl}/api/v1/supplier/belrito-data";

                string filtersJson;
                // Each filter is written as {"field": {"value": ...}}. For example, category "A"
                // with a blank creator gives {"dataCategory":{"value":"A"}}. With neither filter
                // the result is {}.
                using (MemoryStream filtersDoc = new MemoryStream())
                using (Utf8JsonWriter writer = new Utf8JsonWriter(filtersDoc))
                {
                    writer.WriteStartObject();
                    if (!string.IsNullOrWhiteSpace(dataCategory))
                    {
                        writer.WritePropertyName("dataCategory");
                        writer.WriteStartObject();
                        writer.WritePropertyName("value");
                        writer.WriteStringValue(dataCategory);
                        writer.WriteEndObject();
                    }
                    if (!string.IsNullOrWhiteSpace(createdBy))
                    {
                        writer.WritePropertyName("createdBy");
                        writer.WriteStartObject();
                        writer.WritePropertyName("value");
                        writer.WriteStringValue(createdBy);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    // Flush is needed here because, unlike SerializeJson, the writer is still open
                    // when ToArray reads the stream, and unflushed bytes would otherwise be
                    // missing.
                    writer.Flush();
                    filtersJson = Encoding.UTF8.GetString(filtersDoc.ToArray());
                }

                int first = firstID ?? 0;
                // Null paging arguments mean the first page of 10 rows starting at offset 0.
                int rows = numItems ?? 10; // default rows per page
                string queryJson = SerializeQuery(first, "rows", rows, filtersJson);
                // The JSON contains braces, quotes and colons, so it has to be percent-encoded
                // before it can sit in the query string.
                string encodedQuery = Uri.EscapeDataString(queryJson);

 
                string fullRequestUrl = $"{requestUrl}?query={encodedQuery}";
                using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, fullRequestUrl);
                Log($"Info: Requesting inbox items (first={first}, rows={rows})");
                HttpResponseMessage response = await httpClient.SendAsync(req, ct);

                string responseContent = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    Log($"Error: Failed to retrieve items: {response.StatusCode} - {responseContent}");
                    return inboxItems;
                }

                try
                {
                    using JsonDocument doc = JsonDocument.Parse(responseContent);

                    // Items are expected in an array at data.data. Any other shape counts as "no
                    // items" and is logged as Info, not as an error.
                    if (doc.RootElement.TryGetProperty("data", out JsonElement dataElement) &&
                        dataElement.TryGetProperty("data", out JsonElement itemsElement) &&
                        itemsElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement itemElement in itemsElement.EnumerateArray())
                        {
                            try
                            {
                                InboxItem item = new InboxItem();
                                if (itemElement.TryGetProperty("id", out JsonElement idElement))
                                {
                                    // GetString throws InvalidOperationException when the element
                                    // is neither a string nor null, for example a numeric id. The
                                    // per-item catch then drops this item and logs it.
                                    item.ID = idElement.GetString() ?? "";
                                }
                                if (itemElement.TryGetProperty("dataCategory", out JsonElement dataCategoryElement))
                                {
                                    item.DataCategory = dataCategoryElement.GetString() ?? "";
                                }
                                if (itemElement.TryGetProperty("createdBy", out JsonElement createdByElement))
                                {
                                    item.CreatedBy = createdByElement.GetString() ?? "";
                                }
                                // CreatedAt is set only when the value is a string that
                                // DateTime.TryParse accepts under the current culture. Otherwise
                                // the item keeps its default CreatedAt.
                                if (itemElement.TryGetProperty("createdAt", out JsonElement createdAtElement) &&
                                    createdAtElement.ValueKind == JsonValueKind.String &&
                                    DateTime.TryParse(createdAtElement.GetString(), out DateTime createdAt))
                                {
                                    item.CreatedAt = createdAt;
                                }
                                if (itemElement.TryGetProperty("data", out JsonElement dataPairsElement) && dataPairsElement.ValueKind == JsonValueKind.Object)
                                {
                                    foreach (JsonProperty pair in dataPairsElement.EnumerateObject())
                                    {
                                        // Converts each value to text: numbers keep their raw JSON
                                        // text (12.50 stays "12.50"), booleans become "true" or
                                        // "false", null becomes "", and objects or arrays become
                                        // their JSON text. If a key repeats, the indexer keeps the
                                        // last value.
                                        item.Data[pair.Name] = pair.Value.ValueKind switch
                                        {
                                            JsonValueKind.String => pair.Value.GetString() ?? "",
                                            JsonValueKind.Number => pair.Value.ToString(), // robust for long/decimal
                                            JsonValueKind.True => "true",
                                            JsonValueKind.False => "false",
                                            JsonValueKind.Null => string.Empty,
                                            _ => pair.Value.ToString()
                                        };
                                    }
                                }
                                inboxItems.Add(item);
                            }
                            catch (Exception itemEx)
                            {
                                Log($"Error: Failed to parse inbox item: {itemEx.Message}");
                            }
                        }
                        // The count covers only the items that parsed, so it can be lower than the
                        // length of the array.
                        Log($"CheckOk: Retrieved {inboxItems.Count} inbox items");
                    }
                    else
                    {
                        Log($"Info: No items element found in response");
                    }
                }
                catch (Exception parseEx)
                {
                    Log($"Error: Error parsing retrieved items: {parseEx.Message}");
                }
            }
            catch (Exception ex)
            {
                Log($"Error: Exception while retrieving inbox items: {ex.Message}");
            }
            return inboxItems;
        }

        /// <summary>
        /// Sends an authenticated DELETE for one item, using the item's ID as the last path
        /// segment. The outcome is only logged. Request exceptions, including cancellation, are
        /// caught and logged instead of rethrown.
        /// </summary>
        public async Task DeleteInboxItem(InboxItem inboxItem, CancellationToken ct)
        {
            if (!IsAuthenticated)
            {
                Log("Error: Not authenticated, cannot delete inbox item");
                return;
            }

            try
            {
                using HttpClient httpClient = new();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _BearerToken);

                string requestUrl = $"{ApiBaseUrl}/api/v1/supplier/belrito-data/{inboxItem.ID}";

                Log($"Info: Deleting inbox item {inboxItem.ID}");
                // Any 2xx status counts as success. The response body is read only on failure, for
                // the log message.
                HttpResponseMessage response = await httpClient.DeleteAsync(requestUrl, ct);
                if (!response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync(ct);
                    Log($"Error: Failed to delete item {inboxItem.ID}: {response.StatusCode} - {responseContent}");
                    return;
                }
                Log($"CheckOk: Successfully deleted inbox item {inboxItem.ID}");
            }
            catch (Exception ex)
            {
                Log($"Error: Exception while deleting inbox item {inboxItem.ID}: {ex.Message}");
            }
        }


        /// <summary>
        /// Fetches article records with their firmware downloads, optionally filtered by EAN and by
        /// brand id. Unlike the inbox methods, it neither requires authentication nor sends a
        /// bearer token. Each article and each firmware entry is parsed in its own try, so one bad
        /// entry is skipped without losing the others.
        /// </summary>
        public async Task<List<ArticleInfo>> GetArticleInfos(int? firstID, int? numItems, string? ean, string? articleBrandNameId, CancellationToken ct)
        {
            List<ArticleInfo> articleInfos = new List<ArticleInfo>();
            try
            {
                using HttpClient httpClient = new();
                string requestUrl = $"{ApiBaseUrl}/api/v1/customer-dlc/downloads/firmware";

                string filtersJson;
                using (MemoryStream filtersDoc = new MemoryStream())
                using (Utf8JsonWriter writer = new Utf8JsonWriter(filtersDoc))
                {
                    writer.WriteStartObject();
                    // The EAN filter puts its single value inside an array:
                    // {"ean":{"value":["..."]}}.
                    if (!string.IsNullOrWhiteSpace(ean))
                    {
                        writer.WritePropertyName("ean");
                        writer.WriteStartObject();
                        writer.WritePropertyName("value");
                        writer.WriteStartArray();
                        writer.WriteStringValue(ean);
                        writer.WriteEndArray();
                        writer.WriteEndObject();
                    }
                    // The brand filter adds matchMode "equals" next to the value. The same
                    // property name is read back from each article below.
                    if (!string.IsNullOrWhiteSpace(articleBrandNameId))
                    {
                        writer.WritePropertyName("articleBrandNamedId");
                        writer.WriteStartObject();
                        writer.WritePropertyName("value");
                        writer.WriteStringValue(articleBrandNameId);
                        writer.WritePropertyName("matchMode");
                        writer.WriteStringValue("equals");
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    writer.Flush();
                    filtersJson = Encoding.UTF8.GetString(filtersDoc.ToArray());
                }

                int first = firstID ?? 0;
                // Unlike GetInboxItems there is no default page size: a null numItems goes out as
                // "numItems": null.
                string queryJson = SerializeQuery(first, "numItems", numItems, filtersJson);
                string encodedQuery = Uri.EscapeDataString(queryJson);

                string fullRequestUrl = $"{requestUrl}?query={encodedQuery}";
                using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, fullRequestUrl);
                Log($"Info: Requesting Article items (first={first}, rows={numItems})");
                HttpResponseMessage response = await httpClient.SendAsync(req, ct);

                string responseContent = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    Log($"Error: Failed to retrieve Article items: {response.StatusCode} - {responseContent}");
                    return articleInfos;
                }

                try
                {
                    using JsonDocument doc = JsonDocument.Parse(responseContent);

                    // Here data.data must be a JSON object whose property values are the articles.
                    // The property names are never read, and an array in that place is treated as
                    // "no articles".
                    if (doc.RootElement.TryGetProperty("data", out JsonElement dataElement) &&
                        dataElement.TryGetProperty("data", out JsonElement itemsElement) &&
                        itemsElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (JsonProperty articleInfoProperty in itemsElement.EnumerateObject())
                        {
                            try
                            {
                                JsonElement articleInfoElement = articleInfoProperty.Value;

                                ArticleInfo articleInfo = new ArticleInfo();

                                if (articleInfoElement.TryGetProperty("articleNumber", out JsonElement articleNumberElement))
                                {
                                    articleInfo.ArticleNumber = articleNumberElement.GetString() ?? "";
                                }

                                if (articleInfoElement.TryGetProperty("articleShortDescription", out JsonElement articleShortDescriptionElement))
                                {
                                    articleInfo.ArticleShortDescription = articleShortDescriptionElement.GetString() ?? "";
                                }

                                if (articleInfoElement.TryGetProperty("ean", out JsonElement eanElement))
                                {
                                    articleInfo.EAN = eanElement.GetString() ?? "";
                                }
                                
                                if (articleInfoElement.TryGetProperty("articleBrandNamedId", out JsonElement articleBrandNameIdElement))
                                {
                                    articleInfo.ArticleBrandNameId = articleBrandNameIdElement.GetString() ?? "";
                                }

                                if (articleInfoElement.TryGetProperty("articleBrandDisplayName", out JsonElement articleBrandDisplayNameElement))
                                {
                                    articleInfo.ArticleBrandDisplayName = articleBrandDisplayNameElement.GetString() ?? "";
                                }

                                // Reads release-note data only when it is an object with an object
                                // "metadata". At article level only the product filter,
                                // manufacturer id and update priority are taken from it. The
                                // release note is read whether or not metadata is present.
                                if (articleInfoElement.TryGetProperty("fwReleaseNoteData", out JsonElement fwReleaseNoteDataElement) && fwReleaseNoteDataElement.ValueKind == JsonValueKind.Object)
                                {
                                    if (fwReleaseNoteDataElement.TryGetProperty("metadata", out JsonElement metadataElement) && metadataElement.ValueKind == JsonValueKind.Object)
                                    {
                                        if (metadataElement.TryGetProperty("belrito_firmware_rdm_product_filter", out JsonElement rdmProductFilterElement))
                                        {
                                            articleInfo.BelritoFirmwareRDMProductFilter = rdmProductFilterElement.GetString();
                                        }
                                        if (metadataElement.TryGetProperty("belrito_firmware_rdm_manufacturer_id", out JsonElement rdmManufacturerIdElement))
                                        {
                                            articleInfo.BelritoFirmwareRDMManufacturerId = rdmManufacturerIdElement.GetString();
                                        }
                                        // The priority is accepted either as a JSON integer or as
                                        // a string holding one. For example, 3 and "3" both give
                                        // 3. Any other form leaves the property unset.
                                        if (metadataElement.TryGetProperty("belrito_firmware_rdm_firmware_update_priority", out JsonElement firmwarePriorityElement))
                                        {
                                            if (firmwarePriorityElement.ValueKind == JsonValueKind.Number && firmwarePriorityElement.TryGetInt32(out int priorityInt))
                                            {
                                                articleInfo.BelritoFirmwareRDMFirmwareUpdatePriority = priorityInt;
                                            }
                                            else if (firmwarePriorityElement.ValueKind == JsonValueKind.String && int.TryParse(firmwarePriorityElement.GetString(), out int priorityParsed))
                                            {
                                                articleInfo.BelritoFirmwareRDMFirmwareUpdatePriority = priorityParsed;
                                            }
                                        }
                                    }
                                    if (fwReleaseNoteDataElement.TryGetProperty("releaseNote", out JsonElement releaseNotesElement))
                                    {
                                        articleInfo.ReleaseNote = releaseNotesElement.GetString();
                                    }
                                }

                                if (articleInfoElement.TryGetProperty("firmware", out JsonElement firmwaresElement) && firmwaresElement.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (JsonElement firmwareElement in firmwaresElement.EnumerateArray())
                                    {
                                        try
                                        {
                                            FirmwareInfo firmwareInfo = new FirmwareInfo();

                                            if (firmwareElement.TryGetProperty("fileExtension", out JsonElement fileExtensionElement))
                                            {
                                                firmwareInfo.FileExtension = fileExtensionElement.GetString() ?? "";
                                            }

                                            // The size is taken as an Int64 number, or else parsed
                                            // from a string. For example, "1048576" gives 1048576,
                                            // a null value parses the fallback "0" and gives 0,
                                            // and a non-numeric string leaves the default.
                                            if (firmwareElement.TryGetProperty("fileSizeBytes", out JsonElement fileSizeBytesElement))
                                            {
                                                if (fileSizeBytesElement.ValueKind == JsonValueKind.Number && fileSizeBytesElement.TryGetInt64(out long sizeLong))
                                                {
                                                    firmwareInfo.FileSizeBytes = sizeLong;
                                                }
                                                else if (long.TryParse(fileSizeBytesElement.GetString() ?? "0", out long sizeParsed))
                                                {
                                                    firmwareInfo.FileSizeBytes = sizeParsed;
                                                }
                                            }

                                            if (firmwareElement.TryGetProperty("fileSizeDisplayName", out JsonElement fileSizeDisplayNameElement))
                                            {
                                                firmwareInfo.FileSizeDisplayName = fileSizeDisplayNameElement.GetString() ?? "";
                                            }

                                            if (firmwareElement.TryGetProperty("fileVersion", out JsonElement fileVersionElement))
                                            {
                                                firmwareInfo.FileVersion = fileVersionElement.GetString() ?? "";
                                            }

                                            if (firmwareElement.TryGetProperty("fileHint", out JsonElement fileHintElement))
                                            {
                                                firmwareInfo.FileHint = fileHintElement.GetString() ?? "";
                                            }

                                            if (firmwareElement.TryGetProperty("fileTypeNamedId", out JsonElement fileTypeNamedIdElement))
                                            {
                                                firmwareInfo.FileTypeNamedId = fileTypeNamedIdElement.GetString() ?? "";
                                            }

                                            if (firmwareElement.TryGetProperty("downloadLink", out JsonElement downloadLinkElement))
                                            {
                                                firmwareInfo.DownloadLink = downloadLinkElement.GetString() ?? "";
                                            }

                                            if (firmwareElement.TryGetProperty("documentStatus", out JsonElement documentStatusElement))
                                            {
                                                firmwareInfo.DocumentStatus = documentStatusElement.GetString() ?? "";
                                            }

                                            // The raw metadata is kept in every form. Named fields
                                            // are taken out of it only when it is an object (keyed
                                            // properties) or an array (property_code/text_value
                                            // entries). A plain string is stored as it is, without
                                            // being parsed.
                                            if (firmwareElement.TryGetProperty("firmwareMetadata", out JsonElement firmwareMetadataElement))
                                            {
                                                if (firmwareMetadataElement.ValueKind == JsonValueKind.Object)
                                                {
                                                    firmwareInfo.FirmwareMetadata = firmwareMetadataElement.GetRawText();
                                                    ApplyFirmwareMetadataObject(firmwareInfo, firmwareMetadataElement);
                                                }
                                                else if (firmwareMetadataElement.ValueKind == JsonValueKind.Array)
                                                {
                                                    firmwareInfo.FirmwareMetadata = firmwareMetadataElement.GetRawText();
                                                    ApplyFirmwareMetadataArray(firmwareInfo, firmwareMetadataElement);
                                                }
                                                else if (firmwareMetadataElement.ValueKind == JsonValueKind.String)
                                                {
                                                    firmwareInfo.FirmwareMetadata = firmwareMetadataElement.GetString() ?? "";
                                                }
                                                else if (firmwareMetadataElement.ValueKind == JsonValueKind.Null)
                                                {
                                                    firmwareInfo.FirmwareMetadata = "";
                                                }
                                                else
                                                {
                                                    firmwareInfo.FirmwareMetadata = firmwareMetadataElement.GetRawText();
                                                }
                                            }

                                            articleInfo.Firmwares.Add(firmwareInfo);
                                        }
                                        catch (Exception firmwareException)
                                        {
                                            Log($"Error: Failed to parse firmware item: {firmwareException.Message}");
                                        }
                                    }
                                }

                                articleInfos.Add(articleInfo);
                            }
                            catch (Exception itemEx)
                            {
                                Log($"Error: Failed to parse article item: {itemEx.Message}");
                            }
                        }
                        Log($"CheckOk: Retrieved {articleInfos.Count} Article items");
                    }
                    else
                    {
                        Log($"Info: No Articles element found in response");
                    }
                }
                catch (Exception parseEx)
                {
                    Log($"Error: Error parsing retrieved Articles: {parseEx.Message}");
                }
            }
            catch (Exception ex)
            {
                Log($"Error: Exception while retrieving Articles: {ex.Message}");
            }
            return articleInfos;
        }

        /// <summary>
        /// Copies the six known metadata keys from a keyed object onto the firmware entry. Missing
        /// keys leave the existing values alone, and a JSON null value sets the property to null.
        /// </summary>
        private static void ApplyFirmwareMetadataObject(FirmwareInfo firmwareInfo, JsonElement metadataElement)
        {
            if (metadataElement.TryGetProperty("belrito_firmware_rdm_product_filter", out JsonElement productFilterElement))
            {
                firmwareInfo.BelritoFirmwareRDMProductFilter = productFilterElement.GetString();
            }
            if (metadataElement.TryGetProperty("belrito_firmware_rdm_manufacturer_id", out JsonElement manufacturerIdElement))
            {
                firmwareInfo.BelritoFirmwareRDMManufacturerId = manufacturerIdElement.GetString();
            }
            if (metadataElement.TryGetProperty("belrito_firmware_rdm_release_notes_de", out JsonElement releaseNotesDEElement))
            {
                firmwareInfo.BelritoFirmwareRDMReleaseNotesDE = releaseNotesDEElement.GetString();
            }
            if (metadataElement.TryGetProperty("belrito_firmware_rdm_release_notes_en", out JsonElement releaseNotesENElement))
            {
                firmwareInfo.BelritoFirmwareRDMReleaseNotesEN = releaseNotesENElement.GetString();
            }
            if (metadataElement.TryGetProperty("belrito_firmware_rdm_software_version_id", out JsonElement softwareVersionIdElement))
            {
                firmwareInfo.BelritoFirmwareRDMSoftwareVersionId = softwareVersionIdElement.GetString();
            }
            if (metadataElement.TryGetProperty("belrito_firmware_rdm_software_version_label", out JsonElement softwareVersionLabelElement))
            {
                firmwareInfo.BelritoFirmwareRDMSoftwareVersionLabel = softwareVersionLabelElement.GetString();
            }
        }

        /// <summary>
        /// Handles metadata given as a list of {"property_code", "text_value"} entries. It skips
        /// entries that are not objects, that have a missing or blank code, or that have no
        /// text_value. For example,
        /// {"property_code":"belrito_firmware_rdm_software_version_id","text_value":"12"} sets the
        /// version id to "12".
        /// </summary>
        private static void ApplyFirmwareMetadataArray(FirmwareInfo firmwareInfo, JsonElement metadataElement)
        {
            foreach (JsonElement metadataItem in metadataElement.EnumerateArray())
            {
                if (metadataItem.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (!metadataItem.TryGetProperty("property_code", out JsonElement propertyCodeElement))
                {
                    continue;
                }

                string? propertyCode = propertyCodeElement.GetString();
                if (string.IsNullOrWhiteSpace(propertyCode))
                {
                    continue;
                }
                if (!metadataItem.TryGetProperty("text_value", out JsonElement textValueElement))
                {
                    continue;
                }

                string? textValue = textValueElement.GetString();
                // Codes that are not listed are ignored. When a code appears twice, the later
                // entry overwrites the earlier one.
                switch (propertyCode)
                {
                    case "belrito_firmware_rdm_product_filter":
                        firmwareInfo.BelritoFirmwareRDMProductFilter = textValue;
                        break;
                    case "belrito_firmware_rdm_manufacturer_id":
                        firmwareInfo.BelritoFirmwareRDMManufacturerId = textValue;
                        break;
                    case "belrito_firmware_rdm_release_notes_de":
                        firmwareInfo.BelritoFirmwareRDMReleaseNotesDE = textValue;
                        break;
                    case "belrito_firmware_rdm_release_notes_en":
                        firmwareInfo.BelritoFirmwareRDMReleaseNotesEN = textValue;
                        break;
                    case "belrito_firmware_rdm_software_version_id":
                        firmwareInfo.BelritoFirmwareRDMSoftwareVersionId = textValue;
                        break;
                    case "belrito_firmware_rdm_software_version_label":
                        firmwareInfo.BelritoFirmwareRDMSoftwareVersionLabel = textValue;
                        break;
                }
            }
        }


        /// <summary>
        /// Loads IP tester presets from the "data" array without authentication. A preset that
        /// cannot be deserialized is logged and skipped, and all other failures produce an empty
        /// list.
        /// </summary>
        public async Task<List<IPTesterPreset>> GetIPTesterPresetsAsync(CancellationToken ct)
        {
            List<IPTesterPreset> presets = new List<IPTesterPreset>();
            try
            {
                using HttpClient httpClient = new();
                string requestUrl = $"{ApiBaseUrl}/api/ip-tester/presets";
                HttpResponseMessage response = await httpClient.GetAsync(requestUrl, ct);
                string responseContent = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    Log($"Error: Failed to load IP tester presets: {response.StatusCode} - {responseContent}");
                    return presets;
                }
                using JsonDocument doc = JsonDocument.Parse(responseContent);
                if (doc.RootElement.TryGetProperty("data", out JsonElement dataElement) && dataElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement presetElement in dataElement.EnumerateArray())
                    {
                        try
                        {
                            // Deserializes through the source-generated type info from
                            // PresetJsonContext instead of reflection. A preset added to the model
                            // has to be reflected in that context as well.
                            IPTesterPreset? preset = JsonSerializer.Deserialize(presetElement, PresetJsonContext.Default.IPTesterPreset);
                            if (preset is not null)
                            {
                                presets.Add(preset);
                            }
                        }
                        catch (Exception parseEx)
                        {
                            Log($"Error: Failed to parse IP tester preset: {parseEx.Message}");
                        }
                    }
                }
                else
                {
                    Log($"Info: No data element found in IP tester presets response");
                }
                // Logged as CheckOk even when the data element was missing, in which case the
                // count is 0.
                Log($"CheckOk: Retrieved {presets.Count} IP tester presets");
            }
            catch (Exception ex)
            {
                Log($"Error: Exception while retrieving IP tester presets: {ex.Message}");
            }
            return presets;
        }

        /// <summary>
        /// Downloads a URL into memory and reports progress as a fraction from 0 to 1. It returns
        /// an empty array for a non-success status, for cancellation and for any exception, and
        /// also for a body that is simply empty.
        /// </summary>
        public async Task<byte[]> DownloadFileAsync(string url, IProgress<double>? progress, CancellationToken ct)
        {
            try
            {
                using HttpClient httpClient = new();
                // The request below uses ResponseHeadersRead, so the call returns once the headers
                // arrive and the body is read in chunks by the loop, which is what makes progress
                // reporting possible.
                Log($"Info: Starting download: {url}");
                using HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                {
                    Log($"Error: Download failed: {response.StatusCode}");
                    return Array.Empty<byte>();
                }

                // Null when the server sends no Content-Length. In that case no progress is
                // reported at all, and the memory stream starts with no preset capacity.
                long? contentLength = response.Content.Headers.ContentLength;

                using Stream stream = await response.Content.ReadAsStreamAsync(ct);
                using MemoryStream ms = new MemoryStream(contentLength is > 0 ? (int)contentLength.Value : 0);

                // Reads in chunks of 81920 bytes, so a 400000-byte file takes five reads.
                byte[] buffer = new byte[81920];
                long totalRead = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    ms.Write(buffer, 0, read);
                    totalRead += read;
                    // Reports the share read so far. For example, 163840 of 400000 bytes gives
                    // 0.4096.
                    if (progress is not null && contentLength is > 0)
                    {
                        progress.Report((double)totalRead / contentLength.Value);
                    }
                }
                // A final 1.0 is reported only when the length was known, so a server that sent a
                // wrong length still ends the progress at complete.
                if (progress is not null && contentLength is > 0)
                {
                    progress.Report(1.0);
                }
                Log($"CheckOk: Download completed. Bytes={ms.Length}");
                return ms.ToArray();
            }
            catch (OperationCanceledException)
            {
                // This catch must stay before the general Exception catch, because
                // OperationCanceledException derives from Exception and the order keeps
                // cancellation logged as Info instead of Error.
                Log("Info: Download canceled");
                return Array.Empty<byte>();
            }
            catch (Exception ex)
            {
                Log($"Error: Exception during download: {ex.Message}");
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Tests whether the portal root answers at all by sending an unauthenticated HEAD request.
        /// It returns true only for a 2xx status, and false for any other status, for cancellation
        /// and for exceptions.
        /// </summary>
        public async Task<bool> CheckConnectivityAsync(CancellationToken ct)
        {
            try
            {
                using HttpClient httpClient = new();
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, ApiBaseUrl);
                // The status is logged before the decision, so a non-2xx answer still shows up in
                // the log as reachable, together with its code.
                HttpResponseMessage response = await httpClient.SendAsync(request, ct);
                Log($"Info: Connectivity check returned {response.StatusCode}");
                return response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException)
            {
                Log("Info: Connectivity check canceled");
                return false;
            }
            catch (Exception ex)
            {
                Log($"Error: Connectivity check failed: {ex.Message}");
                return false;
            }
        }
    }
}
