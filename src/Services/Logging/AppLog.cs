using Serilog;
using Serilog.Events;

namespace CytaVex.Apps.MVVM.Services.Logging;

/// <summary>
/// Where the workstation keeps its own log, under the user profile.
/// </summary>
public static class AppLog
{
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CytaVex", "logs");

    private static bool _initialized;

    /// <summary>
    /// Safe to call before Serilog is configured: <see cref="Log.Logger"/>
    /// falls back to a silent logger until <see cref="Initialize"/> runs,
    /// so failures inside view models never depend on start-up order.
    /// </summary>
    public static ILogger Logger => Log.Logger;

    public static void Initialize()
    {
        // Repeat calls do nothing until CloseAndFlush resets the flag; a failed first try leaves
        // it unset, so a later call tries again.
        if (_initialized) return;

        try
        {
            Directory.CreateDirectory(LogDirectory);

            // Information is the floor, so AppLog.Debug calls are dropped by this configuration.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                // EF Core logs every statement at information level.
                .MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Warning)
                .MinimumLevel.Override("System", LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .WriteTo.File(
                    Path.Combine(LogDirectory, "cytavex-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 10 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            _initialized = true;
        }
        catch
        {
            // Logging must never become the reason the app fails to start.
        }
    }

    public static void CloseAndFlush()
    {
        try
        {
            Log.CloseAndFlush();
        }
        catch
        {
        }
        finally
        {
            // Reset even when flushing throws, so Initialize can configure logging again.
            _initialized = false;
        }
    }

    public static void Debug(string messageTemplate, params object[] propertyValues)
        => Logger.Debug(messageTemplate, propertyValues);

    public static void Information(string messageTemplate, params object[] propertyValues)
        => Logger.Information(messageTemplate, propertyValues);

    public static void Warning(string messageTemplate, params object[] propertyValues)
        => Logger.Warning(messageTemplate, propertyValues);

    public static void Warning(Exception exception, string messageTemplate, params object[] propertyValues)
        => Logger.Warning(exception, messageTemplate, propertyValues);

    public static void Error(string messageTemplate, params object[] propertyValues)
        => Logger.Error(messageTemplate, propertyValues);

    public static void Error(Exception exception, string messageTemplate, params object[] propertyValues)
        => Logger.Error(exception, messageTemplate, propertyValues);

    public static void Fatal(Exception exception, string messageTemplate, params object[] propertyValues)
        => Logger.Fatal(exception, messageTemplate, propertyValues);

    public static ILogger ForContext<T>() => Logger.ForContext<T>();
}
