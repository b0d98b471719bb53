using Avalonia;
using Avalonia.ReactiveUI;

namespace Platform.UI.Example;

internal static class Program
{
    /// <summary>The first argument, if any, names the language ("en" or "fr").</summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace()
        .UseReactiveUI();
}
