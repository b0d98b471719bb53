/*
 * Makes typed letters upper-case in a TextBox: a tunnelling text-input handler replaces the
 * current selection with the upper-cased input and marks the event handled, so the box does not
 * insert the original.
 */
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using CytaVex.Apps.MVVM.Helpers;
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace CytaVex.Apps.MVVM.Behaviors
{
    public class UppercaseBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject?.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
        }
        protected override void OnDetaching()
        {
            AssociatedObject?.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
            base.OnDetaching();
        }
        private static void OnTextInput(object? sender, TextInputEventArgs e)
        {
            if (sender is not TextBox tb) return;
            var text = e.Text;
            // Input that contains no letter is left for the TextBox to insert.
            if (string.IsNullOrEmpty(text) || !text.Any(char.IsLetter)) return;

            e.Handled = true;

            var currentText = tb.Text ?? "";
            var selStart = Math.Min(tb.SelectionStart, tb.SelectionEnd);
            var selEnd = Math.Max(tb.SelectionStart, tb.SelectionEnd);

            // With "ab" selected in "xaby" and "c" typed, the selection is removed, "C" is
            // inserted and the text becomes "xCy", with the caret at 1 + 1 = 2. ToUpper follows
            // the current culture.
            tb.Text = currentText.Remove(selStart, selEnd - selStart).Insert(selStart, text.ToUpper());
            tb.CaretIndex = selStart + text.Length;
        }
    }
}
