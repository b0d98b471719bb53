namespace CytaVex.Apps.MVVM.Behaviors;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

/// <summary>
/// Stops DoubleTapped at this control so parent handlers do not react to double taps on it.
/// </summary>
public class SuppressDoubleTapBehavior : Behavior<Control>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.DoubleTapped += OnDoubleTapped;
    }

    /// <summary>
    /// Unhooks before the base call clears AssociatedObject.
    /// </summary>
    protected override void OnDetaching()
    {
        AssociatedObject.DoubleTapped -= OnDoubleTapped;
        base.OnDetaching();
    }

    private void OnDoubleTapped(object? sender, RoutedEventArgs e)
    {
        // Marking the event as handled will prevent it from bubbling up to other handlers.
        e.Handled = true;
    }
}
