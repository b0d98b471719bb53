using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using CytaVex.Print.Documents;
using System.Collections.Generic;

namespace CytaVex.Apps.MVVM.Helpers;

/// <summary>
/// The on-screen twin of the documents' inline formatting: the markup parsed by
/// <see cref="DocumentInlineMarkup"/>, drawn as real <see cref="Run"/>s in one
/// wrapping flow.
/// </summary>
public static class InlineMarkup
{
    /// <summary>The raw markup text to display.</summary>
    public static readonly AttachedProperty<string> TextProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, string>("Text", typeof(InlineMarkup));

    /// <summary>
    /// The friendly names for reference tokens. Tokens without a declared name
    /// are shown as they are.
    /// </summary>
    public static readonly AttachedProperty<IReadOnlyDictionary<string, string>> NamesProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, IReadOnlyDictionary<string, string>>("Names", typeof(InlineMarkup));

    static InlineMarkup()
    {
        // Either property rebuilds, so Text and Names can be set in any order and the last rebuild
        // applies both.
        TextProperty.Changed.AddClassHandler<TextBlock>(Rebuild);
        NamesProperty.Changed.AddClassHandler<TextBlock>(Rebuild);
    }

    public static string GetText(TextBlock target) => target.GetValue(TextProperty);

    public static void SetText(TextBlock target, string value) => target.SetValue(TextProperty, value);

    public static IReadOnlyDictionary<string, string> GetNames(TextBlock target) => target.GetValue(NamesProperty);

    public static void SetNames(TextBlock target, IReadOnlyDictionary<string, string> value) => target.SetValue(NamesProperty, value);

    /// <summary>
    /// Rebuilds the inline list from the markup. Fires on <em>either</em> property, so
    /// a vocabulary can change without the text moving, and vice versa.
    /// </summary>
    private static void Rebuild(TextBlock target, AvaloniaPropertyChangedEventArgs args)
    {
        InlineCollection inlines = target.Inlines;
        if (inlines == null)
        {
            // Nothing to fill when the block has no inline collection.
            return;
        }
        // Each rebuild replaces the whole flow and never appends to it.
        inlines.Clear();
        // Names may be null, and tokens then show as written.
        IReadOnlyDictionary<string, string> names = target.GetValue(NamesProperty);
        foreach (InlineSpan span in DocumentInlineMarkup.Parse(target.GetValue(TextProperty)))
        {
            inlines.Add(Build(span, names));
        }
    }

    /// <summary>
    /// Bold and italic nest through Wrap, a field becomes a chip showing its friendly name, and
    /// anything else is plain text.
    /// </summary>
    private static Inline Build(InlineSpan span, IReadOnlyDictionary<string, string> names)
        => span.Kind switch
        {
            InlineKind.Bold => Wrap(span, FontWeight.SemiBold, FontStyle.Normal, names),
            InlineKind.Italic => Wrap(span, FontWeight.Normal, FontStyle.Italic, names),
            InlineKind.Field => Chip(Name(span.Text, names)),
            _ => new Run(span.Text),
        };

    /// <summary>The friendly name for a reference token: its declared word, or the token.</summary>
    private static string Name(string token, IReadOnlyDictionary<string, string> names)
        => names != null && names.TryGetValue(token, out string name) ? name : token;

    private static Inline Wrap(InlineSpan span, FontWeight weight, FontStyle style,
        IReadOnlyDictionary<string, string> names)
    {
        Span host = new() { FontWeight = weight, FontStyle = style };
        // A bold or italic span without parsed children is drawn as one plain run of its own text.
        foreach (InlineSpan child in span.Children
            ?? [new InlineSpan(InlineKind.Plain, span.Text, null)])
        {
            // Recursing through Build lets a field chip or the other style sit inside bold or
            // italic.
            host.Inlines.Add(Build(child, names));
        }
        return host;
    }

    /// <summary>
    /// A reference token, painted as a chip styled by the <c>TokenChip</c> class.
    /// </summary>
    private static Inline Chip(string token)
        => new InlineUIContainer
        {
            BaselineAlignment = BaselineAlignment.Center,
            Child = new Border
            {
                Classes = { "TokenChip" },
                Child = new TextBlock { Text = token },
            },
        };
}
