/*
 * Avalonia user control that builds its visuals from its XAML markup and exposes seven styled
 * properties: a string Title and six object slots for header, subtitle, filter chips, toolbar,
 * page content and footer. Because they are styled properties, each can be set from markup, styles
 * or bindings, and changes raise property notifications.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CytaVex.Apps.MVVM.Controls;

public partial class ListPageShell : UserControl
{
    /// <summary>
    /// Registered with no default, so Title is null until something sets it.
    /// </summary>
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<ListPageShell, string?>(nameof(Title));

    /// <summary>
    /// Typed as object so a slot can hold a string, a control or any data object.
    /// </summary>
    public static readonly StyledProperty<object?> HeaderProperty =
        AvaloniaProperty.Register<ListPageShell, object?>(nameof(Header));

    public static readonly StyledProperty<object?> SubtitleProperty =
        AvaloniaProperty.Register<ListPageShell, object?>(nameof(Subtitle));

    public static readonly StyledProperty<object?> FilterChipsProperty =
        AvaloniaProperty.Register<ListPageShell, object?>(nameof(FilterChips));

    public static readonly StyledProperty<object?> ToolbarProperty =
        AvaloniaProperty.Register<ListPageShell, object?>(nameof(Toolbar));

    /// <summary>
    /// A separate property from the inherited Content property of UserControl.
    /// </summary>
    public static readonly StyledProperty<object?> PageContentProperty =
        AvaloniaProperty.Register<ListPageShell, object?>(nameof(PageContent));

    public static readonly StyledProperty<object?> FooterProperty =
        AvaloniaProperty.Register<ListPageShell, object?>(nameof(Footer));

    public ListPageShell()
    {
        // Loads the matching markup for this class in the constructor, so the visual tree exists
        // before the control is used.
        AvaloniaXamlLoader.Load(this);
    }

    public string? Title
    {
        // Reads through the property system rather than a backing field, so a value set by a style
        // or binding is returned here.
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public object? Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public object? FilterChips
    {
        get => GetValue(FilterChipsProperty);
        set => SetValue(FilterChipsProperty, value);
    }

    public object? Toolbar
    {
        get => GetValue(ToolbarProperty);
        set => SetValue(ToolbarProperty, value);
    }

    public object? PageContent
    {
        get => GetValue(PageContentProperty);
        set => SetValue(PageContentProperty, value);
    }

    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }
}
