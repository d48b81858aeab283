/*
 * Provides article and firmware data for devices. The article list is kept in memory and in a JSON
 * cache file, and firmware images are stored as .bin files under the cache directory. The
 * constructor loads the cached list, then starts a refresh. Refreshes reuse the list for an hour
 * after a download and share one web request among concurrent callers; on failure they fall back
 * to the last list and clear IsOnline. GetArticle matches by manufacturer and product id, limited
 * to cached firmware when offline, and RetrieveFirmware reads a cached image or downloads and
 * stores it.
 */
using CalraNo.evvera;
using Core;
using Core.Ext;
using Core.Services;
using RDM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceModel.Services
{
    public class FirmwareRetrievalService
    {
        protected IEnumerable<ArticleInfo> LocalArticles = new List<ArticleInfo>();

        protected string CacheDir;

        protected DateTime LastRetrieved;

        protected bool IsOnline;

        private Task<IEnumerable<ArticleInfo>>? RunningWebRequestTask;

        private readonly SemaphoreSlim RetrieveCriticalSection = new SemaphoreSlim(1, 1);

        public FirmwareRetrievalService(string cacheDir)
        {
            this.CacheDir = cacheDir;
            // Load runs synchronously first, so LocalArticles holds the cached list before the
            // refresh started by Initialize can finish.
            this.Load();
            this.Initialize().InvokeTask();
        }

        public async Task Initialize(CancellationToken c = default(CancellationToken))
        {
            this.LocalArticles = await this.RetrieveAndUpdateArticles(false, c);
        }

        /// <summary>
        /// A missing or unreadable cache file is only logged, and LocalArticles keeps its previous
        /// value.
        /// </summary>
        protected void Load()
        {
            try
            {
                var json = new Core.Serializer.Json.JSerializer();
                using var fs = new StreamReader(this.CacheDir + "/article_cache.json");
                this.LocalArticles = json.Read<IEnumerable<ArticleInfo>>(fs);
            }
            catch (Exception ex)
            {
                Log.Exception(new Exception("Could not load articles from cache.", ex));
            }
        }

        protected void Save()
        {
            var filename = this.CacheDir + "/article_cache.json";
            try
            {
                var json = new Core.Serializer.Json.JSerializer();
                DirectoryHelper.EnsureExists(this.CacheDir);
                // Create truncates, so a shorter new list leaves no old bytes at the end of the file.
                using var fs = new StreamWriter(new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read));
                json.Write(fs, this.LocalArticles);
            }
            catch (Exception ex)
            {
                Log.Exception(new Exception($"Could not save articles to file {filename}.", ex));
            }
        }

        protected async Task<IEnumerable<ArticleInfo>> RetrieveAndUpdateArticles(bool forcePollArticles = false, CancellationToken c = default(CancellationToken))
        {
            // The semaphore serializes the check-and-start below so two callers cannot both start
            // a web request.
            await this.RetrieveCriticalSection.WaitAsync(c);
            try
            {
                if (forcePollArticles == false && this.LocalArticles?.Any() == true)
                {
                    // LastRetrieved is set only by a successful web request, so a list loaded from
                    // the file alone still leads to a request; 40 minutes after a download the
                    // list is returned, after 70 a new request starts.
                    if (DateTime.Now - this.LastRetrieved < TimeSpan.FromHours(1)) return this.LocalArticles;
                }

                // A caller arriving while a request runs awaits that same task, holding the
                // semaphore until it completes.
                if (this.RunningWebRequestTask != null && !this.RunningWebRequestTask.IsCompleted) return await this.RunningWebRequestTask;

                this.RunningWebRequestTask = this.WebRequest(c);
            }
            finally
            {
                this.RetrieveCriticalSection.Release();
            }

            // Awaited after the release, so other callers can join the running task meanwhile.
            return await this.RunningWebRequestTask;
        }

        protected async Task<IEnumerable<ArticleInfo>> WebRequest(CancellationToken c = default(CancellationToken))
        {
            try
            {
                Log.Debug("Retrieve server articles.");
                var allArticles = await CService.Get<IAHWebServices>().GetArticleInfos(null, null, null, null, c);
                // An empty result is treated as a failure, so it never replaces the existing list.
                if (allArticles.Count == 0) throw new Exception("Please check internet connection and reopen dialog.");
                this.LocalArticles = allArticles;
                this.LastRetrieved = DateTime.Now;
                this.Save();
                IsOnline = true;
                return this.LocalArticles;
            }
            catch (Exception ex)
            {
                Log.Write("Retrieval of online articles failed. Fallback to local articles.");
                // Rethrows only when there is no list at all; an empty list is still returned as
                // the fallback.
                if (this.LocalArticles == null) throw;
                IsOnline = false;
                return this.LocalArticles;
            }
        }

        /// <summary>
        /// Creates an articleinfo object in which only downloaded firmware are attached.
        /// </summary>
        protected ArticleInfo CreateOfflineArticle(ArticleInfo onlineArticle)
        {
            // Create a new article object because we will modify it.
            var offlineArticle = onlineArticle.Clone(true);

            // Retrieve only firmwares that are already in cache.
            offlineArticle.Firmwares = onlineArticle.Firmwares.Where(fi => File.Exists(this.GetCacheFileName(fi))).ToList();

            return offlineArticle;
        }

        public async Task<ArticleInfo?> GetArticle(CObject device, bool forcePollArticles = false, CancellationToken c = default(CancellationToken))
        {
            var rdmUid = device.GetProperty<RdmUid>("RdmUid").Value;
            // X4 gives four upper-case hex digits, e.g. device type id 26 becomes "001A", which is
            // compared with the article's product filter.
            var productId = rdmUid?.DeviceTypeId.ToString("X4");
            if (rdmUid == null || productId == null) throw new Exception("Could not determine type of device.");
            // Only devices of this manufacturer have firmware in the article list.
            if (rdmUid.ManufacturerId != RdmUid.VelvoVan) throw new Exception($"Could not retrieve article for non velvovan device {device.Name}.");
            var allArticles = await this.RetrieveAndUpdateArticles(forcePollArticles, c);
            var article = allArticles.FirstOrDefault(a => a.BelritoFirmwareRDMManufacturerId == RdmUid.VelvoVan.ToString("X4")
                                                         && a.BelritoFirmwareRDMProductFilter == productId);
            if (article == null) throw new Exception($"No firmware file found for device {device.Name}.");

            // While offline the caller gets a copy holding only firmware already present in the
            // cache.
            if (this.IsOnline == false)
                return this.CreateOfflineArticle(article);

            return article;
        }

        protected string GetCacheDirectoryName(FirmwareInfo? fi)
        {
            // <cachedir>/<id>/<productid>
            return Path.Combine(Path.Combine(this.CacheDir, fi.BelritoFirmwareRDMManufacturerId), fi.BelritoFirmwareRDMProductFilter);
        }

        protected string GetCacheFileName(FirmwareInfo? fi)
        {
            //<cachedir>/<id>/<productid>/<version>
            return Path.Combine(this.GetCacheDirectoryName(fi), fi.BelritoFirmwareRDMSoftwareVersionLabel + ".bin");
        }

        /// <summary>
        /// A cached file is returned without any request; otherwise the download is written to the
        /// cache path before being returned, so the next call for the same version reads the file.
        /// </summary>
        public async Task<byte[]> RetrieveFirmware(FirmwareInfo? firmwareInfo, CancellationToken c = default(CancellationToken))
        {
            var fileName = this.GetCacheFileName(firmwareInfo);

            if (File.Exists(fileName))
            {
                return File.ReadAllBytes(fileName);
            }

            var file = await CService.Get<IAHWebServices>().DownloadFileAsync(firmwareInfo.DownloadLink, null, c);
            DirectoryHelper.EnsureExists(this.GetCacheDirectoryName(firmwareInfo));
            File.WriteAllBytes(fileName, file);

            return file;
        }
    }
}
