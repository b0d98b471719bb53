using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CytaVex.Ai;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.MVVM.Views.Partials;

/// <summary>L'entrée des documents d'achat : un devis, un bon de commande ou une facture. On le
/// dépose ou on le choisit, et l'IA le lit pour renseigner la fiche qui attend.
///
/// <para>L'appelant reçoit l'extraction par <see cref="Extracted"/>, puis appelle
/// <see cref="RecordDecision"/> une fois la décision connue.</para></summary>
public sealed class PurchaseDocumentIntake : ReactiveObject
{
    /// <summary>Prend le lecteur de l'appelant ; sans lecteur, l'utilitaire reste replié.</summary>
    public PurchaseDocumentIntake(IPurchaseDocumentExtractor? extractor)
    {
        _extractor = extractor;
        PickCommand = ReactiveCommand.CreateFromTask(PickAsync);
        ForgetCommand = ReactiveCommand.Create(Forget);
    }

    /// <summary>Vrai quand un lecteur de documents est disponible.</summary>
    public bool IsAvailable => _extractor is not null;

    /// <summary>Le lecteur ; <see langword="null"/> replie tout l'utilitaire.</summary>
    private readonly IPurchaseDocumentExtractor? _extractor;

    /// <summary>Le dernier document lu, mémorisé avec son type de média — déposer un autre fichier le
    /// remplace.</summary>
    public byte[]? Content { get; private set; }
    public string? MediaType { get; private set; }

    /// <summary>Le nom du fichier déposé ; vide quand la lecture a échoué ou a été refusée.</summary>
    [Reactive] public string? FileName { get; set; }

    /// <summary>La phrase de refus quand le document n'a pas pu être lu ou a été rejeté ; vide quand la
    /// lecture a porté.</summary>
    [Reactive] public string? RefusalText { get; set; }

    /// <summary>La nature du document lu, en une ligne ; vide tant qu'il n'y a rien à dire.</summary>
    [Reactive] public string? KindText { get; set; }

    [Reactive] public bool IsReading { get; set; }

    /// <summary>L'identifiant de la proposition enregistrée (Guid.Empty = aucune).
    /// <see cref="RecordDecision"/> s'y rattache.</summary>
    public Guid JournalEntryId { get; private set; }

    /// <summary>Vrai tant qu'une proposition de document attend sa décision.</summary>
    public bool HasUndecidedProposal => JournalEntryId != Guid.Empty && !_decided;

    public ReactiveCommand<Unit, Unit> PickCommand { get; }

    public ReactiveCommand<Unit, Unit> ForgetCommand { get; }

    /// <summary>Le document est lu — l'appelant reçoit l'extraction pour renseigner la fiche.</summary>
    public event Func<PurchaseDocumentExtraction, Task>? Extracted;

    /// <summary>Le document a été oublié — l'appelant oublie ce qu'il a reçu de lui.</summary>
    public event Action? Forgotten;

    /// <summary>Lit un fichier déjà en mémoire. La sélection du poste (<see cref="PickAsync"/>) y
    /// repasse.</summary>
    /// <param name="fileName">Le nom du fichier (pour l'affichage et la lecture).</param>
    public async Task ReadAsync(string fileName, byte[] content, string? mediaType)
    {
        // Without a reader, or while a read is in progress, the call changes nothing, so a second
        // drop cannot overlap the first.
        if (_extractor is null || IsReading) return;

        // Texts are cleared before the await, so an earlier refusal or kind line never shows
        // beside the file now being read.
        RefusalText = string.Empty;
        KindText = string.Empty;
        FileName = fileName;
        Content = content;
        MediaType = mediaType;
        IsReading = true;
        try
        {
            var extraction = await _extractor.ReadAsync(content, mediaType, fileName);
            if (extraction.IsRejected)
            {
                // Falls back to the generic unavailable text when the rejection carries no key.
                RefusalText = LanguageLocalizer.Instance[extraction.RejectionKey ?? "AiDocUnavailable"];
                FileName = string.Empty;
                Content = null;
                return;
            }

            // An earlier proposal still undecided is counted as declined, as Forget does. The new
            // proposal then becomes the one RecordDecision answers, and it accepts a single
            // decision again.
            RecordDecision(AiDecision.Declined);
            JournalEntryId = extraction.JournalEntryId;
            _decided = false;
            KindText = string.Format(LanguageLocalizer.Instance["AiDocKindReadFormat"],
                LanguageLocalizer.Instance[KindKey(extraction.Kind)]);

            // Awaited, so IsReading stays true until the caller has filled the form; an exception
            // from a handler lands in the catch below and is shown as a refusal.
            var extracted = Extracted;
            if (extracted is not null) await extracted(extraction);
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Lecture d'un document d'achat");
            RefusalText = LanguageLocalizer.Instance["AiDocUnavailable"];
            FileName = string.Empty;
            Content = null;
        }
        finally
        {
            // Also runs after the early return on rejection, so IsReading is always reset.
            IsReading = false;
        }
    }

    /// <summary>Lit un fichier du poste (PDF, JPEG, PNG) — bouton ou dépôt.</summary>
    public async Task ReadAsync(IStorageFile file)
    {
        // Shows the unescaped name, so "%20" becomes a space.
        var name = Uri.UnescapeDataString(file.Name);
        // Lower-cased, so ".PDF" passes the check like ".pdf".
        var extension = Path.GetExtension(name).ToLowerInvariant();
        // The only gate for dropped files, which skip the picker's filter; nothing is opened and
        // the previous file stays shown.
        if (!Extensions.Contains(extension))
        {
            RefusalText = LanguageLocalizer.Instance["AiAttachmentFormatRefused"];
            return;
        }

        byte[] content;
        try
        {
            // The whole file is copied into memory before reading.
            await using var stream = await file.OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            content = memory.ToArray();
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Ouverture d'un document d'achat déposé");
            RefusalText = LanguageLocalizer.Instance["AiDocUnreadable"];
            return;
        }

        // Only extensions from Extensions get here, so the JPEG default covers ".jpg" and ".jpeg".
        await ReadAsync(name, content, MediaTypeOf(extension));
    }

    /// <summary>La décision sur le dernier document lu — no-op sans extracteur ou sans proposition
    /// (la décision n'est jamais enregistrée deux fois).</summary>
    public void RecordDecision(AiDecision decision)
    {
        if (_extractor is null || !HasUndecidedProposal) return;
        // Marked before the call, so the decision counts as given even if the reader throws.
        _decided = true;
        _extractor.RecordDecision(JournalEntryId, decision);
    }

    private bool _decided;

    /// <summary>La clé de la nature pour l'affichage — pure, testable.</summary>
    public static string KindKey(PurchaseDocumentKind kind) => kind switch
    {
        PurchaseDocumentKind.PurchaseOrder => "AiDocKindPurchaseOrder",
        PurchaseDocumentKind.Quote => "AiDocKindQuote",
        PurchaseDocumentKind.Invoice => "AiDocKindInvoice",
        _ => "AiDocKindUnknown"
    };

    /// <summary>
    /// Only extensions from Extensions reach this mapping.
    /// </summary>
    private static string MediaTypeOf(string extension) => extension switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        _ => "image/jpeg"
    };

    private void Forget()
    {
        // Must come before JournalEntryId is cleared; afterwards RecordDecision would do nothing.
        RecordDecision(AiDecision.Declined); // la proposition non retenue est comptée
        JournalEntryId = Guid.Empty;
        FileName = string.Empty;
        KindText = string.Empty;
        RefusalText = string.Empty;
        Content = null;
        MediaType = string.Empty;

        // Raised after the state is cleared, so handlers see an empty intake.
        Forgotten?.Invoke();
    }

    private async Task PickAsync()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // Without a classic desktop lifetime or a main window, no picker opens.
        if (lifetime is null) return;
        var top = TopLevel.GetTopLevel(lifetime.MainWindow);
        if (top is null) return;

        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(LanguageLocalizer.Instance["AiDocFileKind"])
                {
                    // Keep in step with Extensions.
                    Patterns = ["*.pdf", "*.jpg", "*.jpeg", "*.png"]
                }
            ]
        });
        // A cancelled picker gives an empty list, so nothing is read.
        var file = picked.FirstOrDefault();
        if (file is not null) await ReadAsync(file);
    }

    /// <summary>Les formats qu'un document d'achat accepte — la porte d'entrée de
    /// <see cref="ReadAsync(IStorageFile)"/>.</summary>
    private static readonly string[] Extensions = [".pdf", ".jpg", ".jpeg", ".png"];
}
