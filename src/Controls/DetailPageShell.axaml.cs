/*
 * A reusable page frame built as an Avalonia UserControl, exposing seven styled properties: a
 * string title, a bool header-over-cover flag, and five untyped object slots for cover, icon,
 * meta, actions and page content. Values live in Avalonia's property system, so each can be set
 * from markup, bound or styled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CytaVex.Apps.MVVM.Controls;

public partial class DetailPageShell : UserControl
{
    /// <summary>
    /// Registered without a default, so Title starts as null until set.
    /// </summary>
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<DetailPageShell, string?>(nameof(Title));

    /// <summary>
    /// Typed as object so callers can supply any content, from plain text to a whole control;
    /// starts null.
    /// </summary>
    public static readonly StyledProperty<object?> CoverProperty =
        AvaloniaProperty.Register<DetailPageShell, object?>(nameof(Cover));

    public static readonly StyledProperty<object?> IconProperty =
        AvaloniaProperty.Register<DetailPageShell, object?>(nameof(Icon));

    public static readonly StyledProperty<object?> MetaProperty =
        AvaloniaProperty.Register<DetailPageShell, object?>(nameof(Meta));

    public static readonly StyledProperty<object?> ActionsProperty =
        AvaloniaProperty.Register<DetailPageShell, object?>(nameof(Actions));

    /// <summary>
    /// Explicitly defaults to false.
    /// </summary>
    public static readonly StyledProperty<bool> HeaderOverCoverProperty =
        AvaloniaProperty.Register<DetailPageShell, bool>(nameof(HeaderOverCover), defaultValue: false);

    public static readonly StyledProperty<object?> PageContentProperty =
        AvaloniaProperty.Register<DetailPageShell, object?>(nameof(PageContent));

    /// <summary>
    /// Loads the markup paired with this class at construction.
    /// </summary>
    public DetailPageShell() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// These wrappers only forward to GetValue and SetValue; bindings and styles write the property
    /// directly and skip them, so logic added here may not run.
    /// </summary>
    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? Cover
    {
        get => GetValue(CoverProperty);
        set => SetValue(CoverProperty, value);
    }

    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public object? Meta
    {
        get => GetValue(MetaProperty);
        set => SetValue(MetaProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    public bool HeaderOverCover
    {
        get => GetValue(HeaderOverCoverProperty);
        set => SetValue(HeaderOverCoverProperty, value);
    }

    public object? PageContent
    {
        get => GetValue(PageContentProperty);
        set => SetValue(PageContentProperty, value);
    }
}
