/*
 * Exposes a year number and two optional commands as Avalonia styled properties, so a parent view
 * can set, bind or style them on this control.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace CytaVex.Apps.MVVM.Controls;

public partial class YearStepper : UserControl
{
    /// <summary>
    /// Registered with no default value, so Year reads 0 until it is set or bound.
    /// </summary>
    public static readonly StyledProperty<int> YearProperty =
        AvaloniaProperty.Register<YearStepper, int>(nameof(Year));

    /// <summary>
    /// Both command properties default to null when nothing is assigned.
    /// </summary>
    public static readonly StyledProperty<ICommand?> PreviousCommandProperty =
        AvaloniaProperty.Register<YearStepper, ICommand?>(nameof(PreviousCommand));

    public static readonly StyledProperty<ICommand?> NextCommandProperty =
        AvaloniaProperty.Register<YearStepper, ICommand?>(nameof(NextCommand));

    public YearStepper() => InitializeComponent();

    public int Year
    {
        // The accessors only forward to GetValue and SetValue, so a value that arrives through a
        // binding or a style is what this property returns.
        get => GetValue(YearProperty);
        set => SetValue(YearProperty, value);
    }

    public ICommand? PreviousCommand
    {
        get => GetValue(PreviousCommandProperty);
        set => SetValue(PreviousCommandProperty, value);
    }

    public ICommand? NextCommand
    {
        get => GetValue(NextCommandProperty);
        set => SetValue(NextCommandProperty, value);
    }
}
