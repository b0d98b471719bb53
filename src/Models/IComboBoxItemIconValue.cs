using Avalonia.Media;

namespace CytaVex.Apps.MVVM.Models;

/// <summary>A combo box row with an icon, whatever the type of its value.</summary>
public interface IComboBoxItemIconValue
{
    Geometry Icon { get; set; }

    string Name { get; set; }

    bool IsLocalize { get; set; }
}
