using Avalonia.Markup.Xaml;
using CytaVex.Company;
using System;

namespace CytaVex.Apps.MVVM.Extensions;

/// <summary>
/// <c>{ext:CurrencySymbol}</c> — the active agency's currency symbol, resolved when
/// the markup is built.
/// </summary>
public class CurrencySymbolExtension : MarkupExtension
{
    /// <summary>
    /// Read once when the markup loads, so later currency changes do not update it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => CurrencyFormat.Current.Symbol;
}
