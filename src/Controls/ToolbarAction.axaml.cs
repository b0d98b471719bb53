/*
 * A reusable toolbar button whose icon geometry, label text, suffix, command, command parameter
 * and destructive flag are styled properties, so markup can set, style or bind them. A click on
 * the inner element named Action is re-raised as this control's own bubbling Click routed event,
 * which lets ancestors handle it.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace CytaVex.Apps.MVVM.Controls;

public partial class ToolbarAction : UserControl
{
    public static readonly StyledProperty<Geometry> IconProperty =
        AvaloniaProperty.Register<ToolbarAction, Geometry>(nameof(Icon));

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<ToolbarAction, string>(nameof(Text));

    public static readonly StyledProperty<string> SuffixProperty =
        AvaloniaProperty.Register<ToolbarAction, string>(nameof(Suffix));

    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<ToolbarAction, ICommand?>(nameof(Command));

    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<ToolbarAction, object?>(nameof(CommandParameter));

    /// <summary>
    /// Only this property gives an explicit default, false. The others start at their type's
    /// default, such as null.
    /// </summary>
    public static readonly StyledProperty<bool> IsDestructiveProperty =
        AvaloniaProperty.Register<ToolbarAction, bool>(nameof(IsDestructive), false);

    /// <summary>
    /// Bubble routing carries each raised Click from this control up through its ancestors until a
    /// handler marks it handled.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent =
        RoutedEvent.Register<ToolbarAction, RoutedEventArgs>(nameof(Click), RoutingStrategies.Bubble);

    public ToolbarAction()
    {
        // Action is only assigned once InitializeComponent has loaded the markup, so the
        // subscription below must come after this call.
        InitializeComponent();

        // The new event names this control as its source, so handlers see the ToolbarAction rather
        // than the inner button.
        Action.Click += (_, _) => RaiseEvent(new RoutedEventArgs(ClickEvent, this));
    }

    public event EventHandler<RoutedEventArgs>? Click
    {
        // The CLR event just wraps the routed event, so handlers added here and through AddHandler
        // share one handler list.
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    public Geometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? Suffix
    {
        get => GetValue(SuffixProperty);
        set => SetValue(SuffixProperty, value);
    }

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public bool IsDestructive
    {
        get => GetValue(IsDestructiveProperty);
        set => SetValue(IsDestructiveProperty, value);
    }
}
