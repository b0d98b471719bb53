/*
 * Moves keyboard focus to the attached control whenever the bound IsFocused property turns true,
 * first closing every open popup found under the control's top level.
 */
namespace CytaVex.Apps.MVVM.Behaviors;

using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

public class FocusOnConditionBehavior : Behavior<Control>
{
    // Define a property that can be bound to an Observable or a ViewModel property  
    public static readonly StyledProperty<bool> IsFocusedProperty =
        AvaloniaProperty.Register<FocusOnConditionBehavior, bool>(nameof(IsFocused));

    public bool IsFocused
    {
        get => GetValue(IsFocusedProperty);
        set => SetValue(IsFocusedProperty, value);
    }

    /// <summary>
    /// GetObservable also emits the current value on subscription, so a true already bound at
    /// attach time focuses the control straight away.
    /// </summary>
    protected override void OnAttached()
    {
        base.OnAttached();
        
        // Subscribe to property changes  
        this.GetObservable<bool>(IsFocusedProperty).Subscribe(OnIsFocusedChanged);
    }

    private void OnIsFocusedChanged(bool isFocused)
    {
        // A false value does nothing, so clearing IsFocused does not take focus away.
        if (!isFocused) return;   
        if (AssociatedObject is null) return;
        var topLevel = TopLevel.GetTopLevel(AssociatedObject);
        var popups = topLevel?
            .GetVisualDescendants()
            .OfType<Popup>()
            .Where(p => p.IsOpen);

        // popups is null when no top level is found, and the empty fallback skips the closing
        // step.
        foreach (var popup in popups ?? [])
            popup.IsOpen = false;
        AssociatedObject.Focus(NavigationMethod.Unspecified);
        // Raising GotFocusEvent by hand makes GotFocus handlers on the control run after Focus, in
        // addition to any the focus change itself raised.
        AssociatedObject.RaiseEvent(new GotFocusEventArgs { RoutedEvent = InputElement.GotFocusEvent });
    }
}
