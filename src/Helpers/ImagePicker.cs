using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CytaVex.Apps.MVVM.Helpers;

/// <summary>
/// One image the user picked off disk, with its bytes held in memory rather
/// than as a path.
/// </summary>
public sealed record PickedImage(string Name, byte[] Content);

/// <summary>
/// Shows the native image dialog and reads what comes back, into memory.
/// </summary>
public static class ImagePicker
{
    /// <summary>
    /// The picked file, copied into memory — safe to keep once the dialog is
    /// gone — or <see langword="null"/> when no window could own the dialog or
    /// nothing was picked.
    /// </summary>
    public static async Task<PickedImage> PickAsync()
    {
        // Without a desktop main window the dialog has nowhere to attach.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return null;
        }
        // Null when there is no main window yet.
        TopLevel topLevel = TopLevel.GetTopLevel(desktop.MainWindow);
        if (topLevel == null)
        {
            return null;
        }
        // Single selection, so files[0] below is the whole choice.
        IReadOnlyList<IStorageFile> files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Images") { Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.heic"] }],
        });
        // A cancelled dialog comes back as an empty list.
        if (files.Count == 0)
        {
            return null;
        }
        // The stream is disposed on return, so the whole file is copied out first, whatever its
        // size.
        await using Stream stream = await files[0].OpenReadAsync();
        using MemoryStream memory = new();
        await stream.CopyToAsync(memory);
        return new PickedImage(files[0].Name, memory.ToArray());
    }
}
