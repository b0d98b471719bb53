using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CytaVex.Apps.MVVM.Controls.Ai;
using CytaVex.Apps.MVVM.Controls.ViewModels;
using CytaVex.Apps.MVVM.Controls.Views;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using ReactiveUI;
using Splat;

namespace Platform.UI.Example;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        AppLog.Initialize();
        CrashReporter.Initialize();
        LanguageLocalizer.Instance.LoadLanguage(desktop.Args is [var language, ..] ? language : "en");

        // The views of the library's sliding panels, found from their view models.
        Locator.CurrentMutable.Register(() => new AiActionPanelView(), typeof(IViewFor<AiActionPanelViewModel>));
        Locator.CurrentMutable.Register(() => new CompanyDocumentPickerView(), typeof(IViewFor<CompanyDocumentPickerViewModel>));
        Locator.CurrentMutable.Register(() => new AddEditDocumentView(), typeof(IViewFor<AddEditDocumentViewModel>));

        // Signed in and connected before any screen is built, so screens find the bus.
        await ExampleServices.StartAsync();

        desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
        desktop.MainWindow.Show();
    }
}
