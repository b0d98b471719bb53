using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CytaVex.Ai;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Modularity;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.MVVM.Controls.Ai;

/// <summary>
/// Carries one AI action's whole loop: runs the action when the panel is
/// lazy-loaded, keeps the editable text, and exposes copy, insert and print.
/// </summary>
public class AiActionPanelViewModel : LazyLoadedViewModelBase
{
    /// <summary>
    /// The registry that runs the action.
    /// </summary>
    private readonly AiQuickActionRegistry _registry;

    /// <summary>
    /// The action behind the panel.
    /// </summary>
    private readonly IAiQuickAction _action;

    /// <summary>
    /// The entity the action runs for.
    /// </summary>
    private readonly Guid _entityId;

    /// <summary>
    /// The handler that places the text where the writer expects it. Optional
    /// so a host can still copy the text before a seam is wired.
    /// </summary>
    private readonly Func<string, Task>? _insert;

    /// <summary>
    /// The handler that opens the print dialog over the writing. Optional for
    /// the same reason as <see cref="_insert" />.
    /// </summary>
    private readonly Func<string, string, Task>? _print;

    /// <summary>
    /// Takes the action and entity it runs for; insert and print are optional, and with either
    /// missing its command stays disabled while copy still works.
    /// </summary>
    public AiActionPanelViewModel(
        AiQuickActionRegistry registry,
        IAiQuickAction action,
        Guid entityId,
        Func<string, Task>? insert = null,
        Func<string, string, Task>? print = null)
    {
        _registry = registry;
        _action = action;
        _entityId = entityId;
        _insert = insert;
        _print = print;

        Title = LanguageLocalizer.Instance[action.TitleKey];

        // Each command is gated on non-blank text, so a failed or empty run, which leaves Text
        // empty, disables copy, insert and print alike.
        CopyCommand = ReactiveCommand.CreateFromTask(CopyAsync, this.WhenAnyValue(vm => vm.Text,
            text => !string.IsNullOrWhiteSpace(text)));
        // The gate tests the constructor parameter, not the field; both hold the same handler, so
        // the command is disabled for the panel's whole life when none was passed.
        InsertCommand = ReactiveCommand.CreateFromTask(InsertAsync, this.WhenAnyValue(vm => vm.Text,
            text => insert is not null && !string.IsNullOrWhiteSpace(text)));
        PrintCommand = ReactiveCommand.CreateFromTask(PrintAsync, this.WhenAnyValue(vm => vm.Text,
            text => print is not null && !string.IsNullOrWhiteSpace(text)));
        ToggleSharedCommand = ReactiveCommand.Create(() => AreSharedFieldsVisible = !AreSharedFieldsVisible);

        // Every edit of the writing re-measures the segments.
        this.WhenAnyValue(vm => vm.Text)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(SegmentsText));
                this.RaisePropertyChanged(nameof(IsOverOneSegment));
            });

        // Starts the lazy-load cycle last, after every command and subscription exists, so the
        // first result lands on a fully wired panel.
        BeginLoading();
    }

    /// <summary>The heading the panel carries, localized.</summary>
    public string Title
    {
        get;
    }

    /// <summary>
    /// True when the host wires an insert seam.
    /// </summary>
    public bool CanInsert => _insert is not null;

    /// <summary>
    /// Whether the heading carries the sms shape — the channel, the segments,
    /// the cost. The shape is the action's own declaration.
    /// </summary>
    public bool IsSms => _action.Channel == AiActionChannel.Sms;

    /// <summary>True when the host wires a print seam — the print action.</summary>
    public bool CanPrint => _action.Channel == AiActionChannel.Print && _print is not null;

    /// <summary>
    /// The segment count and the cost of the writing, rendered for the
    /// heading. Counted from the panel's own text field.
    /// </summary>
    public string SegmentsText
    {
        get
        {
            // Count, cost and limit are each read from the same Text, so the heading always agrees
            // with itself.
            var count = SmsSegments.Count(Text);
            var cost = SmsSegments.Cost(Text);
            // The per-segment limit shown is 160 characters when the text fits the GSM alphabet
            // and 70 otherwise.
            var limit = SmsSegments.IsGsm(Text) ? 160 : 70;
            // One text reads "segment" and the other "segments", picked by count; zero segments
            // takes the singular text.
            var template = count > 1
                ? LanguageLocalizer.Instance["AiActionSmsSegmentsMany"]
                : LanguageLocalizer.Instance["AiActionSmsSegmentsOne"];
            // Formats with the localizer's culture when set, falling back to the thread's, so the
            // cost renders with the user's chosen separators.
            return string.Format(LanguageLocalizer.Instance.Culture ?? System.Globalization.CultureInfo.CurrentCulture,
                template, count, cost, limit);
        }
    }

    /// <summary>
    /// True once the writing runs to a second segment.
    /// </summary>
    public bool IsOverOneSegment => SmsSegments.Count(Text) > 1;

    /// <summary>
    /// The text the action produced — editable, so the writer can adjust it
    /// before using it.
    /// </summary>
    [Reactive]
    public string Text
    {
        get; set;
    } = string.Empty;

    /// <summary>True while the action is running, so a host can spin.</summary>
    [Reactive]
    public bool IsRunning
    {
        get; private set;
    }

    /// <summary>The failure to show instead of text, empty when there is none.</summary>
    [Reactive]
    public string Error
    {
        get; private set;
    } = string.Empty;

    /// <summary>True when the action failed, so a host can show the message.</summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>
    /// The shared fields the result rests on, one "key : value" line each.
    /// Shown on request; empty when the writing rests on nothing shared.
    /// </summary>
    [Reactive]
    public ObservableCollection<string> SharedFields
    {
        get; private set;
    } = new();

    /// <summary>
    /// Whether the shared fields are shown. Off by default.
    /// </summary>
    [Reactive]
    public bool AreSharedFieldsVisible
    {
        get; private set;
    }

    /// <summary>The command that toggles shared-field visibility.</summary>
    public ReactiveCommand<Unit, bool> ToggleSharedCommand
    {
        get;
    }

    /// <summary>The command that copies the writing to the clipboard.</summary>
    public ReactiveCommand<Unit, Unit> CopyCommand
    {
        get;
    }

    /// <summary>The command that hands the writing to the host's insert handler.</summary>
    public ReactiveCommand<Unit, Unit> InsertCommand
    {
        get;
    }

    /// <summary>The command that hands the writing to the host's print handler.</summary>
    public ReactiveCommand<Unit, Unit> PrintCommand
    {
        get;
    }

    /// <summary>Runs the action the first time the panel is lazy-loaded.</summary>
    protected override async Task OnLoadAsync()
    {
        IsRunning = true;
        // A result carries its text either way; only Succeeded decides whether it is the writing
        // or the failure message.
        var result = await _registry.RunAsync(_action, _entityId);
        // Text and Error are exclusive: exactly one holds the result's text, the other is emptied.
        Text = result.Succeeded ? result.Text : string.Empty;
        Error = result.Succeeded ? string.Empty : result.Text;
        // HasError is derived from Error, so it needs its own change notice after Error is set.
        this.RaisePropertyChanged(nameof(HasError));
        // Replaces the whole collection instead of filling the old one; the property's change
        // notice tells the view to rebind.
        SharedFields = new ObservableCollection<string>(result.Shared.Select(field => $"{field.Key} : {field.Value}"));
        // IsRunning drops only after everything is set, so a host spinner never shows a
        // half-filled panel.
        IsRunning = false;
        Loaded(false);
    }

    private async Task CopyAsync()
    {
        // The clipboard is reached through the main window; outside a classic desktop lifetime or
        // with no main window the copy does nothing.
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (lifetime?.MainWindow?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(Text);
        }
    }

    private async Task InsertAsync()
    {
        // The command's gate already keeps this from running without a handler; the check guards
        // direct calls.
        if (_insert is not null)
        {
            await _insert(Text);
        }
    }

    private async Task PrintAsync()
    {
        if (_print is not null)
        {
            // Passes the localized title with the text so the print dialog can head the page.
            await _print(Title, Text);
        }
    }
}
