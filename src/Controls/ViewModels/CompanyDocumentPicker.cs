/*
 * Lists the company documents tied to one subject key in a sliding pane and prints the one the
 * user picks. The static opener builds the view model through the service provider, passing the
 * key and a print callback. Loading goes through the base class's lazy-load hook into LoadAsync,
 * which fetches rows from a per-call document service and swaps in a fresh collection. Choosing a
 * row hands its key to the callback and closes the pane only if printing succeeds.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Print.Documents;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Unit = System.Reactive.Unit;

namespace CytaVex.Apps.MVVM.Controls.ViewModels;

/// <summary>
/// Picker of company documents for a subject key. The rows are fetched from the company document service on
/// each load; choosing one runs the print action with the row's key and closes the pane.
/// </summary>
public class CompanyDocumentPickerViewModel : LazyLoadedViewModelBase
{
    private readonly string _subjectKey;
    private readonly Func<string, Task> _print;

    public CompanyDocumentPickerViewModel(string subjectKey, Func<string, Task> print)
    {
        _subjectKey = subjectKey;
        _print = print;
        Documents = new ObservableCollection<CompanyDocumentRow>();
        BeginLoading();
    }

    [Reactive] public ObservableCollection<CompanyDocumentRow> Documents { get; set; }
    /// <summary>
    /// Computed from the current collection, so it is re-announced by hand after each load replaces
    /// Documents.
    /// </summary>
    public bool HasDocuments => Documents.Count > 0;

    public ReactiveCommand<CompanyDocumentRow, Unit> PrintCommand =>
        ReactiveCommand.CreateFromTask<CompanyDocumentRow>(PrintAsync);
    public ReactiveCommand<Unit, Unit> RefreshCommand => ReactiveCommand.CreateFromTask(LoadAsync);
    public ReactiveCommand<Unit, Unit> CloseCommand =>
        ReactiveCommand.Create(() => MVVM.Services.Data.SlidingContentService.Instance.CloseSlidingContent<CompanyDocumentPickerViewModel>());

    protected override Task OnLoadAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // Load state is lowered and any earlier error cleared before fetching; Loaded(true) runs
        // after both the success and the failure path.
        Loaded(false);
        ClearLoadError();
        try
        {
            var service = ApplicationServiceProvider.CreatePerCallService<CytaVex.Print.Documents.ICompanyDocumentService>();

            var rows = await service.ForSubjectAsync(_subjectKey);
            Documents = new ObservableCollection<CompanyDocumentRow>(rows);
            this.RaisePropertyChanged(nameof(HasDocuments));
        }
        catch (Exception ex)
        {
            // The exception message is used as a localization key for the displayed error, and the
            // previously loaded rows stay in place.
            DisplayLoadError(LanguageLocalizer.Instance[ex.Message]);
        }
        Loaded(true);
    }

    private async Task PrintAsync(CompanyDocumentRow row)
    {
        try
        {
            await _print.Invoke(row.Key);
            // Reached only when the print callback completed, so a failed print leaves the pane
            // open and shows the error.
            MVVM.Services.Data.SlidingContentService.Instance.CloseSlidingContent(this);
        }
        catch (Exception ex)
        {
            DisplayError(LanguageLocalizer.Instance[ex.Message]);
        }
    }
}

public static class CompanyDocumentPicker
{
    /// <summary>
    /// Opens the picker for <paramref name="subjectKey"/>, with <paramref name="print"/> bound to the real action
    /// (given the chosen row's key).
    /// </summary>
    public static async Task OpenAsync(string subjectKey, Func<string, Task> print)
    {
        var vm = (CompanyDocumentPickerViewModel)ApplicationServiceProvider.CreateInstance(
            typeof(CompanyDocumentPickerViewModel), new object[] { subjectKey, print });
        await CytaVex.Apps.MVVM.Services.Data.SlidingContentService.Instance.OpenSlidingContentAsync(vm,
            false, false, true, true);
    }
}
