/*
 * Loads, creates and saves the application's settings as one JSON file in the application
 * directory. LoadOrCreate reads the file, hands each stored module settings object to its module,
 * and then adds the current settings of any module missing from the file. If anything fails, it
 * builds new settings from the modules' current settings instead. Either way it saves at once and
 * then calls Initialize, which saves again after later changes to any settings-valued property.
 * Modules must already be registered in CModules, and ICApplication.Instance must exist before
 * this type's static fields are initialized.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Text;
using Core.Ext;
using Core.Serializer.Json;
using Newtonsoft.Json;
using NewtonsoftJson = Newtonsoft.Json;
namespace Core;

public class CApplicationSettings : CObject
{
    protected static string Filename = "Settings.json";
    /// <summary>
    /// Computed once, when the type is initialized, from the application's AppDirectory; later
    /// changes to ShortName do not move the file.
    /// </summary>
    protected static string FilePath = Path.Combine(ICApplication.Instance.AppDirectory, Filename);

    public static T LoadOrCreate<T>(string? name = null) where T : CApplicationSettings, new()
    {
        T settings;

        // Any exception here falls back to new settings. This covers a missing file, bad JSON, a
        // failed cast to T, or a failure while distributing module settings.
        try
        {
            using (var reader = new StreamReader(FilePath))
            {
                var serializer = new JSerializer();
                settings = (T)serializer.Read(reader, typeof(T));

                settings.DistributeModuleSettings();
                settings.EnsureMissingModuleSettings();
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            Log.Write("Could not load settings from " + Filename + ". Creating new settings.");
            // The name argument is only applied to new settings; settings read from the file keep
            // their stored name.
            settings = CObject.Create<T>();
            if (name != null)
            {
                settings.Name = name;
            }
            settings.RetrieveModuleSettings();
        }

        // Runs on both paths, so a missing or unreadable file is replaced with the current content
        // before Initialize subscribes.
        settings.Save();

        settings.Initialize();

        return settings;
    }

    public CApplicationSettings() : base("Application Settings")
    {

    }

    internal void Initialize()
    {
        // Only properties whose declared value type derives from Settings are watched, and each
        // subscription is disposed with Disposables.
        foreach (var p in Properties.Items.Where(p => typeof(Settings).IsAssignableFrom(p.ValueType)))
        {
            if (p.Value is Settings s)
            {
                // Changes pass through ThrottleProperties with a 400 ms window before each Save.
                s.Changed.ThrottleProperties(TimeSpan.FromMilliseconds(400)).Subscribe(_ =>
                {
                    Save();
                }).DisposeWith(Disposables);
            }
        }
    }

    internal void DistributeModuleSettings()
    {
        // Properties declared as ModuleSettings are matched to the first module whose SettingsType
        // equals the stored object's exact runtime type. A stored object that no module claims
        // stays in this object only.
        foreach (var p in Properties.Items.Where(p => typeof(ModuleSettings).IsAssignableFrom(p.ValueType)))
        {
            if (p.Value is Settings s)
            {
                var module = CModules.Modules.Where(m => m.SettingsType == s.GetType()).FirstOrDefault();
                if (module != null)
                {
                    module.Settings = s;
                }
            }
        }
    }

    internal void RetrieveModuleSettings()
    {
        foreach (var module in CModules.Modules)
        {
            var s = module.Settings;
            // Modules with no settings, or with settings that have no properties, are left out;
            // each one kept becomes a property named after its settings' Name.
            if (s != null && s.Properties.Count > 0)
            {
                this.SetOrCreateProperty(s.Name, s);
            }
        }
    }

    internal void EnsureMissingModuleSettings()
    {
        foreach (var m in CModules.Modules)
        {
            if (m.Settings == null)
            {
                continue;
            }
            if (m.Settings.Properties.Count == 0)
            {
                continue;
            }
            // A module whose settings type appears as no property's exact value type gets a
            // warning, and its current settings are added; a null SettingsType counts as missing.
            if (m.SettingsType == null || !Properties.Items.Any(p => p.ValueType == m.SettingsType))
            {
                Log.Warning($"Settings for module '{m.GetType().Name}' not found in {Filename}. Using defaults.");
                this.SetOrCreateProperty(m.Settings.Name, m.Settings);
            }
        }
    }

    public void Save()
    {
        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // FileMode.Create truncates an existing file, and FileShare.ReadWrite lets other handles
        // read or write it while this one is open.
        using (var fileStream = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        using (var writer = new StreamWriter(fileStream, Encoding.UTF8) { AutoFlush = true })
        {
            var serializer = new JSerializer();
            serializer.Write(writer, GetType(), this);
        }
    }
}
