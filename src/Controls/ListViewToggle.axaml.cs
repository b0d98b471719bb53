using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace CytaVex.Apps.MVVM.Controls;

/// <summary>
/// A compact segmented switcher between the list, cards, plan and timeline
/// views. It keeps the <c>IsCardView</c> flag in step with the selected
/// <see cref="Mode"/>.
/// </summary>
public partial class ListViewToggle : UserControl
{
    /// <summary>
    /// TwoWay by default, so clicks flow back to a bound view model.
    /// </summary>
    public static readonly StyledProperty<ListViewMode> ModeProperty =
        AvaloniaProperty.Register<ListViewToggle, ListViewMode>(nameof(Mode),
            ListViewMode.List, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<bool> IsCardViewProperty =
        AvaloniaProperty.Register<ListViewToggle, bool>(nameof(IsCardView),
            defaultValue: false, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<bool> ShowPlanProperty =
        AvaloniaProperty.Register<ListViewToggle, bool>(nameof(ShowPlan),
            defaultValue: false, defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<bool> ShowTimelineProperty =
        AvaloniaProperty.Register<ListViewToggle, bool>(nameof(ShowTimeline),
            defaultValue: false, defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    private readonly Button _cardButton;
    private readonly Button _listButton;
    private readonly Button _planButton;
    private readonly Button _timelineButton;

    private bool _syncing;

    public ListViewToggle()
    {
        AvaloniaXamlLoader.Load(this);

        // These names must match the x:Name values in the axaml. The null-forgiving operator
        // assumes all four buttons exist once Load has run.
        _listButton = this.FindControl<Button>("ListModeButton")!;
        _cardButton = this.FindControl<Button>("CardModeButton")!;
        _planButton = this.FindControl<Button>("PlanModeButton")!;
        _timelineButton = this.FindControl<Button>("TimelineModeButton")!;

        _listButton.Click += (_, _) => Mode = ListViewMode.List;
        _cardButton.Click += (_, _) => Mode = ListViewMode.Cards;
        _planButton.Click += (_, _) => Mode = ListViewMode.Plan;
        _timelineButton.Click += (_, _) => Mode = ListViewMode.Timeline;

        // A property keeps its default List value without raising a change, so the List button
        // would otherwise never get the Active class.
        ShowActiveSegment();
    }

    /// <summary>
    /// The selected view mode; the segment reads it to decide which button
    /// looks pressed. <c>TwoWay</c> so a binding can drive it too.
    /// </summary>
    public ListViewMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    /// <summary>
    /// The cards-on flag, a mirror of <see cref="Mode"/>: true exactly when
    /// Mode is <see cref="ListViewMode.Cards"/>. Setting it switches Mode
    /// between Cards and List.
    /// </summary>
    public bool IsCardView
    {
        get => GetValue(IsCardViewProperty);
        set => SetValue(IsCardViewProperty, value);
    }

    /// <summary>
    /// Whether to offer the Plan segment at all. Off by default.
    /// </summary>
    public bool ShowPlan
    {
        get => GetValue(ShowPlanProperty);
        set => SetValue(ShowPlanProperty, value);
    }

    /// <summary>
    /// Whether to offer the Timeline segment at all. Off by default.
    /// </summary>
    public bool ShowTimeline
    {
        get => GetValue(ShowTimelineProperty);
        set => SetValue(ShowTimelineProperty, value);
    }

    /// <inheritdoc />
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ModeProperty || change.Property == IsCardViewProperty)
        {
            KeepTheTwoSpellingsInStep(change);
            // This runs for the nested change too, so the highlight follows the final Mode.
            ShowActiveSegment();
        }

        // A segment hidden while it is selected falls back to the list mode
        // instead of stranding the user on a segment that is no longer shown.
        if ((change.Property == ShowPlanProperty && !ShowPlan && Mode == ListViewMode.Plan)
            || (change.Property == ShowTimelineProperty && !ShowTimeline && Mode == ListViewMode.Timeline))
            Mode = ListViewMode.List;
    }

    /// <summary>
    /// Mode and IsCardView say the same thing in two spellings: the one that
    /// moved decides the other. Re-entrancy guards the set-inside-the-set.
    /// </summary>
    private void KeepTheTwoSpellingsInStep(AvaloniaPropertyChangedEventArgs change)
    {
        // Each setter below re-enters OnPropertyChanged for the other property. Without this
        // guard, choosing Plan would set IsCardView to false, and the nested call would then turn
        // that false back into Mode = List, losing Plan.
        if (_syncing)
            return;

        try
        {
            _syncing = true;

            if (change.Property == ModeProperty)
                IsCardView = Mode == ListViewMode.Cards;
            else
                Mode = IsCardView ? ListViewMode.Cards : ListViewMode.List;
        }
        finally
        {
            // This is reset in finally so that a setter that throws does not leave syncing
            // switched off for good.
            _syncing = false;
        }
    }

    private void ShowActiveSegment()
    {
        _listButton.Classes.Set("Active", Mode == ListViewMode.List);
        _cardButton.Classes.Set("Active", Mode == ListViewMode.Cards);
        _planButton.Classes.Set("Active", Mode == ListViewMode.Plan);
        _timelineButton.Classes.Set("Active", Mode == ListViewMode.Timeline);
    }
}
