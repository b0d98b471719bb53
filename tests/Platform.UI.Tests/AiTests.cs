/*
 * Tests AI quick actions reached from the per-entity menu, SMS segment and cost arithmetic,
 * purchase-document intake, and supplier matching from an extraction. Fakes stand in for the AI
 * side: Reminder is a quick action that counts its runs and can throw, Reader returns a fixed
 * extraction and records decisions, and Filing creates a supplier from an extracted one. The menu
 * test installs an action registry through TestApp.UseServices, which replaces the process-wide
 * service provider, and resets it to an empty provider before finishing. The intake and supplier
 * tests pass their fakes straight to constructors and assert on state and events afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CytaVex.Ai;
using CytaVex.Apps.MVVM.Controls.Ai;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.ViewModels.Interfaces;
using CytaVex.Apps.MVVM.Views.Partials;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Platform.UI.Tests;

/// <summary>AI quick actions, text-message arithmetic, purchase document intake and supplier matching.</summary>
public class AiTests
{
    /// <summary>
    /// Belongs to one entity type; with fails set, RunAsync throws after counting the attempt,
    /// giving the panel a failing action to show.
    /// </summary>
    private sealed class Reminder(string entityType, bool fails = false) : IAiQuickAction
    {
        public int Runs { get; private set; }

        public string TitleKey => "AiActionHint";

        public AiActionChannel Channel => AiActionChannel.Sms;

        public string EntityType => entityType;

        public Task<AiQuickActionResult> RunAsync(Guid entityId)
        {
            // Counted before the throw, so a failing run still shows as one attempt.
            Runs++;
            if (fails) throw new InvalidOperationException("model unavailable");
            // Each dictionary pair shows up in the panel's SharedFields as "key : value".
            return Task.FromResult(new AiQuickActionResult(true, "Your visit is tomorrow.",
                new Dictionary<string, string> { ["client"] = "Ann" }));
        }
    }

    /// <summary>
    /// Builds the menu, runs its first entry, then pumps dispatcher jobs so the asynchronous run
    /// and the panel opening have finished before the newest sliding content is read.
    /// </summary>
    private static AiActionPanelViewModel OpenFirstAction(string entityType)
    {
        var entry = AiActionsMenu.For(entityType, Guid.NewGuid()).Entries.First();
        // ReactiveCommand.Execute returns a cold observable; without Subscribe the command would
        // never run.
        entry.RunCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        return Assert.IsType<AiActionPanelViewModel>(SlidingContentService.Instance.Contents.Last().ContentVm);
    }

    [AvaloniaFact]
    public void The_ai_menu_opens_an_actions_panel_that_runs_it_once()
    {
        var reminder = new Reminder("client");
        var failing = new Reminder("invoice", fails: true);
        // Both actions share one registry, but the menu for an entity type lists only the actions
        // for that type, hence a single entry for "client".
        TestApp.UseServices(services => services.AddSingleton(new AiQuickActionRegistry([reminder, failing])));

        var menu = AiActionsMenu.For("client", Guid.NewGuid());
        Assert.Equal(LanguageLocalizer.Instance["AiActionHint"], Assert.Single(menu.Entries).Title);
        var panel = OpenFirstAction("client");
        Assert.True(panel.IsLoaded);
        // One run after opening: the panel is expected to run the action once, not again when it
        // loads.
        Assert.Equal(1, reminder.Runs);
        Assert.Equal("Your visit is tomorrow.", panel.Text);
        Assert.Equal(["client : Ann"], panel.SharedFields);
        Assert.True(panel.IsSms);
        // One GSM segment holds 160 characters, so the short reply fits; 161 characters split into
        // two, which SegmentsText reports first.
        Assert.False(panel.IsOverOneSegment);
        panel.Text = new string('a', 161);
        Assert.True(panel.IsOverOneSegment);
        Assert.StartsWith("2", panel.SegmentsText);

        var failed = OpenFirstAction("invoice");
        // After the failed run, only one panel is left on the stack, and it is the failed one.
        Assert.Same(failed, Assert.Single(SlidingContentService.Instance.Contents).ContentVm);
        Assert.Equal(LanguageLocalizer.Instance["AiActionFailed"], failed.Error);
        Assert.Empty(failed.Text);
        // Cast to ICommand so CanExecute can be asked synchronously; with no text there is nothing
        // to copy.
        Assert.False(((System.Windows.Input.ICommand)failed.CopyCommand).CanExecute(null));
        // Closed so later tests start with an empty sliding content stack.
        SlidingContentService.Instance.CloseSlidingContent(failed);

        // An empty provider holds no registry, so the menu offers no actions at all.
        TestApp.UseServices(_ => { });
        Assert.False(AiActionsMenu.For("client", Guid.NewGuid()).HasAny);
    }

    /// <summary>
    /// GSM 7-bit text fits 160 characters in one segment and 153 per part once split (306 = 2 ×
    /// 153, so 307 needs three). The euro sign takes two septets, so 80 of them are 160 septets and
    /// 81 overflow. A Cyrillic letter forces UCS-2, which allows 70 characters alone and 67 per
    /// part: 134 = 2 × 67, so one extra "a" makes three. Empty text needs no segment.
    /// </summary>
    [Theory]
    [InlineData("", 0, true)]
    [InlineData("a", 1, true)]
    [InlineData("a{160}", 1, true)]
    [InlineData("a{161}", 2, true)]
    [InlineData("a{306}", 2, true)]
    [InlineData("a{307}", 3, true)]
    [InlineData("€{80}", 1, true)]
    [InlineData("€{81}", 2, true)]
    [InlineData("ш{70}", 1, false)]
    [InlineData("ш{71}", 2, false)]
    [InlineData("ш{134}a", 3, false)]
    public void Sms_segments_follow_the_gsm_alphabet(string pattern, int segments, bool gsm)
    {
        // Expands "c{n}rest" into n copies of c followed by rest, e.g. "ш{134}a" gives 134 letters
        // then "a". Patterns without "{" in second place, such as "" or "a", are used as written.
        var text = pattern.Length > 2 && pattern[1] == '{'
            ? new string(pattern[0], int.Parse(pattern[2..pattern.IndexOf('}')])) + pattern[(pattern.IndexOf('}') + 1)..]
            : pattern;
        Assert.Equal(segments, SmsSegments.Count(text));
        Assert.Equal(gsm, SmsSegments.IsGsm(text));
        // Cost grows linearly: segment count times the price of one segment.
        Assert.Equal(segments * SmsSegments.PricePerSegment, SmsSegments.Cost(text));
    }

    /// <summary>
    /// Ignores the content and returns the same extraction each time; decisions are logged so the
    /// test can count them.
    /// </summary>
    private sealed class Reader(PurchaseDocumentExtraction extraction) : IPurchaseDocumentExtractor
    {
        public List<(Guid, AiDecision)> Decisions { get; } = new();

        public Task<PurchaseDocumentExtraction> ReadAsync(byte[] content, string? mediaType, string fileName)
            => Task.FromResult(extraction);

        public void RecordDecision(Guid journalEntryId, AiDecision decision) => Decisions.Add((journalEntryId, decision));
    }

    [AvaloniaFact]
    public async Task A_read_purchase_document_fills_the_form_and_forgetting_it_declines_once()
    {
        var journal = Guid.NewGuid();
        var reader = new Reader(new PurchaseDocumentExtraction { JournalEntryId = journal, Kind = PurchaseDocumentKind.Quote });
        var intake = new PurchaseDocumentIntake(reader);
        PurchaseDocumentExtraction? received = null;
        // The intake hands each successful extraction to Extracted subscribers, which the test
        // captures.
        intake.Extracted += extraction => { received = extraction; return Task.CompletedTask; };

        await intake.ReadAsync("quote.pdf", [1, 2], "application/pdf");
        var localized = LanguageLocalizer.Instance;
        Assert.Equal(string.Format(localized["AiDocKindReadFormat"], localized["AiDocKindQuote"]), intake.KindText);
        Assert.NotNull(received);
        Assert.True(intake.HasUndecidedProposal);

        await intake.ForgetCommand.Execute();
        // Forgetting twice must still record only one Declined decision for the journal entry.
        await intake.ForgetCommand.Execute();
        Assert.Equal([(journal, AiDecision.Declined)], reader.Decisions);
        // Forgetting clears the file name to empty rather than null.
        Assert.Empty(intake.FileName!);

        // A rejected extraction is not handed on: its RejectionKey is localized into RefusalText
        // and the file name is cleared.
        var refused = new PurchaseDocumentIntake(new Reader(new PurchaseDocumentExtraction { IsRejected = true, RejectionKey = "AiDocUnreadable" }));
        await refused.ReadAsync("scan.png", [1], "image/png");
        Assert.Equal(localized["AiDocUnreadable"], refused.RefusalText);
        Assert.Empty(refused.FileName!);
        // Without an extractor the intake reports itself as unavailable.
        Assert.False(new PurchaseDocumentIntake(null).IsAvailable);
    }

    /// <summary>
    /// Echoes the extracted name with a fresh id, so the Created event can be checked by name.
    /// </summary>
    private sealed class Filing : ISupplierFromDocumentFactory
    {
        public Task<CreatedSupplier> CreateAsync(ExtractedSupplier supplier)
            => Task.FromResult(new CreatedSupplier(Guid.NewGuid(), supplier.Name));
    }

    [AvaloniaFact]
    public async Task A_printed_supplier_matches_by_tax_id_then_by_name_else_can_be_filed()
    {
        var beta = new SupplierFiche(Guid.NewGuid(), "Beta Trading", "000111222333444");
        var gamma = new SupplierFiche(Guid.NewGuid(), "Société Gamma", "999888777666555");
        SupplierFiche[] fiches = [beta, gamma];
        var supplier = new SupplierFromDocument(new Filing());
        PurchaseDocumentExtraction Printed(string name, string taxId) => new()
        {
            Supplier = new ExtractedSupplier(name, taxId), SupplierSearchTerm = name, SupplierTaxId = taxId,
        };

        // The printed tax id, with dashes, matches the second fiche's digits, and that wins over a
        // name that resembles the first fiche; On records that the match was made by tax id.
        Assert.Equal(gamma.Id, supplier.Match(Printed("Beta", "999-888-777-666-555"), fiches));
        Assert.Equal(SupplierMatchOn.TaxId, supplier.On);
        // The tax id matches nothing, so matching falls back to the name; upper case, the missing
        // accent and an extra trailing word still match the second fiche.
        Assert.Equal(gamma.Id, supplier.Match(Printed("SOCIETE GAMMA SARL", "12"), fiches));
        Assert.Equal(SupplierMatchOn.Name, supplier.On);
        Assert.Equal(beta.Id, supplier.Match(Printed("BETA", null), fiches));
        // A matched supplier cannot be created again.
        Assert.False(supplier.CanCreate);
        Assert.Equal(beta.Id, supplier.Match(Printed("Beta Trading", "999888777666000"), fiches));
        // The name matches the first fiche but the printed tax id differs; the match still stands,
        // and Warning cites the tax id on file.
        Assert.Contains("000111222333444", supplier.Warning);

        // With neither tax id nor name matching, no id comes back and creating the supplier
        // becomes possible.
        Assert.Null(supplier.Match(Printed("Delta Services", null), fiches));
        Assert.True(supplier.CanCreate);
        CreatedSupplier? created = null;
        supplier.Created += filed => { created = filed; return Task.CompletedTask; };
        await supplier.CreateCommand.Execute();
        Assert.Equal("Delta Services", created?.Name);
        // Once filed, CanCreate turns false, so the create command cannot file the same supplier
        // twice.
        Assert.False(supplier.CanCreate);
    }
}
