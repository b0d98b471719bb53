using System;
using System.Linq;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using CytaVex.Apps.MVVM.Services.Localization;
using ReactiveUI;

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
            // The localizer's changes are the second source, so the text follows both the key and
            // LoadLanguage. Language alone would miss the first LoadLanguage("en"), which leaves it
            // unchanged; each change notification is a new object, so every one reads the text again.
            var localizerChanges = LanguageLocalizer.Instance.Changed
                .StartWith(default(IReactivePropertyChangedEventArgs<IReactiveObject>));
            return new MultiBinding
            {
                Bindings = { keyBinding, localizerChanges.ToBinding() },
                Converter = KeyToText,
            };
        }

        // The localizer raises "Item[]" on LoadLanguage, which refreshes an indexer binding.
        return new Binding($"[{Key}]") { Source = LanguageLocalizer.Instance, Mode = BindingMode.OneWay };
    }
}
