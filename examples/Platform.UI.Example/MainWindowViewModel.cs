using System.Reactive;
using System.Reactive.Linq;
using CytaVex.Apps.MVVM.Controls.Ai;
using CytaVex.Apps.MVVM.Controls.ViewModels;
using CytaVex.Apps.MVVM.Controls.Views;
using CytaVex.Apps.MVVM.Models;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Realtime;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Realtime;
using ReactiveUI;

namespace Platform.UI.Example;

/// <summary>The customer list, paged, and the form of the selected customer.</summary>
public class MainWindowViewModel : PagedListViewModelBase
{
    private IReadOnlyList<Customer> _rows = [];
    private Customer? _selected, _draft;
    private RecordTrailViewModel? _trail;
    private IReadOnlyList<AiActionEntry> _aiActions = [];
    private bool _isCardView;

    public MainWindowViewModel()
    {
        Columns = new ColumnVisibilitySet([
            new ColumnOption("name", "Name", isLocked: true),
            new ColumnOption("phone", "Phone"),
            new ColumnOption("city", "City"),
            new ColumnOption("visit", "Next visit"),
        ]);

        var hasRecord = this.WhenAnyValue(vm => vm.Selected).Select(selected => selected is not null);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync, hasRecord);
        CancelCommand = ReactiveCommand.Create(() => { Draft = Selected?.Copy(); });
        AlertCommand = ReactiveCommand.CreateFromTask(() => ExampleServices.AlertAsync("Hello from the example host."));
        DeleteCommand = ReactiveCommand.CreateFromTask(DeleteAsync, hasRecord);
        DocumentsCommand = ReactiveCommand.CreateFromTask(() => CompanyDocumentPicker.OpenAsync(Customer.EntityName,
            key => ExampleServices.AlertAsync($"The document \"{key}\" would print now.")));
        AddDocumentCommand = ReactiveCommand.CreateFromTask(() => AddEditDocument.OpenAsync(
            [new DocumentTypeOption("contract", "Contract"), new DocumentTypeOption("id", "Identity document")],
            document => ExampleServices.AlertAsync($"The document \"{document.Name}\" would be filed now.")));

        this.WhenAnyValue(vm => vm.Selected).Subscribe(Show);
        BeginLoading();
    }

    protected override IReadOnlyCollection<string> WatchedEntities => [Customer.EntityName];

    public ColumnVisibilitySet Columns { get; }
    public IReadOnlyList<City> Cities => ExampleData.Cities;

    public IReadOnlyList<Customer> Rows { get => _rows; private set => this.RaiseAndSetIfChanged(ref _rows, value); }
    public Customer? Selected { get => _selected; set => this.RaiseAndSetIfChanged(ref _selected, value); }
    /// <summary>The form's copy of the selected customer, written back on save.</summary>
    public Customer? Draft { get => _draft; private set => this.RaiseAndSetIfChanged(ref _draft, value); }
    public RecordTrailViewModel? Trail { get => _trail; private set => this.RaiseAndSetIfChanged(ref _trail, value); }
    public IReadOnlyList<AiActionEntry> AiActions { get => _aiActions; private set => this.RaiseAndSetIfChanged(ref _aiActions, value); }
    public bool IsCardView { get => _isCardView; set => this.RaiseAndSetIfChanged(ref _isCardView, value); }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> AlertCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
    public ReactiveCommand<Unit, Unit> DocumentsCommand { get; }
    public ReactiveCommand<Unit, Unit> AddDocumentCommand { get; }

    protected override Task LoadPageAsync()
    {
        Rows = ExampleData.Customers.Skip(PageSkipCount).Take(PageSize).ToList();
        UpdatePagingTotals(ExampleData.Customers.Count, Rows.Count);
        Selected ??= Rows.FirstOrDefault();
        return Task.CompletedTask;
    }

    private void Show(Customer? customer)
    {
        Draft = customer?.Copy();
        Trail = customer is null ? null : new RecordTrailViewModel(Customer.EntityName, customer.Id);
        _ = Trail?.LoadAsync();
        AiActions = customer is null ? [] : AiActionsMenu.For(Customer.EntityName, customer.Id).Entries;
    }

    private async Task SaveAsync()
    {
        Selected!.CopyFrom(Draft!);
        Selected.ModifiedAt = DateTime.Now;
        Selected.ModifiedBy = ApplicationLocalDataProvider.LoginResult.User!.UserName;
        await Trail!.LoadAsync();
        await PublishChangeAsync();
    }

    private async Task DeleteAsync()
    {
        var customer = Selected!;
        var confirmation = new ConfirmationViewModel(async () =>
        {
            ExampleData.Customers.Remove(customer);
            Selected = null;
            await LoadPageAsync();
            await PublishChangeAsync();
        }, $"Delete {customer.Name}?", ConfirmationNature.Sensitive);
        await new ConfirmationWindow { DataContext = confirmation }.ShowDialog(Desktop.MainWindow!);
    }

    private static Task PublishChangeAsync()
        => RealtimeBusAccess.Current?.PublishAsync([new EntityChange(Customer.EntityName)]) ?? Task.CompletedTask;
}
