using System.Globalization;
using System.Text.Json;
using CalraNo.evvera;
using CalraNo.telrebex.RDM;
using LanteTra.Models.Firmware;

namespace LanteTra.Services;

/// <summary>
/// The portal's firmware catalogue. The article list is kept in memory and on disk and refreshed
/// from the portal at most once an hour unless forced; downloaded firmware files are cached per
/// manufacturer, product and version. While the portal cannot be reached the cached list is used,
/// and only firmware already downloaded is offered.
/// </summary>
public sealed class FirmwareCatalogService
{
    private const string LogSource = "FirmwareCatalog";
    /// <summary>An article with this update priority or higher marks an outdated device critical.</summary>
    private const int CriticalUpdatePriority = 2;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);

    private readonly SemaphoreSlim retrieveGate = new(1, 1);
    private readonly string cacheFolder;
    private IReadOnlyList<ArticleInfo> articles = [];
    private DateTime lastRetrieved;
    private bool isOnline;
    private Task<IReadOnlyList<ArticleInfo>>? runningRequest;

    public static FirmwareCatalogService Instance { get; } = new();

    private FirmwareCatalogService()
    {
        cacheFolder = Path.Combine(SettingsService.Instance.LocalStorageFolder, "FirmwareCache");
        LoadCache();
    }

    private string CacheFile => Path.Combine(cacheFolder, "article_cache.json");

    /// <summary>Fetches the article list in the background at start-up; failures are only logged.</summary>
    public async Task InitializeAsync()
    {
        try
        {
            await RetrieveArticlesAsync(false, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Instance.Warning(LogSource, $"Loading the firmware catalogue failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads "MMMM:DDDD" (manufacturer and model id in hex; further digits, '*' and '-' are
    /// ignored) into a UID whose device id carries the model in its upper 16 bits.
    /// </summary>
    public static bool TryParseProductUid(string? pattern, out RdmUid product)
    {
        product = default;
        var digits = (pattern ?? string.Empty).Replace(":", string.Empty).Replace("-", string.Empty);
        if (digits.Length < 8
            || !ushort.TryParse(digits[..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var manufacturer)
            || !ushort.TryParse(digits[4..8], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var model))
        {
            return false;
        }

        product = new RdmUid(manufacturer, (uint)model << 16);
        return true;
    }

    /// <summary>The catalogue article of the device's manufacturer and model, or null.</summary>
    public async Task<ArticleInfo?> GetArticleAsync(RdmUid uid, bool force = false, CancellationToken cancellationToken = default)
    {
        var article = FindArticle(await RetrieveArticlesAsync(force, cancellationToken).ConfigureAwait(false), uid);
        if (article is null || isOnline)
        {
            return article;
        }

        // Offline: a copy that only lists the firmware already in the download cache.
        return new ArticleInfo
        {
            ArticleNumber = article.ArticleNumber,
            ArticleShortDescription = article.ArticleShortDescription,
            EAN = article.EAN,
            ArticleBrandNameId = article.ArticleBrandNameId,
            ArticleBrandDisplayName = article.ArticleBrandDisplayName,
            BelritoFirmwareRDMProductFilter = article.BelritoFirmwareRDMProductFilter,
            BelritoFirmwareRDMManufacturerId = article.BelritoFirmwareRDMManufacturerId,
            BelritoFirmwareRDMFirmwareUpdatePriority = article.BelritoFirmwareRDMFirmwareUpdatePriority,
            ReleaseNote = article.ReleaseNote,
            Firmwares = article.Firmwares.Where(firmware => File.Exists(GetCacheFileName(article, firmware))).ToList()
        };
    }

    /// <summary>The released firmware of an article, newest version first.</summary>
    public IEnumerable<FirmwareInfo> GetReleasedFirmwares(ArticleInfo? article)
    {
        return (article?.Firmwares ?? [])
            .Where(firmware => string.Equals(firmware.DocumentStatus, "released", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(firmware => firmware.SoftwareVersionId());
    }

    public async Task<IReadOnlyList<FirmwareInfo>> GetFirmwaresAsync(RdmUid product, bool force, CancellationToken cancellationToken)
        => GetReleasedFirmwares(await GetArticleAsync(product, force, cancellationToken).ConfigureAwait(false)).ToList();

    /// <summary>
    /// None when the version is unknown or the catalogue has no released firmware for the device;
    /// otherwise up to date, update available, or critical when the article asks for it.
    /// </summary>
    public async Task<FirmwareUpdateState> EvaluateStateAsync(RdmUid uid, uint softwareVersionId)
    {
        if (softwareVersionId == 0)
        {
            return FirmwareUpdateState.None;
        }

        ArticleInfo? article;
        try
        {
            article = FindArticle(await RetrieveArticlesAsync(false, CancellationToken.None).ConfigureAwait(false), uid);
        }
        catch (Exception ex)
        {
            LogService.Instance.Warning(LogSource, $"Evaluating the firmware of {uid} failed: {ex.Message}");
            return FirmwareUpdateState.None;
        }

        var newest = GetReleasedFirmwares(article).Select(firmware => firmware.SoftwareVersionId()).FirstOrDefault();
        if (newest == 0)
        {
            return FirmwareUpdateState.NotAvailable;
        }

        if (softwareVersionId >= newest)
        {
            return FirmwareUpdateState.UpToDate;
        }

        return article!.BelritoFirmwareRDMFirmwareUpdatePriority >= CriticalUpdatePriority
            ? FirmwareUpdateState.Critical
            : FirmwareUpdateState.UpdateAvailable;
    }

    /// <summary>Returns the firmware file, from the download cache or downloaded and then cached; progress in percent.</summary>
    public async Task<byte[]> RetrieveFirmwareAsync(FirmwareInfo firmware, IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        var article = articles.FirstOrDefault(candidate => candidate.Firmwares.Contains(firmware));
        var fileName = GetCacheFileName(article, firmware);
        if (File.Exists(fileName))
        {
            progress?.Report(100);
            return await File.ReadAllBytesAsync(fileName, cancellationToken).ConfigureAwait(false);
        }

        var data = await WebServiceClient.Instance.Api.DownloadFileAsync(firmware.DownloadLink, progress is null ? null : new PercentProgress(progress), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The library answers every failure with an empty array.
        if (data.Length == 0)
        {
            throw new IOException($"Downloading firmware {firmware.BelritoFirmwareRDMSoftwareVersionLabel} failed.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
        await File.WriteAllBytesAsync(fileName, data, cancellationToken).ConfigureAwait(false);
        return data;
    }

    /// <summary>The article of the device in the list already loaded, without asking the portal.</summary>
    public ArticleInfo? FindCachedArticle(RdmUid uid) => FindArticle(articles, uid);

    private static ArticleInfo? FindArticle(IEnumerable<ArticleInfo> list, RdmUid uid)
    {
        var manufacturer = uid.ManufacturerId.ToString("X4", CultureInfo.InvariantCulture);
        var model = (uid.DeviceId >> 16).ToString("X4", CultureInfo.InvariantCulture);
        return list.FirstOrDefault(article =>
            string.Equals(article.BelritoFirmwareRDMManufacturerId, manufacturer, StringComparison.OrdinalIgnoreCase)
            && string.Equals(article.BelritoFirmwareRDMProductFilter, model, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>&lt;cache&gt;/&lt;manufacturer&gt;/&lt;product&gt;/&lt;version label&gt;.bin</summary>
    private string GetCacheFileName(ArticleInfo? article, FirmwareInfo firmware)
    {
        static string Part(string? value) => string.Concat((value ?? "unknown").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(
            cacheFolder,
            Part(firmware.BelritoFirmwareRDMManufacturerId ?? article?.BelritoFirmwareRDMManufacturerId),
            Part(firmware.BelritoFirmwareRDMProductFilter ?? article?.BelritoFirmwareRDMProductFilter),
            Part(firmware.BelritoFirmwareRDMSoftwareVersionLabel ?? firmware.FileVersion) + ".bin");
    }

    /// <summary>
    /// Joins a request that is already running; a list younger than an hour is returned as is
    /// unless forced.
    /// </summary>
    private async Task<IReadOnlyList<ArticleInfo>> RetrieveArticlesAsync(bool force, CancellationToken cancellationToken)
    {
        Task<IReadOnlyList<ArticleInfo>> request;
        await retrieveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!force && articles.Count > 0 && DateTime.UtcNow - lastRetrieved < RefreshInterval)
            {
                return articles;
            }

            if (runningRequest is null || runningRequest.IsCompleted)
            {
                runningRequest = RequestArticlesAsync();
            }

            request = runningRequest;
        }
        finally
        {
            retrieveGate.Release();
        }

        return await request.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>An empty answer counts as a failure, so the cached list stays in use.</summary>
    private async Task<IReadOnlyList<ArticleInfo>> RequestArticlesAsync()
    {
        var received = await WebServiceClient.Instance.Api.GetArticleInfos(null, null, null, null, CancellationToken.None).ConfigureAwait(false);
        if (received.Count == 0)
        {
            LogService.Instance.Warning(LogSource, "The portal returned no articles, the cached catalogue is used.");
            isOnline = false;
            return articles;
        }

        articles = received;
        lastRetrieved = DateTime.UtcNow;
        isOnline = true;
        SaveCache();
        return articles;
    }

    private void LoadCache()
    {
        try
        {
            if (File.Exists(CacheFile))
            {
                articles = JsonSerializer.Deserialize<List<ArticleInfo>>(File.ReadAllText(CacheFile)) ?? [];
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.Warning(LogSource, $"The firmware catalogue cache could not be read: {ex.Message}");
        }
    }

    private void SaveCache()
    {
        try
        {
            Directory.CreateDirectory(cacheFolder);
            File.WriteAllText(CacheFile, JsonSerializer.Serialize(articles));
        }
        catch (Exception ex)
        {
            LogService.Instance.Warning(LogSource, $"The firmware catalogue cache could not be written: {ex.Message}");
        }
    }

    /// <summary>Hands the library's fraction done (0 to 1) on as percent, on the reporting thread.</summary>
    private sealed class PercentProgress(IProgress<double> percent) : IProgress<double>
    {
        public void Report(double value) => percent.Report(value * 100);
    }
}
