using System.Collections.Concurrent;
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM;
using CalraNo.evvera;
using LanteTra.Models.AutoUpdate;
using LanteTra.Models.Firmware;

namespace LanteTra.Services
{
	/// <summary>
	/// Manages the automatic firmware update jobs. A device that was handled is put on the handled list
	/// until the list is cleared or the device is released.
	/// </summary>
	public sealed class AutoUpdateService
	{
		private const string LogSource = "AutoUpdateService";

		public static AutoUpdateService Instance { get; } = new();

		/// <summary>
		/// Initial and maximum count of one, so at most one evaluation holds the gate at any time.
		/// </summary>
		private readonly SemaphoreSlim evaluationGate = new(1, 1);
		/// <summary>
		/// Ordinal and guarded by locking the set itself; every access below takes that lock
		/// because evaluations and the UI may touch it from different threads.
		/// </summary>
		private readonly HashSet<string> handledDevices = new(StringComparer.Ordinal);

		/// <summary>
		/// The local working copies of web-downloaded firmware.
		/// </summary>
		public string FirmwareFolder { get; }

		private AutoUpdateService()
		{
			FirmwareFolder = Path.Combine(SettingsService.Instance.LocalStorageFolder, "AutoUpdate");
		}

		/// <summary>
		/// Only one evaluation runs at a time; returns false when one is already running.
		/// </summary>
		public bool TryBeginEvaluation() => evaluationGate.Wait(0);

		/// <summary>
		/// Must only follow a TryBeginEvaluation that returned true; an extra release exceeds the
		/// maximum count of one and throws SemaphoreFullException.
		/// </summary>
		public void EndEvaluation() => evaluationGate.Release();

		/// <summary>
		/// Marks a device as handled. Returns false when it already was.
		/// </summary>
		public bool TryMarkHandled(string uidText)
		{
			lock (handledDevices)
				return handledDevices.Add(uidText);
		}

		public bool IsHandled(string uidText)
		{
			lock (handledDevices)
				return handledDevices.Contains(uidText);
		}

		/// <summary>
		/// Clears the handled list: every device is eligible again.
		/// </summary>
		public void ResetHandledDevices()
		{
			lock (handledDevices)
			{
				if (handledDevices.Count > 0)
				{
					LogService.Instance.Info(LogSource,
						$"Handled list cleared, {handledDevices.Count} device(s) become eligible again: {string.Join(", ", handledDevices)}.");
				}
				handledDevices.Clear();
			}
		}

		public void ReleaseHandled(string uidText)
		{
			lock (handledDevices)
			{
				if (handledDevices.Remove(uidText))
					LogService.Instance.Info(LogSource, $"Device {uidText} was released and can be updated again.");
			}
		}

		/// <summary>
		/// Devices that are currently blocked from being updated automatically. They stay blocked until the
		/// handled list is cleared or the device has been released.
		/// </summary>
		public IReadOnlyList<string> GetHandledDevices()
		{
			lock (handledDevices)
				return [.. handledDevices];
		}

		public IReadOnlyList<AutoUpdateJob> Jobs => SettingsService.Instance.Settings.AutoUpdateJobs;

		public bool IsEnabled { get; set => field = value; }

		/// <summary>
		/// A device is matched by its article number, or by its RDM UID when it has none.
		/// </summary>
		public static string GetDeviceKey(LanteTra.Models.DeviceConfiguration.ProductInfo product)
			=> string.IsNullOrWhiteSpace(product.ArticleNumber) ? product.RdmUid : product.ArticleNumber!;

		public AutoUpdateJob? FindJobFor(LanteTra.Models.DeviceConfiguration.ProductInfo product)
		{
			string key = GetDeviceKey(product);
			return SettingsService.Instance.Settings.AutoUpdateJobs
				.FirstOrDefault(job => string.Equals(job.DeviceKey, key, StringComparison.OrdinalIgnoreCase));
		}

		public static LanteTra.Models.DeviceConfiguration.ProductInfo? FindProductFor(AutoUpdateJob job)
			=> ProductInfoService.Instance.Products
				.FirstOrDefault(product => string.Equals(GetDeviceKey(product), job.DeviceKey, StringComparison.OrdinalIgnoreCase));

		public void Add(AutoUpdateJob job)
		{
			SettingsService.Instance.Settings.AutoUpdateJobs.Add(job);
			SettingsService.Instance.Save();
		}

		public void Remove(AutoUpdateJob job)
		{
			SettingsService.Instance.Settings.AutoUpdateJobs.Remove(job);
			// Local copies are only cleaned up here; deletion failures are logged and do not stop
			// the settings from being saved.
			string? local = job.LocalFirmwareFileName;
			if (!string.IsNullOrEmpty(local))
				TryDeleteLocalFirmware(local);
			SettingsService.Instance.Save();
		}

		public void Save() => SettingsService.Instance.Save();

		/// <summary>
		/// Copies the selected firmware into the app's local storage so the update can be performed later
		/// without a connection to the web service. Any previously stored working copy is removed.
		/// </summary>
		public async Task StoreLocalFirmwareAsync(
			AutoUpdateJob job, FirmwareImage image, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(job);
			ArgumentNullException.ThrowIfNull(image);

			Directory.CreateDirectory(FirmwareFolder);

			string? previous = job.LocalFirmwareFileName;
			// A fresh GUID per store keeps the new file from overwriting the copy the job still
			// points to. For a key "A/B" on a platform where '/' is invalid the name becomes
			// "A_B_<32 hex digits>.bin".
			string fileName = $"{SanitizeFileName(job.DeviceKey)}_{Guid.NewGuid():N}.bin";
			string path = Path.Combine(FirmwareFolder, fileName);

			await File.WriteAllBytesAsync(path, image.Data, cancellationToken).ConfigureAwait(false);
			// The new file is written completely before the job is switched to it, and only then
			// is the old copy deleted, so a failed write leaves the previous copy in use.
			job.LocalFirmwareFileName = fileName;

			if (!string.IsNullOrEmpty(previous))
				TryDeleteLocalFirmware(previous);
		}

		/// <summary>
		/// Deletes the firmware image that was stored for this job.
		/// </summary>
		public void ClearLocalFirmware(AutoUpdateJob job)
		{
			ArgumentNullException.ThrowIfNull(job);

			if (!string.IsNullOrEmpty(job.LocalFirmwareFileName))
				TryDeleteLocalFirmware(job.LocalFirmwareFileName!);

			job.LocalFirmwareFileName = null;
		}

		/// <summary>
		/// Returns the firmware to flash. Uses the local working copy when one was stored; otherwise
		/// downloads the selected version from the web service.
		/// </summary>
		public async Task<FirmwareImage?> ResolveFirmwareAsync(
			AutoUpdateJob job, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(job);

			try
			{
				string? localFile = job.LocalFirmwareFileName;
				if (!string.IsNullOrEmpty(localFile))
				{
					string path = Path.Combine(FirmwareFolder, localFile);
					// A recorded but missing local copy returns null and does not fall back to
					// downloading.
					if (!File.Exists(path))
					{
						LogService.Instance.Warning(LogSource,
							$"The firmware file of the auto update job for {job.DeviceName} is missing.");
						return null;
					}

					byte[] data = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
					return new FirmwareImage(data, job.FirmwareLabel, job.FirmwareVersionId);
				}

				// Without a parsable product UID there is nothing to query, so null is returned
				// without a log entry.
				if (!FirmwareCatalogService.TryParseProductUid(job.RdmUidPattern, out RdmUid product))
					return null;

				IReadOnlyList<FirmwareInfo> firmwares = await FirmwareCatalogService.Instance
					.GetFirmwaresAsync(product, false, cancellationToken).ConfigureAwait(false);
				FirmwareInfo? firmware = firmwares.FirstOrDefault(entry => entry.SoftwareVersionId() == job.FirmwareVersionId);
				if (firmware is null)
				{
					LogService.Instance.Warning(LogSource,
						$"Firmware {job.FirmwareLabel} for {job.DeviceName} is not available.");
					return null;
				}

				byte[] downloaded = await FirmwareCatalogService.Instance
					.RetrieveFirmwareAsync(firmware, null, cancellationToken).ConfigureAwait(false);
				return firmware.ToImage(downloaded);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				LogService.Instance.Error(LogSource,
					$"Resolving the firmware of the auto update job for {job.DeviceName} failed", ex);
				return null;
			}
		}

		private void TryDeleteLocalFirmware(string fileName)
		{
			try
			{
				string path = Path.Combine(FirmwareFolder, fileName);
				if (File.Exists(path))
					File.Delete(path);
			}
			catch (Exception ex)
			{
				LogService.Instance.Warning(LogSource, $"Deleting '{fileName}' failed: {ex.Message}");
			}
		}

		private static string SanitizeFileName(string value)
		{
			char[] invalid = Path.GetInvalidFileNameChars();
			string sanitized = new(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
			// An empty or all-whitespace key still yields a usable file name prefix.
			return string.IsNullOrWhiteSpace(sanitized) ? "firmware" : sanitized;
		}
	}
}
