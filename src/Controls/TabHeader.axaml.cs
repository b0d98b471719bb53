/*
 * Defines a user control whose icon geometry and text are Avalonia styled properties, so markup
 * can bind or style them; the constructor loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace CytaVex.Apps.MVVM.Controls;

public partial class TabHeader : UserControl
{
    public static readonly StyledProperty<Geometry> IconProperty =
        AvaloniaProperty.Register<TabHeader, Geometry>(nameof(Icon));

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<TabHeader, string>(nameof(Text));

    public TabHeader()
    {
        InitializeComponent();
    }

    /// <summary>
    /// These wrappers only forward to the property system, so values from styles or bindings show
    /// up here too.
    /// </summary>
    public Geometry Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
