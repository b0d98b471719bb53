/*
 * A table column's visibility toggle, identified by key and label key; only visibility can change
 * after construction.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.MVVM.Models;

public class ColumnOption : ReactiveObject
{
    public ColumnOption(string key, string labelKey, bool isVisible = true, bool isLocked = false)
    {
        Key = key;
        LabelKey = labelKey;
        // A locked column is forced visible, whatever isVisible says.
        IsVisible = isVisible || isLocked; 
        IsLocked = isLocked;
    }

    public string Key { get; }
    public string LabelKey { get; }
    
    [Reactive]
    public bool IsVisible { get; set;  }

    public bool IsLocked { get; }
}
