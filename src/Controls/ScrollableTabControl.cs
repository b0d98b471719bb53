/*
 * Scrolls a tab control's header strip sideways with two buttons. OnApplyTemplate looks up the
 * scroller and both buttons by template part name, then hooks each button's Click to move the
 * scroller's horizontal offset by a fixed step. It also watches the scroller's extent and viewport
 * so that the :scrollable pseudo-class turns on only when the tabs are wider than the visible
 * area, which styles can use to show or hide the buttons. Any part missing from the template is
 * left null, and each handler checks for that.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace CytaVex.Apps.MVVM.Controls;

[TemplatePart("PART_TabsScroller", typeof(ScrollViewer))]
[TemplatePart("PART_ItemsPresenter", typeof(ItemsPresenter))]
[TemplatePart("PART_ScrollLeftButton", typeof(Button))]
[TemplatePart("PART_ScrollRightButton", typeof(Button))]
[global::Avalonia.Controls.Metadata.PseudoClasses(":scrollable")]
public class ScrollableTabControl : TabControl
{
    /// <summary>
    /// Horizontal distance, in device-independent pixels, moved by one click on either button.
    /// </summary>
    private const double ScrollAmount = 85d;

    public static readonly StyledProperty<IBrush?> ScrollButtonBackgroundProperty =
        AvaloniaProperty.Register<ScrollableTabControl, IBrush?>(nameof(ScrollButtonBackground));

    public IBrush? ScrollButtonBackground
    {
        get => GetValue(ScrollButtonBackgroundProperty);
        set => SetValue(ScrollButtonBackgroundProperty, value);
    }

    public static readonly StyledProperty<IBrush?> ScrollButtonBorderBrushProperty =
        AvaloniaProperty.Register<ScrollableTabControl, IBrush?>(nameof(ScrollButtonBorderBrush));

    public IBrush? ScrollButtonBorderBrush
    {
        get => GetValue(ScrollButtonBorderBrushProperty);
        set => SetValue(ScrollButtonBorderBrushProperty, value);
    }

    private ScrollViewer? TabsScrollerPart { get; set; }
    private Button? ScrollLeftButtonPart { get; set; }
    private Button? ScrollRightButtonPart { get; set; }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        TabsScrollerPart = e.NameScope.Find<ScrollViewer>("PART_TabsScroller");
        TabsScrollerPart?.ApplyTemplate();

        ScrollLeftButtonPart = e.NameScope.Find<Button>("PART_ScrollLeftButton");
        ScrollLeftButtonPart?.ApplyTemplate();

        ScrollRightButtonPart = e.NameScope.Find<Button>("PART_ScrollRightButton");
        ScrollRightButtonPart?.ApplyTemplate();

        if (TabsScrollerPart is not null)
        {
            // A change in either the content width or the visible width can change whether the
            // strip overflows, so both re-run the check.
            TabsScrollerPart.GetObservable(ScrollViewer.ExtentProperty).Subscribe(_ => UpdateScrollbarVisibility());
            TabsScrollerPart.GetObservable(ScrollViewer.ViewportProperty).Subscribe(_ => UpdateScrollbarVisibility());
        }

        if (ScrollLeftButtonPart is not null)
            ScrollLeftButtonPart.Click += ScrollLeft;

        if (ScrollRightButtonPart is not null)
            ScrollRightButtonPart.Click += ScrollRight;

        PseudoClasses.Set(":scrollable", false);
    }

    private void ScrollLeft(object? sender, RoutedEventArgs args)
    {
        if (TabsScrollerPart is not null)
        {
            // Clamped at zero: an offset of 50 minus 85 gives -35, which becomes 0.
            var newX = TabsScrollerPart.Offset.X - ScrollAmount;
            TabsScrollerPart.Offset = new Vector(Math.Max(0, newX), 0);
        }
    }

    private void ScrollRight(object? sender, RoutedEventArgs args)
    {
        if (TabsScrollerPart is not null)
        {
            // Largest valid offset: an extent of 500 and a viewport of 300 give 200, so 150 plus
            // 85 (235) is capped at 200. The vertical offset is always reset to 0.
            var maxX = TabsScrollerPart.Extent.Width - TabsScrollerPart.Viewport.Width;
            var newX = TabsScrollerPart.Offset.X + ScrollAmount;
            TabsScrollerPart.Offset = new Vector(Math.Min(maxX, newX), 0);
        }
    }

    private void UpdateScrollbarVisibility()
    {
        if (TabsScrollerPart is not null)
        {
            // Strictly greater, so content exactly as wide as the viewport counts as not
            // scrollable.
            var isScrollable = TabsScrollerPart.Extent.Width > TabsScrollerPart.Viewport.Width;
            PseudoClasses.Set(":scrollable", isScrollable);
        }
    }
}
