using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.MVVM.Controls;

/// <summary>
/// Item interne du segmented header. Porte le key + le texte + l'état actif.
/// </summary>
public sealed class SegmentedTabItem : ReactiveObject
{
    public SegmentedTabItem(string key)
    {
        Key = key;
        Text = string.Empty;
    }

    public string Key { get; }

    [Reactive]
    public string Text { get; set; }

    /// <summary>
    /// Only code in this assembly can switch the active state.
    /// </summary>
    [Reactive]
    public bool IsActive { get; internal set; }
}
