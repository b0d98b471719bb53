using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CytaVex.Apps.MVVM.Behaviors;

/// <summary>
/// Selects a TextBox's whole text when it gains focus, including when focus comes from a pointer
/// press.
/// </summary>
public static class SelectAllTextOnFocusBehavior
{
    // Define the attached property.
    public static readonly AttachedProperty<bool> EnableProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>(
            "Enable",
            typeof(SelectAllTextOnFocusBehavior),
            false);

    // Getter and setter methods for the attached property.
    public static bool GetEnable(TextBox textBox) =>
        textBox.GetValue(EnableProperty);

    public static void SetEnable(TextBox textBox, bool value) =>
        textBox.SetValue(EnableProperty, value);

    static SelectAllTextOnFocusBehavior()
    {
        // Subscribe to property changes.
        EnableProperty.Changed.Subscribe(args =>
        {
            if (args.Sender is not TextBox textBox)
                return;

            // Enabling twice adds GotFocus twice, since the handler is not removed first.
            if (args.NewValue.Value)
            {
                // Attach the event handler.
                textBox.GotFocus += OnGotFocus;
                // Optionally, also handle pointer presses if needed:
                textBox.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
            }
            else
            {
                // Detach the event handler if the property is disabled.
                textBox.GotFocus -= OnGotFocus;
                // Removes the tunnel handler added when the property was enabled.
                textBox.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
            }
        });
    }

    private static void OnGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            // Select all text when focus is gained.
            // Avalonia's TextBox has a SelectAll() method.
            textBox.SelectAll();
        }
    }

    /// <summary>
    /// Runs on tunnel before the TextBox acts on the press.
    /// </summary>
    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not TextBox textBox) return;
        // Once focused, presses go through so the caret can be placed normally.
        if (textBox.IsFocused) return;
        // Handling the first press stops the TextBox from placing the caret and clearing the
        // selection made by GotFocus.
        e.Handled = true;
        // Set focus to the textbox
        textBox.Focus();
    }
}
