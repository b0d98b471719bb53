using System.Reflection;

namespace CytaVex.Apps.Services;

public static class AppVersion
{
    /// <summary>The application's version as numbers only, e.g. "1.4.2".</summary>
    public static string Numeric =>
        (Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";
}
