using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using CytaVex.Apps.MVVM.Services.Localization;
using ReactiveUI;
using System;
using System.Reactive.Linq;

namespace CytaVex.Apps.MVVM.Extensions;

/// <summary>
/// <c>{ext:LanguageLocalize Key}</c> — the localized text of a key, or of the key a binding gives
/// (<c>{ext:LanguageLocalize {ReflectionBinding Label}}</c>). The text follows
/// <see cref="LanguageLocalizer.LoadLanguage"/>.
/// </summary>
public class LanguageLocalizeExtension : MarkupExtension
{
    public LanguageLocalizeExtension(object key)
    {
        Key = key;
    }

    /// <summary>A key, or a binding that gives the key.</summary>
    public object Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (Key is IBinding keyBinding)
        {
            // Every change notification of the localizer is a new object, so the text is read
            // again on each LoadLanguage as well as whenever the key changes.
            var languageChanges = LanguageLocalizer.Instance.Changed
                .StartWith(default(IReactivePropertyChangedEventArgs<IReactiveObject>));
            return new MultiBinding
            {
                Bindings = { keyBinding, languageChanges.ToBinding() },
                Converter = new FuncMultiValueConverter<object?, string>(values =>
                    LanguageLocalizer.Instance[values.FirstOrDefault() as string]),
            };
        }

        return new Binding($"[{Key}]") { Source = LanguageLocalizer.Instance, Mode = BindingMode.OneWay };
    }
}
