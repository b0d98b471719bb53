/*
 * Implements copy, cut and paste for a text box against the clipboard of its own top-level window,
 * plus a read of the main window's clipboard text. The three entry points are async void and catch
 * every exception, so a failed clipboard call is never reported to the caller. Cut reuses the
 * private copy step and edits Text only once that copy has succeeded.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CytaVex.Apps.MVVM.Helpers;

public static class TextBoxContextMenuHelper
{
    public static async void CopyContent(TextBox textbox)
    {
        try
        {
            await CopyToClipboardAsync(textbox);
        }
        catch (Exception ex)
        {
        }
    }

    public static async void CutContent(TextBox textbox)
    {
        try
        {
            // Copy first, so the selection is read before Text changes. Text that could not be
            // copied is not removed either, so nothing is lost.
            if (!await CopyToClipboardAsync(textbox))
            {
                return;
            }
            // The two selection ends are ordered with min and max, so the removal works whichever
            // end is larger.
            int start = Math.Min(textbox.SelectionStart, textbox.SelectionEnd);
            int end = Math.Max(textbox.SelectionStart, textbox.SelectionEnd);

            if (start != end)
            {
                textbox.Text = textbox.Text?.Remove(start, end - start);
            }
        }
        catch (Exception ex)
        {

        }
    }

    public static async void PasteContent(TextBox textbox)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(textbox)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            var incomingText = await clipboard.GetTextAsync();
            // Blank or whitespace-only clipboard text is ignored, so pasting it never clears the
            // selection.
            if (string.IsNullOrWhiteSpace(incomingText))
            {
                return;
            }

            var currentText = textbox.Text ?? string.Empty;
            var selectionStart = Math.Min(textbox.SelectionStart, textbox.SelectionEnd);
            var selectionEnd = Math.Max(textbox.SelectionStart, textbox.SelectionEnd);

            // Replaces the selection with the pasted text, or inserts at the caret when start
            // equals end; "abcd" with 1..3 selected and "X" pasted gives "aXd", caret at 2.
            textbox.Text = currentText.Remove(selectionStart, selectionEnd - selectionStart).Insert(selectionStart, incomingText);
            textbox.CaretIndex = selectionStart + incomingText.Length;
        }
        catch (Exception ex)
        {

        }
    }

    public static async Task<string> GetClipboardTextAsync()
    {
        // Returns an empty string, never null, when there is no desktop lifetime or clipboard.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return string.Empty;
        }

        var clipboard = TopLevel.GetTopLevel(desktop.MainWindow)?.Clipboard;
        if (clipboard is null)
        {
            return string.Empty;
        }

        return await clipboard.GetTextAsync() ?? string.Empty;
    }
    private static async Task<bool> CopyToClipboardAsync(TextBox textbox)
    {
        // A null text box or a blank selection yields false, which also stops Cut from removing
        // anything.
        var selectedText = textbox?.SelectedText;
        if (string.IsNullOrWhiteSpace(selectedText))
        {
            return false;
        }

        var clipboard = TopLevel.GetTopLevel(textbox)?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }

        await clipboard.SetTextAsync(selectedText);
        return true;
    }

}
