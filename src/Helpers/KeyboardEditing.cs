using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace CytaVex.Apps.MVVM.Helpers;

/// <summary>
/// Keyboard navigation decided in terms of <em>fields</em> rather than focusable
/// controls.
///
/// <para>
/// Fields are the plain single-line, editable text boxes of a form. A TextBox
/// that takes Return or is read-only is not a field.
/// </para>
/// </summary>
public static class KeyboardEditing
{
    /// <summary>True for the plain single-line <see cref="TextBox"/> a wizard fills in.</summary>
    public static bool IsASingleLineField(object element)
        => element is TextBox { AcceptsReturn: false, IsReadOnly: false };

    /// <summary>True when <paramref name="focused"/> is the form's last field.</summary>
    public static bool IsTheLastField(Visual form, object focused)
    {
        // A focused element that is not a field can never be the last field, so the tree walk is
        // skipped.
        if (!IsASingleLineField(focused))
        {
            return false;
        }
        List<TextBox> ordered = Fields(form).ToList();
        // Reference comparison; an empty form has no last field.
        return ordered.Count > 0 && ordered[^1] == focused;
    }

    /// <summary>
    /// The form's fields, in <em>visual tree</em> order.
    /// A hidden or disabled field is skipped.
    /// </summary>
    public static IEnumerable<TextBox> Fields(Visual form)
    {
        // The form itself is included. Order follows the visual tree, and TabIndex plays no part.
        return form.GetSelfAndVisualDescendants().OfType<TextBox>()
            .Where(field => IsASingleLineField(field)
                            && field.IsEffectivelyVisible && field.IsEffectivelyEnabled);
    }

    /// <summary>The form's first field.</summary>
    public static TextBox FirstField(Visual form) => Fields(form).FirstOrDefault();
}
