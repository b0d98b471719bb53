using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CytaVex.Apps.MVVM.Controls;

/// <summary>
/// Banner fixe à afficher en bas d'un TabItem quand la sauvegarde du dossier a échoué.
/// Visible tant que la propriété SaveErrorText du DataContext est non vide.
/// Compact=True affiche la variante compacte du banner.
/// </summary>
public partial class SaveErrorBanner : UserControl
{
    /// <summary>
    /// Read by the XAML through ElementName=Root: true shows only the stretched border with Micro
    /// text, false only the centred border.
    /// </summary>
    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<SaveErrorBanner, bool>(nameof(Compact));

    public SaveErrorBanner()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }
}
