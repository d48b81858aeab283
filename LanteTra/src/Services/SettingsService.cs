using System.Diagnostics;
using System.Text.Json;
using LanteTra.Models.AutoUpdate;
using LanteTra.Models.IpTester;

namespace LanteTra.Services;

/// <summary>
/// The user's settings, stored as JSON in <see cref="SettingsService.LocalStorageFolder"/>.
/// </summary>
public sealed class AppSettings
{
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public int? WindowPositionX { get; set; }
    public int? WindowPositionY { get; set; }
    public bool WindowMaximized { get; set; }

    public bool EulaAccepted { get; set; }

    /// <summary>Null until the user chose; LogService then uses its default.</summary>
    public bool? LoggingEnabled { get; set; }

    public bool DemoModeEnabled { get; set; }
    public bool IpTesterDemoModeEnabled { get; set; }
    public IpTesterManualParameters? IpTesterManualParameters { get; set; }

    public string? NetworkInterfaceName { get; set; }
    public string? NetworkInterfaceAddress { get; set; }
    public bool NetworkInterfaceSelectionMade { get; set; }

    public bool KeepAliveEnabled { get; set; } = true;
    public int KeepAliveIntervalMs { get; set; } = 600;
    public int KeepAliveFailureThreshold { get; set; } = 2;

    public bool OverwriteInterPacketDelayTime { get; set; }
    public int InterPacketDelayTimeMs { get; set; }
    public int MaxFirmwareUploadsTotal { get; set; } = 4;

    public List<AutoUpdateJob> AutoUpdateJobs { get; set; } = [];
}

/// <summary>
/// Loads the settings file once and writes it back on <see cref="Save"/>. The folder is a per-user
/// application data folder; the environment variable LANTETRA_DATA_DIR replaces it.
/// </summary>
public sealed class SettingsService
{
    private const string FileName = "settings.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _sync = new();

    public static SettingsService Instance { get; } = new();

    private SettingsService()
    {
        LocalStorageFolder = Environment.GetEnvironmentVariable("LANTETRA_DATA_DIR") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "LanteTra");
        Directory.CreateDirectory(LocalStorageFolder);
        Settings = Load();
    }

    /// <summary>Folder for everything the app stores: settings, templates, caches, firmware copies.</summary>
    public string LocalStorageFolder { get; }

    public AppSettings Settings { get; private set; }

    private string FilePath => Path.Combine(LocalStorageFolder, FileName);

    /// <summary>
    /// A missing or unreadable file gives the defaults. LogService reads these settings, so
    /// nothing here logs through it.
    /// </summary>
    private AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Settings file '{FilePath}' could not be read, defaults are used: {ex.Message}");
        }

        return new AppSettings();
    }

    /// <summary>Writes the settings through a temporary file, so a failed write keeps the old file.</summary>
    public void Save()
    {
        try
        {
            lock (_sync)
            {
                var temporary = FilePath + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(Settings, JsonOptions));
                File.Move(temporary, FilePath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("Settings", "Saving the settings failed.", ex);
        }
    }

    /// <summary>
    /// Back to the defaults, keeping the automatic update jobs and the EULA acceptance.
    /// </summary>
    public void ResetToDefaults()
    {
        Settings = new AppSettings
        {
            AutoUpdateJobs = Settings.AutoUpdateJobs,
            EulaAccepted = Settings.EulaAccepted
        };
        Save();
    }
}
