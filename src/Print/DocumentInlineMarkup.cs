using System.Collections.Generic;
using System.Text;

namespace CytaVex.Print.Documents;

public enum InlineKind
{
    Plain,
    Bold,
    Italic,
    Field,
}

/// <summary>One piece of formatted text. Bold and italic spans hold their content as Children.</summary>
public sealed record InlineSpan(InlineKind Kind, string Text, IReadOnlyList<InlineSpan>? Children);

/// <summary>
/// The documents' inline formatting: <c>*bold*</c>, <c>_italic_</c> and <c>{{Token}}</c> for a
/// reference field. Bold and italic nest inside each other and may hold fields. A marker without
/// its closing twin, or around nothing, is plain text.
/// </summary>
public static class DocumentInlineMarkup
{
    public static IReadOnlyList<InlineSpan> Parse(string? text)
    {
        var spans = new List<InlineSpan>();
        if (string.IsNullOrEmpty(text)) return spans;

        var plain = new StringBuilder();
        var i = 0;
        while (i < text.Length)
        {
            var ch = text[i];
            if (ch == '{' && i + 1 < text.Length && text[i + 1] == '{')
            {
                var end = text.IndexOf("}}", i + 2, System.StringComparison.Ordinal);
                if (end > i + 2 && !string.IsNullOrWhiteSpace(text[(i + 2)..end]))
                {
                    Flush(spans, plain);
                    spans.Add(new InlineSpan(InlineKind.Field, text[(i + 2)..end].Trim(), null));
                    i = end + 2;
                    continue;
                }
            }
            else if (ch is '*' or '_')
            {
                var end = text.IndexOf(ch, i + 1);
                if (end > i + 1)
                {
                    Flush(spans, plain);
                    var inner = text[(i + 1)..end];
                    spans.Add(new InlineSpan(ch == '*' ? InlineKind.Bold : InlineKind.Italic, inner, Parse(inner)));
                    i = end + 1;
                    continue;
                }
            }

            plain.Append(ch);
            i++;
        }

        Flush(spans, plain);
        return spans;
    }

    private static void Flush(List<InlineSpan> spans, StringBuilder plain)
    {
        if (plain.Length == 0) return;
        spans.Add(new InlineSpan(InlineKind.Plain, plain.ToString(), null));
        plain.Clear();
    }
}
