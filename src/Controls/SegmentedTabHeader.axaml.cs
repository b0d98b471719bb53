using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.MVVM.Controls;

/// <summary>
/// One row of segment buttons, one per item. The item whose key is <see cref="ActiveKey"/> is the
/// active one; a click on a segment makes its key the active key.
/// </summary>
public partial class SegmentedTabHeader : UserControl
{
    public static readonly StyledProperty<IReadOnlyList<SegmentedTabItem>?> ItemsProperty =
        AvaloniaProperty.Register<SegmentedTabHeader, IReadOnlyList<SegmentedTabItem>?>(nameof(Items));

    /// <summary>
    /// TwoWay by default, so clicks flow back to a bound view model.
    /// </summary>
    public static readonly StyledProperty<string?> ActiveKeyProperty =
        AvaloniaProperty.Register<SegmentedTabHeader, string?>(nameof(ActiveKey),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public SegmentedTabHeader()
    {
        InitializeComponent();
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if ((e.Source as Button)?.DataContext is SegmentedTabItem item)
                ActiveKey = item.Key;
        });
    }

    public IReadOnlyList<SegmentedTabItem>? Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public string? ActiveKey
    {
        get => GetValue(ActiveKeyProperty);
        set => SetValue(ActiveKeyProperty, value);
    }

    /// <inheritdoc />
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ItemsProperty || change.Property == ActiveKeyProperty)
            foreach (var item in Items ?? [])
                item.IsActive = item.Key == ActiveKey;
    }
}

/// <summary>
/// Item interne du segmented header. Porte le key + le texte + l'état actif.
/// </summary>
public sealed class SegmentedTabItem : ReactiveObject
{
    public SegmentedTabItem(string key)
    {
        Key = key;
        Text = string.Empty;
    }

    public string Key { get; }

    [Reactive]
    public string Text { get; set; }

    /// <summary>
    /// Only code in this assembly can switch the active state.
    /// </summary>
    [Reactive]
    public bool IsActive { get; internal set; }
}
