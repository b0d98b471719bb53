using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Reactive;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CytaVex.Apps.MVVM.Services.Logging;

namespace CytaVex.Apps.MVVM.Controls;

/// <summary>
/// Sélection d'une entité (contact, bien, bail, mandat...) avec auto-
/// complétion en direct.
///
/// Comportement :
/// - la liste se montre quand la zone de saisie reçoit le focus ou au clic ;
/// - les suggestions sont filtrées selon le texte tapé ;
/// - un clic sur le bouton « croix » vide le champ.
/// </summary>
public partial class EntityPicker : UserControl
{
    // Limiter à cinq suggestions garde un panneau déroulant compact, le
    // reste se tape.
    public const int MaxSuggestions = 5;

    // Évite la re-synchronisation bidirectionnelle quand l'auto-complétion
    // recopie ses valeurs.
    private bool _syncing;

    // Zone de saisie interne de l'AutoCompleteBox (PART_TextBox), utilisée
    // pour ramener l'affichage au début du texte.
    private TextBox? _inner;

    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<EntityPicker, IEnumerable?>(nameof(ItemsSource));

    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<EntityPicker, object?>(nameof(SelectedItem), default, false, Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<EntityPicker, string?>(nameof(Watermark));

    public static readonly StyledProperty<string> DisplayMemberPathProperty =
        AvaloniaProperty.Register<EntityPicker, string>(nameof(DisplayMemberPath), "Name");

    // Texte couramment tapé (saisie en cours ou valeur acceptée).
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<EntityPicker, string?>(nameof(Text), default, false, Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Autorise la validation de ce qui est tapé, même quand la liste
    /// n'offre aucune suggestion. Sans option, le texte libre est
    /// effacé à la sortie du champ.
    /// </summary>
    public static readonly StyledProperty<bool> AllowsFreeTextProperty =
        AvaloniaProperty.Register<EntityPicker, bool>(nameof(AllowsFreeText), false);

    public EntityPicker()
    {
        InitializeComponent();

        // Rows use DisplayOf, so a change to DisplayMemberPath also applies to the drop-down.
        Box.ItemTemplate = new FuncDataTemplate<object>((item, _) => new TextBlock { Text = DisplayOf(item) });

        // Texte inscrit dans la zone de saisie pour un élément choisi : son
        // libellé affiché.
        Box.ItemSelector = new AutoCompleteSelector<object>((_, item) => DisplayOf(item));

        // This fires for every text write, the control's own included, so every internal write is
        // wrapped in _syncing.
        Box.GetObservable(AutoCompleteBox.TextProperty).Subscribe(new AnonymousObserver<string?>(_ => OnTextChanged()));
        Box.GotFocus += (_, _) => OpenSuggestions();
        // Un clic dans un champ déjà actif ne renvoie pas de nouveau
        // GotFocus : il faut ouvrir la liste au clic lui-même.
        Box.AddHandler(InputElement.PointerPressedEvent, (_, _) =>
        {
            // A press on an open list does not rebuild the suggestions again.
            if (!Box.IsDropDownOpen) { OpenSuggestions(); }
        }, RoutingStrategies.Tunnel);
        Box.SelectionChanged += (_, _) =>
        {
            if (_syncing) { return; }
            // Une sélection de vide alors qu'on venait d'accepter une
            // valeur vient de l'auto-complétion qui recopie son filtre,
            // pas d'une vraie suppression : l'ignorer, sinon la valeur
            // retombe à la lettre du filtre.
            if (Box.SelectedItem == null && SelectedItem != null && !string.IsNullOrEmpty(Box.Text))
            {
                return;
            }
            _syncing = true;
            SetCurrentValue(SelectedItemProperty, Box.SelectedItem);
            _syncing = false;
            UpdateClearButton();
        };
        ClearButton.Click += OnClear;
        Box.LostFocus += (_, _) =>
        {
            // En quittant le champ, le filtre tapé ne doit pas rester :
            // soit la sélection reste, soit seul le texte libre explicitement
            // autorisé est conservé.
            if (AllowsFreeText || SelectedItem != null || string.IsNullOrEmpty(Box.Text))
            {
                return;
            }

            _syncing = true;
            Box.Text = string.Empty;
            _syncing = false;
            // Text is assigned after _syncing is released. Because Box.Text already equals it,
            // OnPropertyChanged does not write back.
            SetCurrentValue(TextProperty, string.Empty);
            UpdateClearButton();
        };
        // Branche la liste déroulante et récupère la zone de saisie internes
        // une fois le modèle de l'AutoCompleteBox appliqué.
        Box.TemplateApplied += (_, e) =>
        {
            // La ligne cliquée est validée même quand elle n'arrive pas
            // par SelectedItem.
            e.NameScope.Find<ListBox>("PART_SelectingItemsControl")?.AddHandler(
                InputElement.PointerPressedEvent, OnSuggestionPressed, RoutingStrategies.Tunnel);

            _inner = e.NameScope.Find<TextBox>("PART_TextBox");
        };
    }

    // Ramène le curseur et la sélection au début de la zone de saisie
    // interne, pour afficher le texte depuis sa première lettre.
    private void ShowFromStart()
    {
        if (_inner == null) { return; }
        _inner.CaretIndex = 0;
        _inner.SelectionStart = 0;
        _inner.SelectionEnd = 0;
    }

    private void OnSuggestionPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Visual source)
        {
            return;
        }
        // Presses outside any row, such as padding or the scroll bar, find no ListBoxItem and are
        // left unhandled.
        var item = source.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()?.DataContext;
        if (item == null)
        {
            return;
        }
        // SelectedItem is set while _syncing is true. This makes the SelectionChanged handler and
        // OnPropertyChanged skip their own copy back into the box.
        _syncing = true;
        SetCurrentValue(SelectedItemProperty, item);
        Box.SelectedItem = item;
        Box.Text = DisplayOf(item);
        _syncing = false;
        SetCurrentValue(TextProperty, Box.Text);
        Box.IsDropDownOpen = false;

        // Le clic repositionne le curseur dans la zone de saisie après ce
        // traitement : l'affichage est ramené au début ensuite.
        Dispatcher.UIThread.Post(ShowFromStart, DispatcherPriority.Background);
        UpdateClearButton();
        // Marking the press handled during tunnelling means the ListBox never processes it itself.
        e.Handled = true;
    }

    /// <summary>Liste des entités proposées à la sélection.</summary>
    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>Entité actuellement choisie (null tant qu'aucune acceptée).</summary>
    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>Texte affiché quand le champ est vide.</summary>
    public string? Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    /// <summary>Nom de la propriété affichée pour chaque entité (« Name » par défaut).</summary>
    public string DisplayMemberPath
    {
        get => GetValue(DisplayMemberPathProperty);
        set => SetValue(DisplayMemberPathProperty, value);
    }

    /// <summary>Texte couramment tapé, qu'il aboutisse ou non à une sélection.</summary>
    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>Autorise la validation du texte tapé sans entité existante.</summary>
    public bool AllowsFreeText
    {
        get => GetValue(AllowsFreeTextProperty);
        set => SetValue(AllowsFreeTextProperty, value);
    }

    /// <summary>
    /// Source dédiée de suggestions : retourne les correspondances à
    /// afficher pour le texte tapé.
    /// </summary>
    public Func<string, IReadOnlyList<object>>? SuggestionSource { get; set; }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == WatermarkProperty)
        {
            Box.Watermark = Watermark;
        }
        if (change.Property == ItemsSourceProperty)
        {
            RefreshSuggestions(Box.Text);
        }
        // This is skipped when Box.Text already equals Text, which is the case when OnTextChanged
        // pushed the value out. Without it the value would echo back into the box.
        if (change.Property == TextProperty && !_syncing && Box.Text != Text)
        {
            _syncing = true;
            Box.Text = Text;
            _syncing = false;
            RefreshSuggestions(Text);
            UpdateClearButton();
        }
        if (change.Property == SelectedItemProperty && !_syncing)
        {
            _syncing = true;
            Box.SelectedItem = SelectedItem;
            Box.Text = SelectedItem == null ? string.Empty : DisplayOf(SelectedItem);
            _syncing = false;
            SetCurrentValue(TextProperty, Box.Text);
            UpdateClearButton();
            // Background priority lets pending text and caret updates run first, so the reset to
            // the start is not undone.
            Dispatcher.UIThread.Post(ShowFromStart, DispatcherPriority.Background);
        }
    }

    private void OnTextChanged()
    {
        if (_syncing)
        {
            return;
        }
        // Le texte tapé, qu'il aboutisse ou pas à une sélection.
        var typed = Box.Text;
        SetCurrentValue(TextProperty, typed);

        if (!string.IsNullOrEmpty(typed))
        {
            var current = Box.ItemsSource;

            // Texte exactement égal à une entité proposée (choix accepté
            // ou saisie directe) : on ne retouche pas la liste.
            if (current?.Cast<object>().Any(item => DisplayOf(item) == typed) == true)
            {
                UpdateClearButton();
                return;
            }
        }

        // This runs before the refresh, so the list built for the empty text no longer carries the
        // item being dropped here.
        if (string.IsNullOrEmpty(typed) && SelectedItem != null)
        {
            _syncing = true;
            SetCurrentValue(SelectedItemProperty, null);
            _syncing = false;
            UpdateClearButton();
        }

        RefreshSuggestions(typed);
        UpdateClearButton();
    }

    // Montre la liste à l'ouverture du champ avec la saisie courante.
    private void OpenSuggestions()
    {
        RefreshSuggestions(Box.Text);
        Box.IsDropDownOpen = true;
    }

    private void RefreshSuggestions(string? text)
    {
        // Surrounding spaces are ignored: "  du " filters on "du".
        var query = text?.Trim() ?? string.Empty;

        // Une entité déjà choisie, on montre tout sans filtrer.
        if (SelectedItem != null && query == DisplayOf(SelectedItem))
        {
            query = string.Empty;
        }

        List<object> items;

        // Source dédiée : le filtrage est entièrement pris en charge par la
        // source appelante, qui retourne déjà les correspondances à afficher.
        if (SuggestionSource != null)
        {
            // When SuggestionSource is set, ItemsSource plays no part in the suggestions. The
            // source gets the trimmed query, and only its first five results are kept.
            items = SuggestionSource(query).Take(MaxSuggestions).ToList();
        }
        else
        {
            IEnumerable<object> source = ItemsSource == null ? Array.Empty<object>() : ItemsSource.Cast<object>();
            // An empty query keeps every entry. The first five are taken in source order, and the
            // match is a case-insensitive substring under the current culture.
            items = source
                .Where(item => query.Length == 0 || DisplayOf(item).Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .Take(MaxSuggestions)
                .ToList();
        }

        // The current selection is put at the head even when the filter left it out, so the list
        // can hold MaxSuggestions + 1 rows, for example five matches plus the chosen lease.
        // Contains relies on the item's Equals.
        if (SelectedItem != null && !items.Contains(SelectedItem))
        {
            items.Insert(0, SelectedItem);
        }
        Box.ItemsSource = items;
    }

    private void OnClear(object? sender, RoutedEventArgs e)
    {
        _syncing = true;
        SetCurrentValue(SelectedItemProperty, null);
        Box.Text = string.Empty;
        Box.SelectedItem = null;
        _syncing = false;
        SetCurrentValue(TextProperty, string.Empty);
        RefreshSuggestions(null);
        UpdateClearButton();
    }

    /// <summary>
    /// The button stays visible while either a selection or any text is present.
    /// </summary>
    private void UpdateClearButton() => ClearButton.IsVisible = SelectedItem != null || !string.IsNullOrEmpty(Box.Text);

    private string DisplayOf(object? item)
    {
        if (item == null)
        {
            return string.Empty;
        }

        var type = item.GetType();
        // DisplayMemberPath is read as one public property name, so a dotted path finds nothing
        // and falls back.
        var property = type.GetProperty(DisplayMemberPath);
        if (property == null)
        {
            // Un nom de propriété mal orthographié au branchement d'un
            // EntityPicker est signalé dans les logs.
            WarnOnce($"EntityPicker: {type.Name} n'a pas de propriété « {DisplayMemberPath} »");
            return FirstReadableOf(item, type);
        }

        var value = property.GetValue(item)?.ToString();
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // Propriété présente mais vide : afficher quelque chose plutôt que
        // rien du tout.
        WarnOnce($"EntityPicker: {type.Name}.{DisplayMemberPath} est vide");
        return FirstReadableOf(item, type);
    }

    // Repli : premier texte lisible trouvé sur un ensemble de noms de
    // propriétés courants, avant de tomber sur ToString() brut.
    private static string FirstReadableOf(object item, Type type)
    {
        // Order matters: FullName is tried before Name, and the first non-blank value wins.
        string[] candidates = { "FullName", "Name", "Label", "Title", "Number", "UserName", "Reference" };
        foreach (var name in candidates)
        {
            var value = type.GetProperty(name)?.GetValue(item)?.ToString();
            if (value != null && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        // When no candidate has text, the result is whatever ToString returns, which is often the
        // type name.
        return item.ToString() ?? string.Empty;
    }

    // Évite d'inonder le journal si l'affichage refait DisplayOf plusieurs fois
    // pour la même configuration fautive.
    private static readonly HashSet<string> Warned = new();

    private static void WarnOnce(string message)
    {
        // The lock covers only the set, and the log write happens outside it.
        lock (Warned)
        {
            if (!Warned.Add(message))
            {
                return;
            }
        }
        AppLog.Warning("{Message}", message);
    }
}
