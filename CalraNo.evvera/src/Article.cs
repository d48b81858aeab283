/*
 * Plain data classes describing an article and the firmware files offered for it, where each
 * ArticleInfo owns a list of FirmwareInfo entries. Non-nullable members start as empty strings,
 * zero or an empty list, while the nullable RDM and release-note members stay null until assigned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraNo.evvera
{
    public class ArticleInfo
    {
        public string ArticleNumber { get; set; } = "";
        public string ArticleShortDescription { get; set; } = "";
        public string EAN { get; set; } = "";
        public string ArticleBrandNameId { get; set; } = "";
        public string ArticleBrandDisplayName { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so an article without firmware can be iterated without a null
        /// check.
        /// </summary>
        public List<FirmwareInfo> Firmwares { get; set; } = [];
        public string? BelritoFirmwareRDMProductFilter { get; set; } = null;
        public string? BelritoFirmwareRDMManufacturerId { get; set; } = null;
        public int? BelritoFirmwareRDMFirmwareUpdatePriority { get; set; } = null;
        public string? ReleaseNote { get; set; } = null;
    }

    public class FirmwareInfo
    {
        public string FileExtension { get; set; } = "";
        /// <summary>
        /// A long, so sizes above the int limit of 2,147,483,647 bytes still fit.
        /// </summary>
        public long FileSizeBytes { get; set; } = 0;
        public string FileSizeDisplayName { get; set; } = "";
        public string FileVersion { get; set; } = "";
        public string FileHint { get; set; } = "";
        public string FileTypeNamedId { get; set; } = "";
        public string DownloadLink { get; set; } = "";
        public string FirmwareMetadata { get; set; } = "";
        public string DocumentStatus { get; set; } = "";
        /// <summary>
        /// These are per-file copies of the article-level RDM fields, and nothing here keeps the
        /// two in sync.
        /// </summary>
        public string? BelritoFirmwareRDMProductFilter { get; set; } = null;
        public string? BelritoFirmwareRDMManufacturerId { get; set; } = null;
        public string? BelritoFirmwareRDMReleaseNotesDE { get; set; } = null;
        public string? BelritoFirmwareRDMReleaseNotesEN { get; set; } = null;
        public string? BelritoFirmwareRDMSoftwareVersionId { get; set; } = null;
        public string? BelritoFirmwareRDMSoftwareVersionLabel { get; set; } = null;
    }
}
