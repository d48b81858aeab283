using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using Avalonia.Platform;

using LanteTra.Models.IpTester;

namespace LanteTra.Services;

/// <summary>
/// Manages the IP Tester presets: the official ones and the user's own custom presets. Official
/// presets are read-only; custom presets are stored individually as JSON files in the local storage
/// folder and can be saved, deleted, imported and exported.
/// <para>
/// The official presets are downloaded from the cloud. Until a download has finished the last
/// cached list (or the presets bundled with the app) is used; if the download fails the presets in
/// use are kept.
/// </para>
/// </summary>
public sealed class IpTesterPresetService
{
  /// <summary>
  /// Maximum length of a preset name.
  /// </summary>
  public const int NameMaxLength = 32;

  // Maximum length of the execution info.
  public const int ExecutionInfoMaxLength = 128;

  // The format ID written by the export.
  public const string ExportFormat = "LanteTra.IpTesterPresets";

  // The standard file extension for exported presets.
  public const string ExportExtension = "json";

  // Asset folder which holds the bundled (offline) preset definitions.
  private const string BundledFolder = "avares://LanteTra/Assets/IPTesterPresets";

  // Local sub folder for the user's own presets.
  private const string UserPresetFolderName = "IPTesterPresets";

  // The last list downloaded from the cloud, for starting up without a network connection.
  private const string CloudCacheFileName = "ip_tester_presets_cloud.json";

  // For the log entries.
  private const string LogSource = nameof(IpTesterPresetService);

  // Official preset list, loaded on first access.
  private List<IpTesterPresetInfo> official;

  // Custom preset list (name and file path), loaded on first access.
  private Dictionary<string, (IpTesterPresetInfo Preset, string FilePath)> custom;

  // The latest download of the official presets from the cloud, if any.
  private Task<IpTesterCloudRefreshResult> refreshTask;

  /// <summary>
  /// The instance is created on first use. Lazy creates it only once, even with concurrent first
  /// access.
  /// </summary>
  private static readonly Lazy<IpTesterPresetService> instance = new(() => new IpTesterPresetService());
  /// <summary>
  /// The read options are lenient so that hand-edited files with comments, trailing commas or other
  /// casing still load.
  /// </summary>
  private static readonly JsonSerializerOptions readOptions = new()
                                                              {
                                                                PropertyNameCaseInsensitive = true,
                                                                ReadCommentHandling = JsonCommentHandling.Skip,
                                                                AllowTrailingCommas = true
                                                              };
  private static readonly JsonSerializerOptions writeOptions = new() { WriteIndented = true };

  /// <summary>
  /// Global preset service.
  /// </summary>
  public static IpTesterPresetService Instance => instance.Value;

  private IpTesterPresetService()
  {
  }

  /// <summary>
  /// Raised after the custom presets have been changed (saved, deleted, imported), after the
  /// official presets have been replaced by the cloud list and when a download starts or ends.
  /// </summary>
  public event EventHandler Changed;

  /// <summary>
  /// Folder in the local storage which holds the user presets (one JSON file per preset).
  /// </summary>
  public static string UserPresetFolder => Path.Combine(SettingsService.Instance.LocalStorageFolder, UserPresetFolderName);

  // The cached official list.
  private static string CloudCachePath => Path.Combine(SettingsService.Instance.LocalStorageFolder, CloudCacheFileName);

  /// <summary>
  /// The official presets, sorted by name.
  /// </summary>
  public IReadOnlyList<IpTesterPresetInfo> OfficialPresets
  {
    get
    {
      EnsureLoaded();
      return official;
    }
  }

  /// <summary>
  /// The user's own presets, sorted by name.
  /// </summary>
  public IReadOnlyList<IpTesterPresetInfo> CustomPresets
  {
    get
    {
      EnsureLoaded();
      var list = new List<IpTesterPresetInfo>();
      // A new list is built on every call, so callers never hold the dictionary itself.
      list.AddRange(custom.Values.Select(entry => entry.Preset).OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase));
      return list;
    }
  }

  /// <summary>
  /// Where the official presets currently in use come from.
  /// </summary>
  public IpTesterOfficialSource OfficialSource { get; private set; }

  /// <summary>
  /// The revision stamp of the official presets in use (null when they carry none).
  /// </summary>
  public DateTimeOffset? OfficialAsOf { get; private set; }

  /// <summary>
  /// True while the official presets are being downloaded from the cloud.
  /// </summary>
  public bool IsRefreshing { get; private set; }

  /// <summary>
  /// True when the last download from the cloud has failed (the presets in use have been kept).
  /// </summary>
  public bool LastRefreshFailed { get; private set; }

  /// <summary>
  /// The greatest pressure of an official preset in Pascal (0 when there is none).
  /// </summary>
  public float MaxOfficialPressurePa => OfficialPresets.Where(preset => preset.Pressure != null).Select(preset => Math.Abs(preset.Pressure.TargetValuePa)).DefaultIfEmpty(0).Max();

  /// <summary>
  /// The greatest vacuum of an official preset in Pascal (0 when there is none).
  /// </summary>
  public float MaxOfficialVacuumPa => OfficialPresets.Where(preset => preset.Vacuum != null).Select(preset => Math.Abs(preset.Vacuum.TargetValuePa)).DefaultIfEmpty(0).Max();

  /// <summary>
  /// True when a preset with this name is one of the official presets.
  /// </summary>
  /// <param name="name">Preset name.</param>
  public bool IsOfficialName(string name) => FindOfficial(name) != null;

  /// <summary>
  /// The official preset with the given name.
  /// </summary>
  /// <param name="name">Preset name.</param>
  /// <returns>Preset, or null.</returns>
  public IpTesterPresetInfo FindOfficial(string name) => OfficialPresets.FirstOrDefault(preset => string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase));

  /// <summary>
  /// The custom preset with the given name.
  /// </summary>
  /// <param name="name">Preset name.</param>
  /// <returns>Preset, or null.</returns>
  public IpTesterPresetInfo FindCustom(string name)
  {
    EnsureLoaded();
    return custom.TryGetValue(name.Trim(), out var entry) ? entry.Preset : null;
  }

  /// <summary>
  /// True when a preset with the given name exists, official or custom.
  /// </summary>
  /// <param name="name">Preset name.</param>
  public bool IsNameTaken(string name) => IsOfficialName(name) || FindCustom(name) != null;

  /// <summary>
  /// The official preset which fits the given NFC article number.
  /// </summary>
  /// <param name="articleNumber">Article number from an NFC tag.</param>
  /// <returns>Preset, or null.</returns>
  public IpTesterPresetInfo FindByArticleNumber(string articleNumber)
  {
    if (string.IsNullOrWhiteSpace(articleNumber))
      return null;
    return OfficialPresets.FirstOrDefault(preset => string.Equals(preset.ArticleNumber, articleNumber, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// The official preset whose devices carry the given RDM manufacturer and product.
  /// </summary>
  /// <param name="rdmUid">RDM unique id (6 byte).</param>
  /// <returns>Preset, or null.</returns>
  public IpTesterPresetInfo FindByRdmUid(byte[] rdmUid)
  {
    // At least four bytes are needed for the manufacturer and product part.
    if ((rdmUid == null) || (rdmUid.Length < 4))
      return null;
    // Only the first four bytes are used, as "MMMM:PPPP" in upper-case hex. For example, bytes 12
    // 34 56 78 give "1234:5678". Any further bytes of the UID do not take part in the match.
    var prefix = $"{rdmUid[0]:X2}{rdmUid[1]:X2}:{rdmUid[2]:X2}{rdmUid[3]:X2}";
    return OfficialPresets.FirstOrDefault(preset => string.Equals(preset.RdmUidPrefix, prefix, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Official presets with an article number, sorted by name. One preset per article number.
  /// </summary>
  public IReadOnlyList<IpTesterPresetInfo> Products
  {
    get
    {
      var list = new List<IpTesterPresetInfo>();
      // If several presets share an article number, the first one in name order is kept.
      list.AddRange(OfficialPresets
                    .Where(preset => !string.IsNullOrWhiteSpace(preset.ArticleNumber))
                    .GroupBy(preset => preset.ArticleNumber, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase));
      return list;
    }
  }

  /// <summary>
  /// Checks a preset name which the user has typed.
  /// </summary>
  /// <param name="name">Name to check.</param>
  /// <param name="currentName">Name of the preset which is currently loaded (it may keep its own name).</param>
  /// <returns>Error text, or null if the name can be used.</returns>
  public string ValidateCustomName(string name, string currentName = null)
  {
    name = name.Trim();
    if (name.Length == 0)
      return "Please enter a name.";
    if (name.Length > NameMaxLength)
      return $"The name may have at most {NameMaxLength} characters.";
    if (!IsAscii(name))
      return "The name may only contain ASCII characters (no umlauts or special characters).";
    // Official names are blocked even for the preset being edited.
    if (IsOfficialName(name))
      return $"'{name}' is reserved for the BELRITO preset of that name.";
    // The preset being edited may keep its own name, including a change of case only. Any other
    // custom preset of that name blocks it.
    if ((currentName == null || !string.Equals(name, currentName, StringComparison.OrdinalIgnoreCase)) && (FindCustom(name) != null))
      return $"A custom preset named '{name}' already exists.";
    return null;
  }

  /// <summary>
  /// Derives a name which is not taken yet.
  /// </summary>
  /// <param name="baseName">Original name.</param>
  /// <param name="label">Label appended to the name, e.g. "custom".</param>
  /// <returns>Unique name of at most <see cref="NameMaxLength"/> characters.</returns>
  public string MakeUniqueName(string baseName, string label)
  {
    baseName = baseName.Trim();
    // Counter 1 gives " (label)" and later tries " (label 2)", " (label 3)" and so on. The loop
    // ends at the first name that is neither official nor custom.
    for (var counter = 1;; counter++)
    {
      var suffix = counter == 1 ? $" ({label})" : $" ({label} {counter})";
      // At least one character of the base name is always kept, even for a long label. Example: a
      // 32 character name with label "custom" gets the 9 character suffix " (custom)", so it is
      // cut to 23 characters. On the second try the suffix " (custom 2)" has 11 characters, which
      // leaves 21.
      var availableLength = Math.Max(1, NameMaxLength - suffix.Length);
      var candidate = (baseName.Length > availableLength ? baseName.Substring(0, availableLength).TrimEnd() : baseName) + suffix;
      if (!IsNameTaken(candidate))
        return candidate;
    }
  }

  /// <summary>
  /// Saves a preset as a user preset. The preset is written to its own file; when <paramref name="previousName"/>
  /// differs from the new name, the preset stored under the previous name is removed.
  /// </summary>
  /// <param name="preset">Preset to store (name must not be official).</param>
  /// <param name="previousName">Name of the preset which is being edited (null for a new preset).</param>
  /// <returns>True on success.</returns>
  public bool SaveCustomPreset(IpTesterPresetInfo preset, string previousName = null)
  {
    ArgumentNullException.ThrowIfNull(preset);
    EnsureLoaded();
    if (string.IsNullOrWhiteSpace(preset.Name) || IsOfficialName(preset.Name))
      return false;

    if (!WriteCustom(preset))
      return false;
    // The previous entry is removed only after the new file has been written, so a failed write
    // leaves the old preset in place. A change of case only (same name ignoring case) is an
    // overwrite, so nothing is removed then.
    if ((previousName != null) && !string.Equals(previousName, preset.Name, StringComparison.OrdinalIgnoreCase))
      RemoveCustom(previousName);

    LogService.Instance.Info(LogSource, $"Saved custom preset '{preset.Name}'.");
    RaiseChanged();
    return true;
  }

  /// <summary>
  /// Deletes a user preset including its file.
  /// </summary>
  /// <param name="name">Name of the preset.</param>
  /// <returns>True on success.</returns>
  public bool DeleteCustomPreset(string name)
  {
    EnsureLoaded();
    if (!RemoveCustom(name))
      return false;
    LogService.Instance.Info(LogSource, $"Deleted custom preset '{name}'.");
    RaiseChanged();
    return true;
  }

  /// <summary>
  /// Downloads the official presets from the cloud. While a download is running every further
  /// request gets the same task; otherwise a new download is started. The download never throws.
  /// </summary>
  /// <param name="cancellationToken">To cancel the download.</param>
  public Task<IpTesterCloudRefreshResult> RefreshOfficialAsync(CancellationToken cancellationToken = default)
  {
    var task = refreshTask;
    // A download still running is shared. A finished one, whether it succeeded, failed or was
    // cancelled, is replaced by a new download.
    if (task != null && !task.IsCompleted)
      return refreshTask;

    refreshTask = task = RunRefreshAsync(cancellationToken);
    return task;
  }

  /// <summary>
  /// True when the official presets have already been downloaded in this program run (a successful
  /// download or an attempt that failed).
  /// </summary>
  public bool HasRefreshedThisRun => refreshTask != null;

  /// <summary>
  /// Downloads the official presets from the cloud, caches them and switches to them. The
  /// download never throws: a failed download keeps the presets in use.
  /// </summary>
  private async Task<IpTesterCloudRefreshResult> RunRefreshAsync(CancellationToken cancellationToken)
  {
    EnsureLoaded();
    IsRefreshing = true;
    RaiseChanged();
    try
    {
      // A preset with an unknown mode is skipped.
      var presets = (await WebServiceClient.Instance.GetIpTesterPresetsAsync(cancellationToken).ConfigureAwait(true)).Select(preset => FromCloud(preset))
                                                                                                                    .OfType<IpTesterPresetInfo>()
                                                                                                                    .GroupBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
                                                                                                                    .Select(group => group.First())
                                                                                                                    .OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
                                                                                                                    .ToList();
      // An empty list is treated as a failed download, so a blank answer from the server never
      // wipes the official presets in use.
      if (presets.Count == 0)
      {
        LastRefreshFailed = true;
        LogService.Instance.Warning(LogSource, "The cloud returned no IP Tester presets, keeping the presets in use.");
        return new(false, 0, Array.Empty<IpTesterPresetRename>());
      }

      // The cache is written before the switch, so the next start without a network can use this
      // list. A failed cache write is only logged and does not stop the switch.
      WriteCloudCache(presets);
      UseOfficial(presets, IpTesterOfficialSource.Cloud);
      LastRefreshFailed = false;
      // Name conflicts are checked only after the new list is in use, because they are judged
      // against the new official names.
      var renames = ResolveNameConflicts();
      LogService.Instance.Info(LogSource, $"Loaded {presets.Count} IP Tester presets from the cloud.");
      return new(true, presets.Count, renames);
    }
    catch (OperationCanceledException)
    {
      return new(false, 0, Array.Empty<IpTesterPresetRename>());
    }
    catch (Exception exception)
    {
      LastRefreshFailed = true;
      LogService.Instance.Error(LogSource, "Failed to refresh the IP Tester presets from the cloud.", exception);
      return new(false, 0, Array.Empty<IpTesterPresetRename>());
    }
    finally
    {
      // This runs on every path, so IsRefreshing is always reset and the views are told that the
      // download has ended.
      IsRefreshing = false;
      RaiseChanged();
    }
  }

  /// <summary>
  /// Converts a preset of the cloud list into a preset of the app.
  /// </summary>
  /// <param name="preset">Preset on the server.</param>
  /// <returns>Preset of the app, or null when the preset may not be used.</returns>
  private static IpTesterPresetInfo FromCloud(CalraNo.evvera.IPTesterPreset preset)
  {
    if (string.IsNullOrWhiteSpace(preset.Name))
      return null;

    // 1: pressure, 2: vacuum, 3: both.
    var hasPressure = (preset.Mode == CalraNo.evvera.IPTesterMode.Pressure) || (preset.Mode == CalraNo.evvera.IPTesterMode.Both);
    var hasVacuum = (preset.Mode == CalraNo.evvera.IPTesterMode.Vacuum) || (preset.Mode == CalraNo.evvera.IPTesterMode.Both);
    if ((!hasPressure) && (!hasVacuum))
    {
      LogService.Instance.Warning(LogSource, $"Cloud preset '{preset.Name}' has the unknown mode {(int)preset.Mode} and is ignored.");
      return null;
    }

    // The prefix is set only when both parts are present, in the same "manufacturer:product" form
    // that FindByRdmUid builds.
    var rdmUidPrefix = (string.IsNullOrWhiteSpace(preset.RdmManufacturerId) || string.IsNullOrWhiteSpace(preset.RdmProductFilter))
                         ? null
                         : $"{preset.RdmManufacturerId.Trim()}:{preset.RdmProductFilter.Trim()}";
    return new IpTesterPresetInfo
           {
             ArticleNumber = preset.ArticleNumber?.Trim() ?? string.Empty,
             RdmUidPrefix = rdmUidPrefix,
             Name = preset.Name.Trim(),
             ExecutionInfo = preset.ExecutionInfo?.Trim() ?? string.Empty,
             ModifiedAt = preset.ModifiedAt,
             Pressure = hasPressure
                          ? new()
                            {
                              TargetValuePa = (float)Math.Abs(preset.PressureTargetValue ?? 0),
                              MaxLeakagePa = (float)Math.Abs(preset.PressureMaxLeakage ?? 0),
                              HoldTimeSeconds = (float)(preset.PressureHoldTime ?? 0),
                              TimeoutSeconds = (float)(preset.PressureTimeout ?? 0)
                            }
                          : null,
             Vacuum = hasVacuum
                        ? new()
                          {
                            TargetValuePa = -(float)Math.Abs(preset.VacuumTargetValue ?? 0),
                            MaxLeakagePa = (float)Math.Abs(preset.VacuumMaxLeakage ?? 0),
                            HoldTimeSeconds = (float)(preset.VacuumHoldTime ?? 0),
                            TimeoutSeconds = (float)(preset.VacuumTimeout ?? 0)
                          }
                        : null
           };
  }

  /// <summary>
  /// Exports the given presets as JSON, in the format the import accepts.
  /// </summary>
  /// <param name="presets">Presets to export.</param>
  public static string Export(IEnumerable<IpTesterPresetInfo> presets)
  {
    return JsonSerializer.Serialize(new ExportDocument
                                    {
                                      Format = ExportFormat,
                                      Version = 1,
                                      ExportedAt = DateTimeOffset.Now,
                                      Presets = presets.Select(preset => preset.With(preset.Name, preset.ArticleNumber, preset.RdmUidPrefix)).ToList()
                                    },
                                    writeOptions);
  }

  /// <summary>
  /// Imports presets from JSON. Presets with the same values as an existing preset of the same name
  /// are skipped, presets with different values but the same name are added under a name of their own.
  /// Invalid entries are counted and skipped.
  /// </summary>
  /// <param name="json">JSON to import.</param>
  public IpTesterPresetImportResult Import(string json)
  {
    EnsureLoaded();
    var presets = ParseImport(json, out var invalid);

    var added = 0;
    var skipped = 0;
    var renames = new List<IpTesterPresetRename>();
    foreach (var incoming in presets)
    {
      if (ValidatePreset(incoming) != null)
      {
        invalid++;
        continue;
      }

      var existing = FindOfficial(incoming.Name) ?? FindCustom(incoming.Name);
      var preset = incoming;
      if (existing != null)
      {
        // Only the test values are compared, not the names, so a re-import of an identical preset
        // is skipped.
        if (IpTesterPresetComparison.ValuesEqual(existing.ToPreset(), incoming.ToPreset()))
        {
          skipped++;
          continue;
        }

        // A clash with an official name gets the label "custom", and a clash with a custom preset
        // gets "imported".
        var renamed = MakeUniqueName(incoming.Name, IsOfficialName(incoming.Name) ? "custom" : "imported");
        renames.Add(new(incoming.Name, renamed));
        preset = incoming.With(renamed, incoming.ArticleNumber, incoming.RdmUidPrefix);
      }

      if (WriteCustom(preset))
        added++;
      else
        invalid++;
    }

    LogService.Instance.Info(LogSource, $"Imported presets: {added} added, {skipped} skipped, {invalid} invalid, {renames.Count} renamed.");
    // Views are told only when something has actually been stored.
    if (added > 0)
      RaiseChanged();
    return new(added, skipped, invalid, renames);
  }

  /// <summary>
  /// Reads an import file: the export format (an object with presets), a plain array or a single
  /// preset; anything else yields no presets. Entries which cannot be read are counted as invalid.
  /// </summary>
  /// <param name="json">JSON which has been read.</param>
  /// <param name="invalid">Number of presets which could not be read (invalid or empty).</param>
  /// <returns>Presets which could be read.</returns>
  private static List<IpTesterPresetInfo> ParseImport(string json, out int invalid)
  {
    invalid = 0;
    var presets = new List<IpTesterPresetInfo>();

    JsonArray array;
    // A document that is not valid JSON throws here, out of Import, because only per-entry errors
    // are caught below.
    var root = JsonNode.Parse(json, null, new()
                                          {
                                            CommentHandling = JsonCommentHandling.Skip,
                                            AllowTrailingCommas = true
                                          });
    switch (root)
    {
      case JsonArray list:
        array = list;
        break;
      // This case must stay before the plain object case, or an export document would be read as
      // one single preset.
      case JsonObject obj when TryGetProperty(obj, "Presets") is JsonArray list:
        array = list;
        break;
      case JsonObject obj:
        // A single preset object is wrapped in a one-element array, so all three shapes are
        // handled by the same loop.
        array = new() { obj.DeepClone() };
        break;
      default:
        return presets;
    }

    foreach (var node in array)
    {
      try
      {
        // Null entries and entries without a name count as invalid. A malformed entry only skips
        // itself, not the whole file.
        var preset = node == null ? null : JsonSerializer.Deserialize<IpTesterPresetInfo>(node, readOptions);
        if (preset != null && !string.IsNullOrWhiteSpace(preset.Name))
          presets.Add(preset.With(preset.Name.Trim(), preset.ArticleNumber, preset.RdmUidPrefix));
        else
          invalid++;
      }
      catch (JsonException)
      {
        invalid++;
      }
    }

    return presets;
  }

  /// <summary>
  /// The value of a property of a JSON object, non case sensitive.
  /// </summary>
  /// <param name="obj">JSON object.</param>
  /// <param name="name">Name of the property.</param>
  /// <returns>The value, or null.</returns>
  private static JsonNode TryGetProperty(JsonObject obj, string name) => obj.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

  /// <summary>
  /// Checks a preset so that only valid presets are stored.
  /// </summary>
  /// <param name="preset">Preset to check.</param>
  /// <returns>Error text, or null.</returns>
  private static string ValidatePreset(IpTesterPresetInfo preset)
  {
    // These are the same limits as for names typed by the user: 1 to 32 ASCII characters. The
    // execution info is allowed up to 128 ASCII characters.
    if ((preset.Name.Length > NameMaxLength) || (preset.Name.Length == 0) || !IsAscii(preset.Name))
      return "invalid name";
    if ((preset.ExecutionInfo.Length > ExecutionInfoMaxLength) || !IsAscii(preset.ExecutionInfo))
      return "invalid execution info";
    if ((preset.Pressure == null) && (preset.Vacuum == null))
      return "no stage";
    return null;
  }

  /// <summary>
  /// Makes sure the preset lists have been loaded.
  /// </summary>
  private void EnsureLoaded()
  {
    // This is the usual path once both lists have been loaded.
    if ((official != null) && (custom != null))
      return;

    // The custom list is loaded first because ResolveNameConflicts works on it. The renames found
    // at load are not reported to the caller.
    if (custom == null)
      custom = LoadCustom();

    if (official == null)
    {
      var cached = ReadCloudCache();
      // A cache that is missing, unreadable or empty falls back to the presets bundled with the
      // app.
      if (cached is { Count: > 0 })
        UseOfficial(cached, IpTesterOfficialSource.Cloud);
      else
        UseOfficial(LoadBundled(), IpTesterOfficialSource.Bundled);
      ResolveNameConflicts();
    }
  }

  /// <summary>
  /// Makes a list of official presets the one in use.
  /// </summary>
  /// <param name="presets">Official presets.</param>
  /// <param name="source">Where the presets come from.</param>
  private void UseOfficial(List<IpTesterPresetInfo> presets, IpTesterOfficialSource source)
  {
    official = presets;
    OfficialSource = source;
    // Presets without a stamp are ignored. If none has a stamp, or the list is empty, the result
    // is null.
    OfficialAsOf = presets.Select(preset => preset.ModifiedAt).Max();
  }

  /// <summary>
  /// An official preset may have been released under the name of a custom preset. Such custom
  /// presets step aside and are renamed.
  /// </summary>
  private List<IpTesterPresetRename> ResolveNameConflicts()
  {
    var renames = new List<IpTesterPresetRename>();
    // The loop works on a copy because RemoveCustom and WriteCustom change the dictionary.
    foreach (var (name, entry) in custom.ToList())
    {
      if (!IsOfficialName(name))
        continue;

      var renamed = MakeUniqueName(name, "custom");
      // The renamed preset is written before the old entry and its file are removed, so a failed
      // write leaves the old preset in place.
      if (WriteCustom(entry.Preset.With(renamed, entry.Preset.ArticleNumber, entry.Preset.RdmUidPrefix)))
      {
        RemoveCustom(name);
        renames.Add(new(name, renamed));
        LogService.Instance.Info(LogSource, $"Custom preset '{name}' was renamed to '{renamed}', BELRITO released a preset of that name.");
      }
    }

    return renames;
  }

  /// <summary>
  /// Writes a custom preset to its own file. A custom preset of the same name is replaced; if the
  /// file name is already used by another custom preset, a numbered file name is taken.
  /// </summary>
  /// <param name="preset">Preset to store.</param>
  /// <returns>True on success.</returns>
  private bool WriteCustom(IpTesterPresetInfo preset)
  {
    try
    {
      Directory.CreateDirectory(UserPresetFolder);
      // The stored preset of the same name is kept until the new file is in place, so a failed
      // write leaves it intact. An overwrite reuses its file instead of getting a numbered one.
      custom.TryGetValue(preset.Name.Trim(), out var previous);

      var filePath = previous.FilePath ?? Path.Combine(UserPresetFolder, ToFileName(preset.Name));
      // Two preset names can map to the same file name, for example "A/B" and "A_B" both become
      // "A_B.json" where '/' is invalid. The next free numbered name is then taken ("A_B_2.json",
      // "A_B_3.json", ...), compared without case to match case-insensitive file systems.
      for (var counter = 2; (previous.FilePath == null) && custom.Values.Any(entry => string.Equals(entry.FilePath, filePath, StringComparison.OrdinalIgnoreCase)); counter++)
        filePath = Path.Combine(UserPresetFolder, $"{Path.GetFileNameWithoutExtension(ToFileName(preset.Name))}_{counter}.json");

      var tempPath = filePath + ".tmp";
      File.WriteAllText(tempPath, JsonSerializer.Serialize(preset, writeOptions));
      File.Move(tempPath, filePath, true);
      custom.Remove(preset.Name.Trim());
      custom[preset.Name] = (preset, filePath);
      return true;
    }
    catch (Exception exception)
    {
      LogService.Instance.Error(LogSource, $"Failed to save custom preset '{preset.Name}'.", exception);
      return false;
    }
  }

  /// <summary>
  /// Removes a custom preset including its file.
  /// </summary>
  /// <param name="name">Name of the preset.</param>
  /// <returns>True when the preset existed.</returns>
  private bool RemoveCustom(string name)
  {
    // Names are trimmed and matched without case, the same way they are keyed when loaded.
    if (!custom.TryGetValue(name.Trim(), out var entry))
      return false;

    try
    {
      if (File.Exists(entry.FilePath))
        File.Delete(entry.FilePath);
      // The entry is dropped only after its file is gone. If the delete throws, the preset stays
      // listed and false is returned.
      custom.Remove(name.Trim());
      return true;
    }
    catch (Exception exception)
    {
      LogService.Instance.Error(LogSource, $"Failed to delete custom preset '{name}'.", exception);
      return false;
    }
  }

  /// <summary>
  /// Tells every view which is bound to the presets that they have changed.
  /// </summary>
  private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

  /// <summary>
  /// The file name of a preset, derived from the preset name.
  /// </summary>
  /// <param name="name">Preset name.</param>
  private static string ToFileName(string name)
  {
    var invalidCharacters = Path.GetInvalidFileNameChars();
    // Characters which the platform does not allow in file names are replaced by '_'.
    var fileName = new string(name.Select(character => invalidCharacters.Contains(character) ? '_' : character).ToArray());
    return fileName.Trim() + ".json";
  }

  /// <summary>
  /// True when the text only contains ASCII characters.
  /// </summary>
  /// <param name="text">Text to check.</param>
  private static bool IsAscii(string text) => text.All(character => character <= 127);

  /// <summary>
  /// Loads the user presets from their own files.
  /// </summary>
  /// <returns>Presets by name with the path of their file.</returns>
  private static Dictionary<string, (IpTesterPresetInfo Preset, string FilePath)> LoadCustom()
  {
    // Names are matched without case. If two files hold the same name, the file enumerated last
    // wins.
    var presets = new Dictionary<string, (IpTesterPresetInfo Preset, string FilePath)>(StringComparer.OrdinalIgnoreCase);
    try
    {
      if (!Directory.Exists(UserPresetFolder))
        return presets;
      foreach (var filePath in Directory.EnumerateFiles(UserPresetFolder, "*.json"))
      {
        try
        {
          var preset = JsonSerializer.Deserialize<IpTesterPresetInfo>(File.ReadAllText(filePath), readOptions);
          if (preset != null && !string.IsNullOrWhiteSpace(preset.Name))
            presets[preset.Name.Trim()] = (preset, filePath);
          else
            LogService.Instance.Warning(LogSource, $"Custom preset '{Path.GetFileName(filePath)}' is empty or invalid.");
        }
        catch (Exception exception)
        {
          LogService.Instance.Warning(LogSource, $"Failed to read custom preset '{Path.GetFileName(filePath)}': {exception.Message}");
        }
      }
    }
    catch (Exception exception)
    {
      LogService.Instance.Error(LogSource, "Failed to enumerate the custom IP Tester presets.", exception);
    }

    LogService.Instance.Info(LogSource, $"Loaded {presets.Count} custom IP Tester presets.");
    return presets;
  }

  /// <summary>
  /// Reads the last list downloaded from the cloud.
  /// </summary>
  /// <returns>Cached presets, or null when there is no usable cache.</returns>
  private static List<IpTesterPresetInfo> ReadCloudCache()
  {
    try
    {
      if (!File.Exists(CloudCachePath))
        return null;
      var cache = JsonSerializer.Deserialize<CloudCache>(File.ReadAllText(CloudCachePath), readOptions);
      // Entries without a name are dropped. A list left empty makes the caller fall back to the
      // bundled presets.
      var presets = cache?.Presets.Where(preset => !string.IsNullOrWhiteSpace(preset.Name)).ToList();
      if (presets is { Count: > 0 })
        LogService.Instance.Info(LogSource, $"Loaded {presets.Count} IP Tester presets from the cloud cache ({cache.FetchedAt:g}).");
      return presets;
    }
    catch (Exception exception)
    {
      LogService.Instance.Warning(LogSource, $"Failed to read the IP Tester preset cache: {exception.Message}");
      return null;
    }
  }

  /// <summary>
  /// Remembers the official presets of the cloud for the next start of the app.
  /// </summary>
  /// <param name="presets">Presets to remember.</param>
  private static void WriteCloudCache(List<IpTesterPresetInfo> presets)
  {
    try
    {
      var cache = new CloudCache { FetchedAt = DateTimeOffset.Now, Presets = presets };
      File.WriteAllText(CloudCachePath, JsonSerializer.Serialize(cache, writeOptions));
    }
    catch (Exception exception)
    {
      LogService.Instance.Warning(LogSource, $"Failed to write the IP Tester preset cache: {exception.Message}");
    }
  }

  /// <summary>
  /// Loads the official presets which ship with the app, sorted by name.
  /// </summary>
  /// <returns>Presets.</returns>
  private static List<IpTesterPresetInfo> LoadBundled()
  {
    var presets = new List<IpTesterPresetInfo>();
    try
    {
      foreach (var assetUri in AssetLoader.GetAssets(new(BundledFolder), null))
      {
        if (!assetUri.AbsolutePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
          continue;
        try
        {
          using var stream = AssetLoader.Open(assetUri);
          var preset = JsonSerializer.Deserialize<IpTesterPresetInfo>(stream, readOptions);
          if (preset != null && !string.IsNullOrWhiteSpace(preset.Name))
            presets.Add(preset);
          else
            LogService.Instance.Warning(LogSource, $"Preset '{Path.GetFileName(assetUri.AbsolutePath)}' is empty or invalid.");
        }
        catch (Exception exception)
        {
          LogService.Instance.Warning(LogSource, $"Failed to read preset '{Path.GetFileName(assetUri.AbsolutePath)}': {exception.Message}");
        }
      }
    }
    catch (Exception exception)
    {
      LogService.Instance.Error(LogSource, "Failed to enumerate the bundled IP Tester presets.", exception);
    }

    // The asset order is not defined, so the list is sorted here to match the name order of the
    // cloud list.
    presets.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
    LogService.Instance.Info(LogSource, $"Loaded {presets.Count} bundled IP Tester presets.");
    return presets;
  }

  // The JSON written when the presets are exported; the version allows later versions to read the format.
  private sealed class ExportDocument
  {
    // Format ID (see ExportFormat).
    public string Format { get; init; } = ExportFormat;

    // Format version.
    public int Version { get; init; }

    // When the file has been exported.
    public DateTimeOffset ExportedAt { get; init; }

    // The presets.
    public List<IpTesterPresetInfo> Presets { get; init; } = new();
  }

  // The official presets as they have been downloaded from the cloud.
  private sealed class CloudCache
  {
    // When the presets have been downloaded.
    public DateTimeOffset FetchedAt { get; init; }

    // The presets.
    public List<IpTesterPresetInfo> Presets { get; init; } = new();
  }
}
