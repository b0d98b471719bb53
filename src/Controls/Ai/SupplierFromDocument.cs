using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CytaVex.Ai;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Apps.MVVM.ViewModels.Interfaces;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.MVVM.Controls.Ai
{
    /// <summary>
    /// The supplier side of a purchase document: the supplier is looked up or
    /// filed from the same extraction the form filled.
    /// </summary>
    public sealed class SupplierFromDocument : ReactiveObject
    {
        /// <summary>
        /// A printed tax identifier is searched and compared only when it reduces to exactly this
        /// many digits. Any other length counts as no tax identifier for matching and conflicts.
        /// </summary>
        private const int TaxIdDigits = 15;
        /// <summary>
        /// Containment matches skip fiche names shorter than this once made comparable. A printed
        /// name that short is never looked for inside a longer fiche name either.
        /// </summary>
        private const int ShortestComparableName = 4;

        private readonly ISupplierFromDocumentFactory _creation;
        private ExtractedSupplier _letterhead;
        /// <summary>
        /// Lines from the current document's own warnings. They are appended to every Warning until
        /// Forget.
        /// </summary>
        private string _letterheadFindings = string.Empty;

        /// <summary>
        /// How the matched supplier was found, told in the panel.
        /// </summary>
        [Reactive]
        public string Note { get; private set; } = string.Empty;

        /// <summary>
        /// The red line of the panel: letters and tax identifiers refused
        /// provenance, the printed TaxId differs from the record it matched, a
        /// supplier could not be created.
        /// </summary>
        [Reactive]
        public string Warning { get; private set; } = string.Empty;

        /// <summary>Whether the letterhead parties can file the printed supplier.</summary>
        [Reactive]
        public bool CanCreate { get; private set; }

        public SupplierMatchOn On { get; private set; } = SupplierMatchOn.None;

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CreateCommand { get; }

        /// <summary>Raised when a supplier was filed, so the hosting form can select it.</summary>
        public event Func<CreatedSupplier, Task> Created;

        public SupplierFromDocument(ISupplierFromDocumentFactory creation)
        {
            _creation = creation;
            CreateCommand = ReactiveCommand.CreateFromTask(CreateAsync);
        }

        /// <summary>
        /// Match the printed supplier against the suppliers on file: by tax
        /// identifier first, then by name. Returns the matched supplier's id.
        /// </summary>
        public Guid? Match(
            PurchaseDocumentExtraction document,
            IReadOnlyList<SupplierFiche> fiches)
        {
            // The letterhead and its findings are taken before the early return, so the
            // missing-supplier warning still carries them.
            _letterhead = document.Supplier;
            _letterheadFindings = Join(
                Finding(document, "AiDocTaxIdDropped"),
                Finding(document, "AiDocNisDropped"),
                Finding(document, "AiDocRcDropped"),
                Finding(document, "AiDocSupplierContactDropped"));

            var printedName = document.SupplierSearchTerm;
            var printedTaxId = Digits(document.SupplierTaxId);
            // With nothing printed to search by, no match is tried and no creation is offered.
            if (printedName is null && printedTaxId.Length == 0)
            {
                On = SupplierMatchOn.None;
                CanCreate = false;
                Note = string.Empty;
                Warning = Join(Finding(document, "AiDocMissingSupplier"), _letterheadFindings);
                return null;
            }

            // This yields null for a tax identifier of the wrong length, so the name is tried
            // next.
            var match = FindByTaxId(printedTaxId, fiches);
            On = match.HasValue ? SupplierMatchOn.TaxId : SupplierMatchOn.None;
            if (match is null && printedName is not null)
            {
                match = FindByName(printedName, fiches);
                // On falls back to None when neither path found a supplier.
                On = match.HasValue ? SupplierMatchOn.Name : SupplierMatchOn.None;
            }

            // Filing a new supplier is offered only when nothing matched.
            CanCreate = match is null && _letterhead is { CanPrefillCreation: true };
            Note = Sentence(match, printedName, printedTaxId);
            Warning = Join(Conflict(match, printedTaxId), _letterheadFindings);
            return match?.Id;
        }

        /// <summary>Drop what the previous document knew, so a save never reuses it.</summary>
        public void Forget()
        {
            _letterhead = null;
            _letterheadFindings = string.Empty;
            On = SupplierMatchOn.None;
            CanCreate = false;
            Note = string.Empty;
            Warning = string.Empty;
        }

        /// <summary>A tax identifier reduced to its digits, so punctuation cannot split one identifier in two.</summary>
        public static string Digits(string value)
        {
            // Null or empty gives an empty string, and "12-345 678" gives "12345678".
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var digits = new System.Text.StringBuilder(value.Length);
            foreach (var ch in value)
                if (char.IsDigit(ch))
                    digits.Append(ch);
            return digits.ToString();
        }

        /// <summary>
        /// A company name reduced to letters and digits: upper case, accent and
        /// punctuation insensitive, blanks collapsed. The bar for a name match.
        /// </summary>
        public static string Comparable(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Decomposing splits accented letters into a base letter plus a NonSpacingMark, and
            // the loop drops the mark. "Société  Générale, S.A." becomes "SOCIETE GENERALE S A".
            var folded = value.Normalize(System.Text.NormalizationForm.FormD);
            var text = new System.Text.StringBuilder(folded.Length);
            // This starts as a gap, so leading separators add no blank. Trim removes a trailing
            // one.
            var gap = true;
            foreach (var ch in folded)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                    is System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;

                if (char.IsLetterOrDigit(ch))
                {
                    text.Append(char.ToUpperInvariant(ch));
                    gap = false;
                    continue;
                }

                if (!gap)
                {
                    text.Append(' ');
                    gap = true;
                }
            }

            return text.ToString().Trim();
        }

        private static SupplierFiche? FindByTaxId(
            string printedTaxId,
            IReadOnlyList<SupplierFiche> fiches)
        {
            if (printedTaxId.Length != TaxIdDigits)
                return null;

            // The fiche side is reduced the same way, so formatting on file does not block a
            // match. The first fiche in list order wins.
            foreach (var fiche in fiches)
                if (Digits(fiche.TaxId) == printedTaxId)
                    return fiche;

            return null;
        }

        private static SupplierFiche? FindByName(
            string printedName,
            IReadOnlyList<SupplierFiche> fiches)
        {
            var comparable = Comparable(printedName);
            if (comparable.Length == 0)
                return null;

            // The exact pass covers every fiche first, so an exact name is never beaten by an
            // earlier fiche that merely contains it.
            foreach (var fiche in fiches)
                if (Comparable(fiche.Name) == comparable)
                    return fiche;

            // Containment works either way. A printed "SARL BETA" finds a fiche "BETA", and a
            // printed "BETA" finds "BETA TRADING". The first fiche in order wins.
            foreach (var fiche in fiches)
            {
                var candidate = Comparable(fiche.Name);
                if (candidate.Length < ShortestComparableName)
                    continue;

                if (comparable.Length >= ShortestComparableName
                    && candidate.Contains(comparable, StringComparison.Ordinal))
                    return fiche;

                if (comparable.Contains(candidate, StringComparison.Ordinal))
                    return fiche;
            }

            return null;
        }

        private string Sentence(SupplierFiche? match, string printedName, string printedTaxId)
        {
            var localized = LanguageLocalizer.Instance;

            // Without a match, the note says what was searched. When the letterhead cannot prefill
            // a creation, it also says why none is offered.
            if (match is null)
            {
                return Join(
                    string.Format(localized["AiDocSupplierNoMatchFormat"], Searched(printedName, printedTaxId)),
                    _letterhead is { CanPrefillCreation: true } ? null : localized["AiDocSupplierNoNameToCreate"]);
            }

            return On == SupplierMatchOn.TaxId
                ? string.Format(localized["AiDocSupplierFoundByTaxIdFormat"], printedTaxId)
                : string.Format(localized["AiDocSupplierFoundByNameFormat"], printedName);
        }

        /// <summary>
        /// A matched supplier whose record holds a different TaxId than the
        /// printed one: the difference is said.
        /// </summary>
        private static string Conflict(SupplierFiche? match, string printedTaxId)
        {
            // A tax-identifier match is equal by construction, so only a name match can differ
            // here. A fiche with no digits on file is not reported.
            if (match is not { } fiche || printedTaxId.Length != TaxIdDigits)
                return null;

            var onFile = Digits(fiche.TaxId);
            return onFile.Length > 0 && onFile != printedTaxId
                ? string.Format(LanguageLocalizer.Instance["AiDocSupplierTaxIdDiffersFormat"], onFile, printedTaxId)
                : null;
        }

        private static string Searched(string printedName, string printedTaxId)
        {
            var localized = LanguageLocalizer.Instance;
            // A tax identifier of the wrong length is left out of the text whenever a name was
            // printed.
            var hasTaxId = printedTaxId.Length == TaxIdDigits;
            if (printedName is not null && hasTaxId)
                return string.Format(localized["AiDocSupplierSearchedBoth"], printedName, printedTaxId);
            if (printedName is null)
                return string.Format(localized["AiDocSupplierSearchedTaxId"], printedTaxId);
            return string.Format(localized["AiDocSupplierSearchedName"], printedName);
        }

        private async Task CreateAsync()
        {
            // CreateCommand is not tied to CanCreate, so the letterhead is checked again here.
            if (_letterhead is not { CanPrefillCreation: true } letterhead)
                return;

            CreatedSupplier created;
            try
            {
                created = await _creation.CreateAsync(letterhead);
            }
            catch (Exception ex)
            {
                // Note, On and CanCreate stay as they were, so creation can be tried again.
                AppLog.Warning(ex, "Création d'un fournisseur depuis un document");
                Warning = Join(LanguageLocalizer.Instance["AiDocSupplierCreationFailed"], _letterheadFindings);
                return;
            }
            // A result that arrives after another document was matched, or after Forget, is not
            // shown for the document now on screen.
            if (created is null || _letterhead != letterhead)
                return;

            // The new supplier counts as a name match. Warning drops any tax-identifier conflict
            // and keeps only the document's findings.
            CanCreate = false;
            On = SupplierMatchOn.Name;
            Note = string.Format(LanguageLocalizer.Instance["AiDocSupplierCreatedFormat"], created.Name);
            Warning = _letterheadFindings;
            // State is updated before the host is told, so the panel already shows the new
            // supplier when the handler selects it.
            if (Created is { } handler)
                await handler(created);
        }

        private static string Finding(PurchaseDocumentExtraction document, string key)
            => document.Warnings.Contains(key) ? LanguageLocalizer.Instance[key] : null;

        private static string Join(params string[] notes)
            => string.Join(Environment.NewLine, notes.Where(note => !string.IsNullOrEmpty(note)));
    }
}
