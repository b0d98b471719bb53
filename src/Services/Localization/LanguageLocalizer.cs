/*
 * Serves translated UI strings by key from JSON assets. Lookups try the loaded language first,
 * then English, then return the key itself. LoadLanguage fills the tables, sets the thread
 * cultures and raises indexer change notifications, so bindings on the shared Instance re-read
 * every string.
 */
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Platform;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Collections.Generic;

namespace CytaVex.Apps.MVVM.Services.Localization;

public class LanguageLocalizer : ReactiveObject
{
    private const string IndexerName = "Item";
    private const string IndexerArrayName = "Item[]";

    public static LanguageLocalizer Instance { get; } = new();
    private static readonly CultureInfo FrenchCulture = new("fr-FR");
    private static readonly CultureInfo EnglishCulture = new("en-US");

    [Reactive] public string Language { get; set; }

    /// <summary>
    /// Any code other than "fr" maps to en-US, so "de" formats as English.
    /// </summary>
    public CultureInfo Culture => Language switch
    {
        "fr" => FrenchCulture,
        _ => EnglishCulture,
    };

    private Dictionary<string, string>? _englishLanguageValues;
    private Dictionary<string, string>? _languageValues;

    public LanguageLocalizer()
    {
        Language = "en";
    }

    public string this[string key]
    {
        get
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            
            if (_languageValues != null && _languageValues.TryGetValue(key, out string? value))
            {
                // As the JSON is escaping the `\` in `\n`, we need to replace escaped `\n` with `\n`.
                return value.Replace("\\n", "\n");
            }

            // This is reached when the current table lacks the key, or before any LoadLanguage
            // call, when both tables are null.
            if (_englishLanguageValues != null && _englishLanguageValues.TryGetValue(key, out string? englishValue))
            {
                return englishValue.Replace("\\n", "\n");
            }

            // Unknown keys come back as the key itself, so a missing entry shows as the raw key,
            // not as blank text.
            return key;
        }
    }

    public void LoadLanguage(string language)
    {
        Uri assetEnglish = new Uri("avares://Platform.UI/Assets/Languages/en.json");
        Uri assetUri = new Uri("avares://Platform.UI/Assets/Languages/" + language + ".json");
        // An unknown code loads the English file, but Language still takes the requested code
        // below.
        if (!AssetLoader.Exists(assetUri))
            assetUri = assetEnglish;
        
        using StreamReader languageReader = new StreamReader(AssetLoader.Open(assetUri), Encoding.UTF8);
        _languageValues =
            JsonConvert.DeserializeObject<Dictionary<string, string>>(languageReader.ReadToEnd());

        // The English fallback is read only once and kept across later language switches.
        if (_englishLanguageValues == null)
        {
            using StreamReader englishReader = new StreamReader(AssetLoader.Open(assetEnglish), Encoding.UTF8);
            _englishLanguageValues = JsonConvert.DeserializeObject<Dictionary<string, string>>(englishReader.ReadToEnd());
        }
        
        Language = language;
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.CurrentCulture = Culture;
        
        Invalidate();
    }

    private void Invalidate()
    {
        // Both indexer property names are raised so bindings to either form refresh.
        this.RaisePropertyChanged(IndexerName);
        this.RaisePropertyChanged(IndexerArrayName);
    }
    public string PageOfPages(int page, int totalPages)
    {
        // PageOfPages(2, 5) gives "2", the translated "Of" text, then "5".
        return $"{page} {Instance["Of"]} {totalPages}";
    }

    public string ShowingResultOfResults(int result, int totalResults)
    {
        return $"{Instance["ShowingResults"]} {result} {Instance["Of"]} {totalResults}";
    }
}
