using System;
using System.Linq;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using CytaVex.Apps.MVVM.Services.Localization;

namespace CytaVex.Apps.MVVM.Extensions;

/// <summary>
/// <c>{ext:LanguageLocalize Key}</c> — the text of a key in the loaded language, following
/// LoadLanguage. The key may itself come from a binding.
/// </summary>
public class LanguageLocalizeExtension(object key) : MarkupExtension
{
    private static readonly IMultiValueConverter KeyToText =
        new FuncMultiValueConverter<object, string>(values => LanguageLocalizer.Instance[values.FirstOrDefault() as string]);

    public object Key { get; set; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (Key is IBinding keyBinding)
        {
            // The language is the second source, so the text follows both the key and LoadLanguage.
            return new MultiBinding
            {
                Bindings = { keyBinding, new Binding(nameof(LanguageLocalizer.Language)) { Source = LanguageLocalizer.Instance } },
                Converter = KeyToText,
            };
        }

        // The localizer raises "Item[]" on LoadLanguage, which refreshes an indexer binding.
        return new Binding($"[{Key}]") { Source = LanguageLocalizer.Instance, Mode = BindingMode.OneWay };
    }
}
