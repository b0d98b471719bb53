using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CytaVex.Apps.MVVM.Controls.ViewModels;
using CytaVex.Apps.MVVM.Controls.Views;
using CytaVex.Apps.MVVM.Services.Localization;

namespace CytaVex.Apps.MVVM.Services.Logging;

/// <summary>
/// Last-resort handlers: a crash in a release build is useless without a record.
/// The user sees a dialog, the log keeps the stack trace.
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// Exceptions raised back to back, e.g. from a render loop, must not open
    /// one window after another: the app would become unusable.
    /// </summary>
    private static int _reporting;

    public static string CrashDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CytaVex", "crashes");

    public static void Initialize()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Report(e.ExceptionObject as Exception, "AppDomain", showDialog: !e.IsTerminating);

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Marked observed so the runtime's default escalation policy does not tear the process
            // down.
            e.SetObserved();
            Report(e.Exception, "UnobservedTask", showDialog: false);
        };

        // ReactiveCommand forwards exceptions here instead of crashing the thread.
        ReactiveUI.RxApp.DefaultExceptionHandler = System.Reactive.Observer.Create<Exception>(ex =>
            Report(ex, "ReactiveCommand", showDialog: true));
    }

    /// <summary>Writes a .log crash file and surfaces the error to the user.</summary>
    public static string? Report(Exception? exception, string source, bool showDialog)
    {
        // A non-Exception object thrown from the AppDomain handler arrives here as null and is
        // ignored.
        if (exception is null) return null;

        string? reportPath = null;
        try
        {
            Directory.CreateDirectory(CrashDirectory);
            // Millisecond timestamps keep reports a few moments apart in separate files.
            reportPath = Path.Combine(CrashDirectory, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");

            File.WriteAllText(reportPath, $"Time      : {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                                          $"Source    : {source}\n" +
                                          $"App       : {typeof(CrashReporter).Assembly.GetName().Version}\n" +
                                          $"OS        : {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})\n" +
                                          $"Runtime   : {RuntimeInformation.FrameworkDescription}\n" +
                                          $"Exception : {exception.GetType().FullName}\n" +
                                          $"Message   : {exception.Message}\n\n" + exception);
        }
        catch
        {
            // The crash file is best-effort, the dialog below still runs.
        }

        try
        {
            // Logged after the file is written, so the log line can name the report path.
            AppLog.Error(exception, "Unhandled exception from {Source}; report: {ReportPath}", source, reportPath ?? "unavailable");
        }
        catch
        {
        }

        if (showDialog)
            ShowDialogSafe(exception, reportPath);

        return reportPath;
    }

    private static void ShowDialogSafe(Exception exception, string? reportPath)
    {
        // Only one dialog at a time; reports that come in while one is open still get a file and a
        // log entry but no window.
        if (Interlocked.Exchange(ref _reporting, 1) == 1)
            return;

        try
        {
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // Before the main window exists, or outside a desktop lifetime, no dialog is
                    // shown and the flag is released in finally.
                    if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } mainWindow })
                        return;

                    var message = LanguageLocalizer.Instance["UnexpectedErrorOccured"];
                    if (reportPath is not null)
                        message += "\n" + reportPath;

                    var window = new AlertWindow { DataContext = new AlertWindowViewModel(message + "\n\n" + exception.Message) };
                    await window.ShowDialog(mainWindow);
                }
                catch
                {
                    // No UI to notify with; the crash report file is the fallback.
                }
                finally
                {
                    Interlocked.Exchange(ref _reporting, 0);
                }
            });
        }
        catch
        {
            // Reached only if Post throws, because then the finally inside the callback would
            // never run to release the flag.
            Interlocked.Exchange(ref _reporting, 0);
        }
    }
}
