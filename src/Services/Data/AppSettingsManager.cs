using System;
using System.IO;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Settings;
using Newtonsoft.Json;

namespace CytaVex.Apps.MVVM.Services.Data;

/// <summary>Loads and saves <see cref="AppSettings"/> in a file under the user profile, beside the logs.</summary>
public class AppSettingsManager
{
    public static string SettingsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CytaVex", "settings.json");

    public static AppSettingsManager Instance { get; } = new();

    /// <summary>Reads the saved settings; a missing or unreadable file gives the defaults.</summary>
    public AppSettingsManager()
    {
        try
        {
            if (File.Exists(SettingsPath))
                Settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsPath));
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Settings unreadable at {Path}; defaults apply.", SettingsPath);
        }
        Settings ??= new AppSettings();
    }

    public AppSettings Settings { get; }

    public void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(Settings, Formatting.Indented));
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Settings not saved to {Path}.", SettingsPath);
        }
    }
}
