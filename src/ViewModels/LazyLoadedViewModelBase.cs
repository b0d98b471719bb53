using System;
using System.Threading.Tasks;
using ReactiveUI;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.MVVM.ViewModels.Interfaces;

namespace CytaVex.Apps.MVVM.ViewModels;

/// <summary>
/// Base of the screens that load their data once they are built: <see cref="BeginLoading"/> runs
/// <see cref="OnLoadAsync"/> once and marks the screen loaded when it returns, failed or not.
/// </summary>
public abstract class LazyLoadedViewModelBase : ViewModelBase, ILazyLoaderViewModel
{
    private bool _isLoaded;

    public bool IsLoaded
    {
        get => _isLoaded;
        private set => this.RaiseAndSetIfChanged(ref _isLoaded, value);
    }

    public event EventHandler LoadedEvent;

    /// <summary>The screen's own load; the base loads nothing.</summary>
    protected virtual Task OnLoadAsync() => Task.CompletedTask;

    /// <summary>
    /// Starts the lazy-load cycle. Called last in a constructor, once every command and
    /// subscription exists. A failing load is reported on the screen, never thrown into the UI.
    /// </summary>
    protected void BeginLoading() => _ = LoadCycleAsync();

    private async Task LoadCycleAsync()
    {
        try
        {
            await OnLoadAsync();
        }
        catch (Exception ex)
        {
            await ReportLoadFailureAsync(ex);
        }
        Loaded(true);
    }

    /// <summary>False before a reload, true after it.</summary>
    protected void Loaded(bool isLoaded)
    {
        IsLoaded = isLoaded;
        LoadedEvent?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Logs a load failure and shows it in the screen's load-error bar.</summary>
    protected Task ReportLoadFailureAsync(Exception exception)
    {
        AppLog.Error(exception, "Loading {Screen} failed.", GetType().Name);
        // The message doubles as a localization key, as elsewhere in the screens.
        DisplayLoadError(LanguageLocalizer.Instance[exception.Message]);
        return Task.CompletedTask;
    }
}
