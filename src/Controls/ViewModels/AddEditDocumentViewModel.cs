using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CytaVex.Ai;
using CytaVex.Apps.MVVM.Models;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.MVVM.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Unit = System.Reactive.Unit;

namespace CytaVex.Apps.MVVM.Controls.ViewModels;

/// <summary>A type a document can have: <see cref="Key"/> names it to the caller and the reader,
/// <see cref="Label"/> is the localization key shown.</summary>
public sealed record DocumentTypeOption(string Key, string Label);

/// <summary>The document the panel hands to the caller's save action, and the one it edits.</summary>
public sealed record DocumentEntry(string Name, DocumentTypeOption Type, DateTime? ExpiryDate,
    AttachedFileModel File, string Owner);

/// <summary>
/// The panel that adds or edits a document: one file, dropped or browsed, with its name, type and
/// expiry date. Saving runs the caller's save action and closes the panel. With a reader, a picked
/// file's type, expiry date and owner are suggested.
/// </summary>
public class AddEditDocumentViewModel : LazyLoadedViewModelBase
{
    /// <summary>The largest file the panel keeps.</summary>
    public const int MaxFileSizeInMegabytes = 10;

    private readonly Func<DocumentEntry, Task> _save;
    private readonly DocumentEntry _existing;
    private readonly IDocumentClassifier? _classifier;
    private AttachedFileModel _file;
    private string _suggestedOwner;

    public AddEditDocumentViewModel(IReadOnlyList<DocumentTypeOption> documentTypes, Func<DocumentEntry, Task> save,
        DocumentEntry? existing = null, IDocumentClassifier? classifier = null)
    {
        _save = save;
        _existing = existing;
        _classifier = classifier;
        DocumentTypes = documentTypes;
        if (existing is not null)
        {
            _file = existing.File;
            DocumentFilePath = existing.File?.AbsolutePath;
            DocumentName = existing.Name;
            SelectedDocumentType = documentTypes.FirstOrDefault(t => t.Key == existing.Type?.Key);
            ExpiryDate = existing.ExpiryDate;
        }

        CancelCommand = ReactiveCommand.Create(() => SlidingContentService.Instance.CloseSlidingContent(this));
        UploadCommand = ReactiveCommand.CreateFromTask(BrowseAsync);
        FileDropCommand = ReactiveCommand.CreateFromTask<DragEventArgs>(e =>
            UseFileAsync(e.DataTransfer.TryGetFile()?.TryGetLocalPath()));
        IgnoreOwnerCommand = ReactiveCommand.Create(IgnoreOwner);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        BeginLoading();
    }

    [Reactive] public string DocumentFilePath { get; set; }
    [Reactive] public bool IsOversize { get; set; }
    [Reactive] public string OversizeMessage { get; set; }
    [Reactive] public string DocumentName { get; set; }
    public IReadOnlyList<DocumentTypeOption> DocumentTypes { get; }
    [Reactive] public DocumentTypeOption SelectedDocumentType { get; set; }
    [Reactive] public DateTime? ExpiryDate { get; set; }
    [Reactive] public bool IsClassifying { get; set; }
    [Reactive] public string AiSuggestionText { get; set; }
    [Reactive] public string OwnerSuggestionText { get; set; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> UploadCommand { get; }
    public ReactiveCommand<DragEventArgs, Unit> FileDropCommand { get; }
    public ReactiveCommand<Unit, Unit> IgnoreOwnerCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    private async Task BrowseAsync()
    {
        // Without a main window, no picker opens.
        var top = TopLevel.GetTopLevel(Desktop?.MainWindow);
        if (top is null) return;

        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
        // A cancelled picker gives an empty list, so nothing changes.
        await UseFileAsync(picked.FirstOrDefault()?.TryGetLocalPath());
    }

    /// <summary>Keeps the file at <paramref name="path"/> unless it is over the limit, then asks the
    /// reader about it. Browse and drop both come here.</summary>
    private async Task UseFileAsync(string? path)
    {
        if (path is null) return;

        // An oversized file is refused and the previous file stays.
        IsOversize = new FileInfo(path).Length > MaxFileSizeInMegabytes * 1024L * 1024L;
        if (IsOversize)
        {
            OversizeMessage = string.Format(LanguageLocalizer.Instance["DocumentOversizeFormat"], MaxFileSizeInMegabytes);
            return;
        }

        _file = new AttachedFileModel { Id = Guid.NewGuid(), Name = Path.GetFileName(path), AbsolutePath = path };
        DocumentFilePath = path;
        if (string.IsNullOrWhiteSpace(DocumentName))
            DocumentName = Path.GetFileNameWithoutExtension(path);

        await SuggestAsync(path);
    }

    private async Task SuggestAsync(string path)
    {
        // Without a reader, the suggestion part stays folded.
        if (_classifier is null) return;

        // Cleared before the await, so nothing said about an earlier file shows beside this one.
        AiSuggestionText = string.Empty;
        IgnoreOwner();
        IsClassifying = true;
        try
        {
            var suggestion = await _classifier.SuggestAsync(path);
            SelectedDocumentType = DocumentTypes.FirstOrDefault(t => t.Key == suggestion.TypeKey) ?? SelectedDocumentType;
            ExpiryDate = suggestion.ExpiryDate ?? ExpiryDate;
            AiSuggestionText = LanguageLocalizer.Instance["AiDocumentSuggested"];
            if (!string.IsNullOrWhiteSpace(suggestion.Owner))
            {
                _suggestedOwner = suggestion.Owner;
                OwnerSuggestionText = string.Format(LanguageLocalizer.Instance["AiDocumentOwnerFormat"], suggestion.Owner);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Lecture d'un document");
            AiSuggestionText = LanguageLocalizer.Instance["AiDocUnavailable"];
        }
        finally
        {
            IsClassifying = false;
        }
    }

    private void IgnoreOwner()
    {
        _suggestedOwner = null;
        OwnerSuggestionText = string.Empty;
    }

    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(DocumentName))
        {
            DisplayError(LanguageLocalizer.Instance["DocumentNameRequired"]);
            return;
        }

        try
        {
            // Without a suggested owner, the edited document keeps its own.
            await _save(new DocumentEntry(DocumentName, SelectedDocumentType, ExpiryDate, _file,
                _suggestedOwner ?? _existing?.Owner));
            // The panel closes only after the save action completes; if it throws, the panel stays
            // open and shows the error.
            SlidingContentService.Instance.CloseSlidingContent(this);
        }
        catch (Exception ex)
        {
            DisplayError(LanguageLocalizer.Instance[ex.Message]);
        }
    }
}

public static class AddEditDocument
{
    /// <summary>
    /// Opens the panel on <paramref name="existing"/>, or empty, with <paramref name="save"/> bound to the
    /// real action; the task completes once the panel closes.
    /// </summary>
    public static async Task OpenAsync(IReadOnlyList<DocumentTypeOption> documentTypes, Func<DocumentEntry, Task> save,
        DocumentEntry? existing = null, IDocumentClassifier? classifier = null)
    {
        var vm = new AddEditDocumentViewModel(documentTypes, save, existing, classifier);
        await SlidingContentService.Instance.OpenSlidingContentAsync(vm, false, false, true, true);
    }
}
