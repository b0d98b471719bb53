using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace CytaVex.Apps.MVVM.Controls;

/// <summary>
/// Compact toolbar Actions trigger: a flyout <see cref="Popup"/> hosting <see cref="Actions"/>,
/// with a small vertical-dots toggle. Action <see cref="Button"/>s clicked inside dismiss it.
/// </summary>
public partial class ToolbarOverflow : UserControl
{
    /// <summary>The overflow actions (stacked vertically inside the flyout popup).</summary>
    public static readonly StyledProperty<object?> ActionsProperty =
        AvaloniaProperty.Register<ToolbarOverflow, object?>(nameof(Actions));

    public ToolbarOverflow()
    {
        InitializeComponent();

        // Close the flyout when an overflow action is clicked.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // ToggleButton is itself a Button, so its own Click bubbles here too; includeSelf
            // catches the toggle and its content, and unchecking then would undo the toggle's
            // change.
            if (e.Source is Avalonia.Visual v &&
                v.FindAncestorOfType<ToggleButton>(true) == Toggle)
                return; // the toggle's own press - the ToggleButton handles opening the flyout

            // The popup's IsOpen is two-way bound to IsChecked, so unchecking closes it.
            Toggle.IsChecked = false;
        }, RoutingStrategies.Bubble);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }
}
