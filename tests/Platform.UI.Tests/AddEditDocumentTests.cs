/*
 * Tests drive the add/edit-document panel's view model through a simulated file drop and its save
 * command. DropAsync builds a headless window, resolves a path to a storage file and feeds it to
 * FileDropCommand inside a drop event, as the view would. The first test opens the panel through
 * AddEditDocument.OpenAsync, takes its view model from the top of the sliding content stack, and
 * checks that a blank name blocks saving while a named, typed document reaches the callback and
 * completes the returned task. The second builds the view model directly and drops a file one byte
 * over the size limit.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CytaVex.Apps.MVVM.Controls.ViewModels;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using Xunit;

namespace Platform.UI.Tests;

public class AddEditDocumentTests
{
    private static readonly DocumentTypeOption[] Types = [new("id", "DocumentTypeId")];

    /// <summary>Drops the file at <paramref name="path"/> on the panel, as the view does.</summary>
    private static async Task DropAsync(AddEditDocumentViewModel vm, string path)
    {
        var window = new Window();
        // Each test writes its file before dropping it, so this lookup has a real file to resolve.
        var file = await window.StorageProvider.TryGetFileFromPathAsync(path);
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(file));
        await vm.FileDropCommand.Execute(new DragEventArgs(DragDrop.DropEvent, data, window, default, KeyModifiers.None));
    }

    [AvaloniaFact]
    public async Task Save_needs_a_name_then_hands_the_document_over_and_closes()
    {
        // The GUID keeps concurrent or repeated runs from sharing a temp file, and gives the
        // expected default name its own unique value.
        var path = Path.Combine(Path.GetTempPath(), $"passport-{Guid.NewGuid()}.pdf");
        File.WriteAllText(path, "pdf");
        DocumentEntry saved = null;
        var closed = AddEditDocument.OpenAsync(Types, d => { saved = d; return Task.CompletedTask; });
        // OpenAsync has just pushed the panel, so the last sliding content is its view model; the
        // returned task stays pending until the panel closes.
        var vm = (AddEditDocumentViewModel)SlidingContentService.Instance.Contents[^1].ContentVm;

        await DropAsync(vm, path);
        Assert.Equal(path, vm.DocumentFilePath);
        Assert.Equal(Path.GetFileNameWithoutExtension(path), vm.DocumentName);

        // A whitespace-only name counts as missing: Save only sets SaveErrorText, and neither
        // calls back nor closes the panel.
        vm.DocumentName = " ";
        await vm.SaveCommand.Execute();
        Assert.Equal(LanguageLocalizer.Instance["DocumentNameRequired"], vm.SaveErrorText);
        Assert.Null(saved);
        Assert.False(closed.IsCompleted);

        vm.DocumentName = "Passport";
        vm.SelectedDocumentType = Types[0];
        await vm.SaveCommand.Execute();
        Assert.Equal(("Passport", Types[0], path), (saved.Name, saved.Type, saved.File.AbsolutePath));
        Assert.True(closed.IsCompleted);
        // A view bound to the attached file's name hears of a rename.
        Assert.PropertyChanged(saved.File, nameof(saved.File.Name), () => saved.File.Name = "renamed.pdf");
        File.Delete(path);
    }

    [AvaloniaFact]
    public async Task An_oversized_file_is_refused()
    {
        var path = Path.GetTempFileName();
        using (var stream = File.OpenWrite(path))
            stream.SetLength(AddEditDocumentViewModel.MaxFileSizeInMegabytes * 1024L * 1024L + 1);
        // Built directly rather than through OpenAsync, so nothing is pushed onto the sliding
        // content stack.
        var vm = new AddEditDocumentViewModel(Types, _ => Task.CompletedTask);

        await DropAsync(vm, path);
        Assert.True(vm.IsOversize);
        Assert.Equal(string.Format(LanguageLocalizer.Instance["DocumentOversizeFormat"], 10), vm.OversizeMessage);
        // A refused drop leaves both path and name unset instead of filling them from the file.
        Assert.Null(vm.DocumentFilePath);
        Assert.Null(vm.DocumentName);
        File.Delete(path);
    }
}
