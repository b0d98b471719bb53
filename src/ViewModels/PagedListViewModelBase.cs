using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Realtime;

namespace CytaVex.Apps.MVVM.ViewModels;

/// <summary>
/// Shared plumbing for the list screens that page through the search API.
/// Each derived VM owns its own search criteria and supplies one hook - how to
/// fetch a page; everything else (page size, page navigation, pagination text,
/// debounced refresh on other users' writes) lives here once instead of being
/// copy-pasted in every list.
/// </summary>
public abstract class PagedListViewModelBase : LazyLoadedViewModelBase
{
    /// <summary>
    /// Order matters here: the default and the persisted page size are assigned before the
    /// page-size subscription attaches, so neither of them saves settings or reloads.
    /// </summary>
    protected PagedListViewModelBase()
    {
        PageSizeOptions = [12, 25, 50, 100];
        SelectedPageSize = 12;
        // Pages are 1-based; PageSkipCount and the navigation flags depend on that.
        CurrentPage = 1;

        NextPageCommand = ReactiveCommand.CreateFromTask(NextPageAsync);
        PreviousPageCommand = ReactiveCommand.CreateFromTask(PreviousPageAsync);

        // WhenAnyValue emits once on attach and then on every change to either value, so the
        // navigation flags and footer text are set from the start and never lag behind the
        // counters.
        this.WhenAnyValue(x => x.CurrentPage, x => x.TotalPages)
            .Subscribe(_ =>
            {
                UpdatePageNavigationStatus();
                PaginationText = LanguageLocalizer.Instance.PageOfPages(CurrentPage, TotalPages);
            });

        // Start from the persisted default page size only when it is one of
        // this list's own options; any other persisted value is ignored and
        // the list keeps its own default of 12.
        int configuredPageSize = AppSettingsManager.Instance.Settings.DefaultPageSize;
        if (PageSizeOptions.AsSpan().Contains(configuredPageSize))
        {
            SelectedPageSize = configuredPageSize;
        }

        // Persists a changed page size as the new global default before
        // reloading. Skip(1) ignores the emission raised when the subscription
        // attaches, so opening a screen neither saves nor reloads for nothing.
        this.WhenAnyValue(x => x.SelectedPageSize)
            .Skip(1)
            .Subscribe(size =>
            {
                if (AppSettingsManager.Instance.Settings.DefaultPageSize != size)
                {
                    AppSettingsManager.Instance.Settings.DefaultPageSize = size;
                    AppSettingsManager.Instance.SaveSettings();
                }

                // The old page number can exceed the new page count, so paging restarts at the
                // first page. For example, page 5 at 12 rows per page starts at row 48, which may
                // not exist at 100 per page.
                CurrentPage = 1;
                // Fire-and-forget is acceptable here because ReloadPageAsync catches and reports
                // load failures itself.
                _ = ReloadPageAsync();
            });
    }

    // For the page-size dropdown - immediate, no debouncing
    public int[] PageSizeOptions { get; }

    [Reactive]
    public int SelectedPageSize { get; set; }

    protected int PageSize => SelectedPageSize;

    [Reactive]
    public int CurrentPage { get; set; }

    [Reactive]
    public int TotalPages { get; set; }

    [Reactive]
    public int OverAllCount { get; set; }

    [Reactive]
    public bool HasAnyResult { get; set; }

    [Reactive]
    public bool CanGoToNextPage { get; set; }

    [Reactive]
    public bool CanGoToPreviousPage { get; set; }

    /// <summary>"X of Y" pagination footer text, localized per user language.</summary>
    [Reactive]
    public string PaginationText { get; set; }

    [Reactive]
    public string TotalItems { get; set; }

    public ReactiveCommand<Unit, Unit> NextPageCommand { get; }

    public ReactiveCommand<Unit, Unit> PreviousPageCommand { get; }

    /// <summary>Offset of the current page within the result set, for <c>LoadPageAsync</c>'s search window.</summary>
    protected int PageSkipCount => (CurrentPage - 1) * PageSize;

    /// <inheritdoc/>
    protected override Task OnLoadAsync() => LoadPageAsync();

    /// <summary>
    /// Fetches the current page using the current page-size and search criteria.
    /// Implementations drive search and call <see cref="UpdatePagingTotals"/> only
    /// after the response has been committed to the list.
    /// </summary>
    protected abstract Task LoadPageAsync();

    protected void UpdatePageNavigationStatus()
    {
        // With no results TotalPages is 0, so both flags end up false on page 1.
        CanGoToNextPage = CurrentPage < TotalPages;
        CanGoToPreviousPage = CurrentPage > 1;
    }

    /// <summary>
    /// Updates the pagination counters (displayed count, page count, item-count label,
    /// navigation status) together for a fetched page. <paramref name="loadedCount"/>
    /// is the number of rows that page actually contained: when it comes back empty
    /// against a positive <paramref name="overAllCount"/>, the current page no longer
    /// exists (the data shrank since it was computed), so the list steps back to the
    /// last page that still has rows.
    /// </summary>
    protected void UpdatePagingTotals(int overAllCount, int loadedCount)
    {
        OverAllCount = overAllCount;
        HasAnyResult = overAllCount > 0;
        // For example, 30 rows at 12 per page gives ceiling(2.5) = 3 pages, and 0 rows gives 0
        // pages.
        TotalPages = (int)Math.Ceiling((double)OverAllCount / PageSize);
        TotalItems = LanguageLocalizer.Instance.ShowingResultOfResults(loadedCount, OverAllCount);
        UpdatePageNavigationStatus();

        // CurrentPage > 1 is required: an empty first page has no earlier page to fall back to.
        if (loadedCount == 0 && overAllCount > 0 && CurrentPage > 1)
        {
            _ = StepBackAsync();
        }
    }

    /// <summary>
    /// Guards <see cref="StepBackAsync"/> against re-entrancy: the step back reloads
    /// the list, and that load reports its totals through
    /// <see cref="UpdatePagingTotals"/> again.
    /// </summary>
    private bool _isSteppingBack;
    private async Task StepBackAsync()
    {
        if (_isSteppingBack) return;
        _isSteppingBack = true;
        try
        {
            // TotalPages has already been recomputed from the new count. For example, 25 rows at
            // 12 per page is 3 pages, so an empty page 5 jumps to page 3. Max keeps the page at 1
            // or above.
            CurrentPage = Math.Max(1, TotalPages);
            await ReloadPageAsync();
        }
        finally
        {
            _isSteppingBack = false;
        }
    }

    private async Task NextPageAsync()
    {
        // The command has no canExecute observable, so this check is what stops paging past either
        // end.
        if (!CanGoToNextPage)
        {
            return;
        }

        CurrentPage++;
        await ReloadPageAsync();
    }

    private async Task PreviousPageAsync()
    {
        if (!CanGoToPreviousPage)
        {
            return;
        }

        CurrentPage--;
        await ReloadPageAsync();
    }

    /// <summary>
    /// The finally block guarantees Loaded(true) runs even when both the load and the failure
    /// report throw.
    /// </summary>
    private async Task ReloadPageAsync()
    {
        Loaded(false);
        try
        {
            await LoadPageAsync();
        }
        catch (Exception ex)
        {
            await ReportLoadFailureAsync(ex);
        }
        finally
        {
            Loaded(true);
        }
    }

    protected override void OnSomeoneElseWrote(IReadOnlyList<EntityChange> changes)
    {
        if (!IsLoaded)
        {
            return;
        }
        if (!IsOnScreen)
        {
            return;
        }
        // The key is the screen type and the debouncer is shared, so a burst of changes for this
        // type collapses into one reload per 400 ms window.
        RefreshDebouncer.Trigger(GetType(), _ => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Re-check on the UI thread, where the value is actually safe to
            // read: the off-thread check above is only a first filter.
            if (!IsOnScreen)
            {
                return;
            }
            try
            {
                // This calls LoadPageAsync directly rather than ReloadPageAsync. A background
                // refresh therefore skips the Loaded bracketing and only logs a failure instead of
                // reporting it.
                await LoadPageAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warning(ex, "Realtime refresh of {Page} failed.", GetType().Name);
            }
        }));
    }
}
