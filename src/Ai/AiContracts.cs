using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.ViewModels.Interfaces;

namespace CytaVex.Ai;

/// <summary>Where an action's writing goes: plain text, a text message, or a printed page.</summary>
public enum AiActionChannel
{
    Plain,
    Sms,
    Print,
}

/// <summary>
/// One quick action the host registers: it writes something for an entity of
/// <see cref="EntityType"/> (the language model behind it is the host's).
/// </summary>
public interface IAiQuickAction
{
    string TitleKey { get; }

    AiActionChannel Channel { get; }

    string EntityType { get; }

    Task<AiQuickActionResult> RunAsync(Guid entityId);
}

/// <summary>The writing, or the failure message when not <see cref="Succeeded"/>, and the fields it rests on.</summary>
public sealed record AiQuickActionResult(bool Succeeded, string Text, IReadOnlyDictionary<string, string> Shared);

public enum PurchaseDocumentKind
{
    Unknown,
    PurchaseOrder,
    Quote,
    Invoice,
}

public enum AiDecision
{
    Accepted,
    Declined,
}

/// <summary>What the letterhead of a purchase document printed about its supplier.</summary>
public sealed record ExtractedSupplier(string Name, string TaxId)
{
    /// <summary>A supplier can be filed from it only when a name was printed.</summary>
    public bool CanPrefillCreation => !string.IsNullOrWhiteSpace(Name);
}

/// <summary>What the reader made of a purchase document.</summary>
public sealed record PurchaseDocumentExtraction
{
    public bool IsRejected { get; init; }

    /// <summary>The localization key of the refusal, when rejected.</summary>
    public string? RejectionKey { get; init; }

    public Guid JournalEntryId { get; init; }

    public PurchaseDocumentKind Kind { get; init; }

    public ExtractedSupplier Supplier { get; init; }

    public string SupplierSearchTerm { get; init; }

    public string SupplierTaxId { get; init; }

    /// <summary>Localization keys of what the reader warns about.</summary>
    public IReadOnlyCollection<string> Warnings { get; init; } = [];
}

/// <summary>The host's reader of purchase documents.</summary>
public interface IPurchaseDocumentExtractor
{
    Task<PurchaseDocumentExtraction> ReadAsync(byte[] content, string? mediaType, string fileName);

    void RecordDecision(Guid journalEntryId, AiDecision decision);
}

/// <summary>Files a new supplier from a letterhead.</summary>
public interface ISupplierFromDocumentFactory
{
    Task<CreatedSupplier> CreateAsync(ExtractedSupplier supplier);
}

/// <summary>How a printed supplier was matched to one on file.</summary>
public enum SupplierMatchOn
{
    None,
    TaxId,
    Name,
}
