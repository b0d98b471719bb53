using Avalonia.Metadata;

// The library's controls are usable in axaml without a prefix, like Avalonia's own.
[assembly: XmlnsDefinition("https://github.com/avaloniaui", "CytaVex.Apps.MVVM.Controls")]
