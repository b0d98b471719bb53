namespace CytaVex.Settings;

/// <summary>The workstation's own settings, kept by AppSettingsManager.</summary>
public class AppSettings
{
    /// <summary>The page size of every list, as the user last picked it.</summary>
    public int DefaultPageSize { get; set; } = 12;
}
