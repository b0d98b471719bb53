using System.Collections.Generic;
using System.Linq;
using CytaVex.Apps.MVVM.Models;

namespace CytaVex.Apps.MVVM.ViewModels;

/// <summary>The column options of one list, which ColumnVisibility applies to its grid by key.</summary>
public class ColumnVisibilitySet(IEnumerable<ColumnOption> options)
{
    public IReadOnlyList<ColumnOption> Options { get; } = options.ToList();

    /// <summary>The option with that key, or null.</summary>
    public ColumnOption this[string key] => Options.FirstOrDefault(option => option.Key == key);
}
