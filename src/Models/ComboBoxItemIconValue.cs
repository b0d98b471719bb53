/*
 * Pairs an icon with a value for a combo-box entry.
 */
using Avalonia.Media;
using System;

namespace CytaVex.Apps.MVVM.Models;
public class ComboBoxItemIconValue<T>(Geometry icon, T value, bool isLocalize = true) : IComboBoxItemIconValue
{
    public Geometry Icon { get; set; } = icon;
    /// <summary>
    /// Name is the value's enum member name, or empty when none matches.
    /// </summary>
    public string Name { get; set; } = Enum.GetName(typeof(T), value) ?? string.Empty;
    public T Value { get; set; } = value;
    public bool IsLocalize { get; set; } = isLocalize;
}
