using System;
using System.Globalization;
using System.Text;

namespace CytaVex.Apps.MVVM.Helpers;

/// <summary>
/// Folds text the way a person types a search for it.
///
/// <para>
/// Comparing lower-cased text alone means <c>geneve</c> never finds <c>Genève</c>,
/// so a name that carries an accent could not be found from a plain keyboard.
/// </para>
/// </summary>
public static class SearchText
{
    /// <summary>Lower-cased with every combining mark removed — <c>Château</c> reads <c>chateau</c>.</summary>
    public static string Fold(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        string normalized = text.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new(normalized.Length);
        foreach (char character in normalized)
        {
            // FormD splits <c>é</c> into <c>e</c> and a combining acute — keeping the
            // letter and dropping the mark is what makes a typed <c>e</c> match.
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }
        // Recomposes what is left after the marks are removed, so both sides of a match end in the
        // same form.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    public static bool Matches(string text, string typed)
    {
        // An empty or blank query matches every text, so a cleared search box shows everything.
        if (string.IsNullOrWhiteSpace(typed))
        {
            return true;
        }
        // Both sides are folded, so "geneve" finds "Genève" as an ordinal substring; only the
        // query is trimmed.
        return Fold(text).Contains(Fold(typed.Trim()), StringComparison.Ordinal);
    }
}
