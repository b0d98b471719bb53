/*
 * Capitalises the text of a TextBox when it loses focus: the first non-blank character is
 * upper-cased, everything after it is lower-cased, and leading blanks are kept.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using System;
using System.Linq;

namespace CytaVex.Apps.MVVM.Behaviors
{
    public class CapitalOnLostFocusBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject != null)
            {
                AssociatedObject.LostFocus += OnLostFocus;
            }
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject != null)
            {
                AssociatedObject.LostFocus -= OnLostFocus;
            }
            base.OnDetaching();
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (AssociatedObject == null || string.IsNullOrWhiteSpace(AssociatedObject.Text))
                return;

            var original = AssociatedObject.Text;

            var leadingSpaces = original.TakeWhile(char.IsWhiteSpace).Count();

            if (leadingSpaces >= original.Length)
                return;

            char firstCapital = char.ToUpper(original[leadingSpaces]);
            // Example: "  hELLO wORLD" has two leading blanks, so 'h' becomes 'H' and "ELLO wORLD"
            // becomes "ello world", giving "  Hello world"; the case inside the rest is not kept,
            // so "McDonald" becomes "Mcdonald".
            string rest = original.Substring(leadingSpaces + 1).ToLower();

            AssociatedObject.Text = original.Substring(0, leadingSpaces) + firstCapital + rest;
        }
    }
}
