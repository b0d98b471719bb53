/*
 * Lets markup bind an ICommand to an input element's pointer pressed, moved or released event
 * through three attached properties. The static constructor subscribes to each property's Changed
 * stream. When a value changes on an InputElement, the matching handler is removed and re-added.
 * Each shared static handler reads the element's current command when the event fires and passes
 * the event args to CanExecute and Execute as the parameter.
 */
namespace CytaVex.Apps.MVVM.Behaviors;

using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Input;

public static class EventBindings
{
    // Attached property for Pointer Pressed command.
    public static readonly AttachedProperty<ICommand?> PointerPressedCommandProperty =
        AvaloniaProperty.RegisterAttached<InputElement, ICommand?>(
            "PointerPressedCommand", typeof(EventBindings));

    // Attached property for Pointer Moved command.
    public static readonly AttachedProperty<ICommand?> PointerMovedCommandProperty =
        AvaloniaProperty.RegisterAttached<InputElement, ICommand?>(
            "PointerMovedCommand", typeof(EventBindings));

    // Attached property for Pointer Released command.
    public static readonly AttachedProperty<ICommand?> PointerReleasedCommandProperty =
        AvaloniaProperty.RegisterAttached<InputElement, ICommand?>(
            "PointerReleasedCommand", typeof(EventBindings));

    /// <summary>
    /// Runs once before the class is first used, so the Changed subscriptions exist before any
    /// property is set; they cover every element and the returned subscriptions are not kept.
    /// </summary>
    static EventBindings()
    {
        // Register property changed handlers.
        PointerPressedCommandProperty.Changed.Subscribe(OnPointerPressedCommandChanged);
        PointerMovedCommandProperty.Changed.Subscribe(OnPointerMovedCommandChanged);
        PointerReleasedCommandProperty.Changed.Subscribe(OnPointerReleasedCommandChanged);
    }

    // Getter and setter methods for the attached properties
    public static ICommand? GetPointerPressedCommand(InputElement element) =>
        element.GetValue(PointerPressedCommandProperty);

    public static ICommand? GetPointerMovedCommand(InputElement element) =>
        element.GetValue(PointerMovedCommandProperty);

    public static ICommand? GetPointerReleasedCommand(InputElement element) =>
        element.GetValue(PointerReleasedCommandProperty);

    public static void SetPointerPressedCommand(InputElement element, ICommand? value) =>
        element.SetValue(PointerPressedCommandProperty, value);

    public static void SetPointerMovedCommand(InputElement element, ICommand? value) =>
        element.SetValue(PointerMovedCommandProperty, value);

    public static void SetPointerReleasedCommand(InputElement element, ICommand? value) =>
        element.SetValue(PointerReleasedCommandProperty, value);

    // Attach the pointer pressed event.
    private static void OnPointerPressedCommandChanged(AvaloniaPropertyChangedEventArgs<ICommand?> e)
    {
        if (e.Sender is InputElement element)
        {
            // Unsubscribing first means that replacing one command with another leaves a single
            // subscription, because the same static handler is added each time.
            element.PointerPressed -= Element_PointerPressed;

            // Resubscribes when the change carries a value. Since the handler reads the property
            // when the event fires, a null command there just does nothing.
            if (e.NewValue.HasValue)
            {
                element.PointerPressed += Element_PointerPressed;
            }
        }
    }

    // Attach the pointer moved event.
    private static void OnPointerMovedCommandChanged(AvaloniaPropertyChangedEventArgs<ICommand?> e)
    {
        if (e.Sender is InputElement element)
        {
            element.PointerMoved -= Element_PointerMoved;

            if (e.NewValue.HasValue)
            {
                element.PointerMoved += Element_PointerMoved;
            }
        }
    }

    // Attach the pointer released event.
    private static void OnPointerReleasedCommandChanged(AvaloniaPropertyChangedEventArgs<ICommand?> e)
    {
        if (e.Sender is InputElement element)
        {
            element.PointerReleased -= Element_PointerReleased;

            if (e.NewValue.HasValue)
            {
                element.PointerReleased += Element_PointerReleased;
            }
        }
    }

    // Event handler for Pointer Pressed.
    private static void Element_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The handlers are static and shared, so the element comes from sender and its command is
        // looked up per event rather than captured.
        if (sender is not InputElement element) return;
        var command = GetPointerPressedCommand(element);
        // Comparing with true turns a null command's null result into false, so Execute runs only
        // when a command exists and accepts these event args.
        if (command?.CanExecute(e) == true)
        {
            command.Execute(e);
        }
    }

    // Event handler for Pointer Moved.
    private static void Element_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not InputElement element) return;
        var command = GetPointerMovedCommand(element);
        if (command?.CanExecute(e) == true)
        {
            command.Execute(e);
        }
    }

    // Event handler for Pointer Released.
    private static void Element_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Same flow as the pressed handler, with the released args passed as the command
        // parameter.
        if (sender is not InputElement element) return;
        var command = GetPointerReleasedCommand(element);
        if (command?.CanExecute(e) == true)
        {
            command.Execute(e);
        }
    }
}
