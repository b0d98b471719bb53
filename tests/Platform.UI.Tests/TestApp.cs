using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Localization;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(Platform.UI.Tests.TestApp))]
// The library keeps process-wide state (services, sliding content, settings), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Platform.UI.Tests;

/// <summary>The headless host of the tests: the themes a host application loads, and English texts.</summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .WithInterFont()
        .UseReactiveUI();

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new System.Uri("avares://Platform.UI.Tests/"))
        {
            Source = new System.Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml"),
        });
        Styles.Add(new StyleInclude(new System.Uri("avares://Platform.UI.Tests/"))
        {
            Source = new System.Uri("avares://Platform.UI/Themes/Theme.axaml"),
        });
        LanguageLocalizer.Instance.LoadLanguage("en");
    }

    /// <summary>Hands the library a service provider holding the given services, as a host does.</summary>
    public static void UseServices(System.Action<IServiceCollection> register)
    {
        var services = new ServiceCollection();
        register(services);
        ApplicationServiceProvider.ServiceProvider = services.BuildServiceProvider();
    }

    /// <summary>A left click with pointer events at the middle of <paramref name="control"/>, as a user clicks.</summary>
    public static void Click(Window window, Control control)
    {
        var center = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Makes an object, lets it go and collects garbage; the reference says whether it survived.</summary>
    public static WeakReference Collected(Func<object> make)
    {
        var reference = new Func<WeakReference>(() => new WeakReference(make()))();
        for (var i = 0; i < 3; i++)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        return reference;
    }
}
