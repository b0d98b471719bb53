/*
 * Opens the library's templated controls and views in headless Avalonia windows. It checks that
 * each one is laid out with the theme, that theme resources reach the parts they style, and that
 * every resource and text key found in the sources is defined in English and French. Further tests
 * drive single controls through simulated keyboard and pointer input: the masked date picker, the
 * picture gallery and the scrolling tab strip. Show, Part and Texts are shared helpers. Tests that
 * change the language or the current culture restore it in finally.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CytaVex.Apps.MVVM.Controls;
using CytaVex.Apps.MVVM.Controls.Ai;
using CytaVex.Apps.MVVM.Controls.ViewModels;
using CytaVex.Apps.MVVM.Controls.Views;
using CytaVex.Apps.MVVM.Services.Localization;
using Newtonsoft.Json;
using ReactiveUI;
using Xunit;

namespace Platform.UI.Tests;

/// <summary>The library's theme, texts and templated controls, in a headless window.</summary>
public class ThemeAndTextsTests
{
    private static Window Show(Control content)
    {
        // Showing the window and running queued jobs applies templates and layout, so template
        // parts exist by the time the helper returns.
        var window = new Window { Width = 800, Height = 600, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Finds a named template part. Single throws when the name is absent or repeated, so a renamed
    /// part fails the test.
    /// </summary>
    private static T Part<T>(Control control, string name) where T : Control
        => control.GetVisualDescendants().OfType<T>().Single(c => c.Name == name);

    private static IEnumerable<string?> Texts(Control control)
        => control.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public void Every_control_and_view_opens_with_the_theme()
    {
        var controls = new Control[]
        {
            new DetailPageShell(), new EditorFooter(), new EmptyState(), new EntityPicker(), new ListPageShell(),
            new ListViewToggle(), new PaginationFooter(), new RecordTrail(), new SaveErrorBanner(), new TabHeader(),
            new ToolbarAction(), new ToolbarOverflow(), new YearStepper(), new AiFieldNote(), new MinimalDatePicker(),
            new PicturesGallery(), new ScrollableTabControl(), new LazyLoadingPanel(), new AddEditDocumentView(),
            new CompanyDocumentPickerView(), new ConfirmSliderView(), new AiActionPanelView(), new SegmentedTabHeader(),
        };
        var window = Show(new StackPanel());
        foreach (var control in controls)
            ((StackPanel)window.Content!).Children.Add(control);
        Dispatcher.UIThread.RunJobs();
        // IsArrangeValid holds only after a completed layout pass, so each control was templated
        // and arranged without throwing.
        Assert.All(controls, c => Assert.True(c.IsArrangeValid));

        // These windows only have to open without throwing.
        new AlertWindow().Show();
        new ConfirmationWindow().Show();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void The_theme_styles_what_the_library_marks()
    {
        var picker = new EntityPicker { Text = "Lyon" };
        var tab = new TabHeader { Icon = Avalonia.Media.Geometry.Parse("M0,0 H10 V10 Z"), Text = "Tab" };
        var overflow = new ToolbarOverflow();
        var note = new AiFieldNote { IsGuessed = true };
        var block = new TextBlock();
        CytaVex.Apps.MVVM.Helpers.InlineMarkup.SetText(block, "Dear {{client}}");
        var tabs = new ScrollableTabControl
        {
            Width = 300,
            ItemsSource = Enumerable.Range(1, 12).Select(i => new TabItem { Header = $"Tab {i}" }).ToList(),
        };
        var destructive = new ToolbarAction { Text = "Delete", IsDestructive = true };
        var window = Show(new StackPanel { Children = { picker, tab, overflow, note, block, tabs, destructive } });

        // Close buttons show their glyph at the right end.
        var clear = picker.FindControl<Button>("ClearButton")!;
        // The clear button must sit within the last 40 pixels of the picker. Its glyph must also
        // have a fill, which stays unset when a theme resource is missing.
        Assert.Equal(HorizontalAlignment.Right, clear.HorizontalAlignment);
        Assert.True(clear.Bounds.Right > picker.Bounds.Width - 40);
        Assert.NotNull(clear.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>().Single().Fill);
        var picking = new CompanyDocumentPickerView();
        Show(picking);
        Assert.NotNull(picking.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>().Single().Fill);

        // A non-null fill or background means the theme resource behind it was resolved.
        Assert.NotNull(tab.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>().Single().Fill);
        Assert.NotNull(((Border)overflow.FindControl<Popup>("Flyout")!.Child!).Background);
        Assert.NotNull(note.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("Chip")).Background);
        // The {{client}} placeholder is rendered inside exactly one Border among the block's
        // logical descendants.
        Assert.NotNull(block.GetLogicalDescendants().OfType<Border>().Single().Background);

        // A destructive confirmation differs from a safe one, and the spinner shows while it runs.
        Button Confirm(ConfirmationNature nature, out ConfirmationViewModel model)
        {
            model = new ConfirmationViewModel(() => Task.CompletedTask, "Sure?", nature);
            var confirmation = new ConfirmationWindow { DataContext = model };
            confirmation.Show();
            // The last button in the window is taken as the confirming one.
            return confirmation.GetVisualDescendants().OfType<Button>().Last();
        }
        var safe = Confirm(ConfirmationNature.Safe, out _);
        var deleting = Confirm(ConfirmationNature.Destructive, out var running);
        // Safe and destructive confirmations must get different button backgrounds.
        Assert.NotEqual(safe.Background, deleting.Background);
        running.IsLoading = true;
        Dispatcher.UIThread.RunJobs();
        // The rotating loader is searched for across the whole confirmation window, and it must be
        // visible and have content while IsLoading is set.
        var spinner = TopLevel.GetTopLevel(deleting)!.GetVisualDescendants().OfType<Viewbox>().Single(v => v.Classes.Contains("CircularRotateLoading"));
        Assert.True(spinner.IsEffectivelyVisible);
        Assert.NotNull(spinner.Child);

        // A destructive action turns red under the pointer; a click beside an arrow's chevron still scrolls.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // Point (20, 10) lies inside the action, so this move puts it under the pointer.
        window.MouseMove(destructive.TranslatePoint(new Point(20, 10), window)!.Value);
        Assert.Equal(Avalonia.Media.Color.Parse("#D93025"), ((Avalonia.Media.ISolidColorBrush)destructive.GetVisualDescendants().OfType<TextBlock>().First().Foreground!).Color);
        var arrow = Part<Button>(tabs, "PART_ScrollRightButton");
        // (2, 2) is the arrow button's top-left corner, away from its chevron, so the press checks
        // that the whole button takes the click.
        var corner = arrow.TranslatePoint(new Point(2, 2), window)!.Value;
        window.MouseDown(corner, MouseButton.Left);
        window.MouseUp(corner, MouseButton.Left);
        Assert.True(Part<ScrollViewer>(tabs, "PART_TabsScroller").Offset.X > 0);
    }

    /// <summary>A missing resource leaves its property unset without a word, so the keys are checked one by one.</summary>
    [AvaloniaFact]
    public void Every_resource_and_text_key_the_library_uses_is_defined()
    {
        var src = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(src.FullName, "src", "Platform.UI.csproj"))) src = src.Parent!;
        // Joins the text of every matching file under src, skipping any path that contains Themes
        // or obj.
        string Read(string pattern) => string.Join("\n", Directory.GetFiles(Path.Combine(src.FullName, "src"), pattern,
            SearchOption.AllDirectories).Where(f => !f.Contains("Themes") && !f.Contains("obj")).Select(File.ReadAllText));
        IEnumerable<string> Keys(string text, string pattern)
            => Regex.Matches(text, pattern).Select(match => match.Groups[1].Value).Distinct();
        string axaml = Read("*.axaml"), code = Read("*.cs");

        // Each StaticResource or DynamicResource key in the AXAML must resolve from the running
        // application; the key itself is the failure message.
        Assert.All(Keys(axaml, @"(?:Static|Dynamic)Resource (\w+)"),
            key => Assert.True(Application.Current!.TryFindResource(key, out _), key));
        // Text keys are gathered from LanguageLocalize markup, from indexers on Instance, loc or
        // localized, and from string literals that start with AiDoc.
        var textKeys = Keys(axaml, @"LanguageLocalize (\w+)")
            .Concat(Keys(code, @"(?:Instance|loc|localized)\[""(\w+)""\]"))
            .Concat(Keys(code, @"""(AiDoc\w+)"""));
        foreach (var language in new[] { "en", "fr" })
        {
            // Each language file is read from the library's assets, and every text key must appear
            // in it; the failure message names both the language and the key.
            var texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                new StreamReader(AssetLoader.Open(new Uri($"avares://Platform.UI/Assets/Languages/{language}.json"))).ReadToEnd())!;
            Assert.All(textKeys, key => Assert.True(texts.ContainsKey(key), $"{language}: {key}"));
        }
    }

    [AvaloniaFact]
    public void Texts_are_english_then_french()
    {
        var view = new ConfirmSliderView { DataContext = new ConfirmSliderViewModel(() => Task.CompletedTask, () => Task.CompletedTask, "Delete") };
        Show(view);
        // The caption passed to the model is shown along with the control's own text, and both
        // change with the language.
        Assert.Contains("Confirm", Texts(view));
        Assert.Contains("Delete", Texts(view));
        try
        {
            LanguageLocalizer.Instance.LoadLanguage("fr");
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("Confirmer", Texts(view));
            Assert.Contains("Supprimer", Texts(view));
        }
        finally
        {
            // The localizer is shared, so English is restored even when an assertion fails.
            LanguageLocalizer.Instance.LoadLanguage("en");
        }
    }

    private sealed class DateModel
    {
        public DateTime? Date { get; set; }
    }

    [AvaloniaFact]
    public void Date_picker_reads_typed_digits_and_calendar_picks()
    {
        var model = new DateModel();
        var picker = new MinimalDatePicker { DataContext = model };
        // The binding carries the picker's chosen date back to the model.
        picker.Bind(MinimalDatePicker.SelectedDateProperty, new Avalonia.Data.Binding(nameof(DateModel.Date)));
        var window = Show(picker);
        var box = Part<MaskedTextBox>(picker, "PART_MaskedTextBox");
        void Type(string digits)
        {
            box.Focus();
            // Ctrl+A selects what is already in the box, so the typed digits replace it.
            window.KeyPress(Key.A, RawInputModifiers.Control);
            foreach (var digit in digits)
            {
                // Maps a digit character to its physical key; for example, '5' becomes Digit0 + 5,
                // which relies on the digit keys being consecutive.
                var key = PhysicalKey.Digit0 + (digit - '0');
                window.KeyPressQwerty(key, RawInputModifiers.None);
                // Key press, text input and key release are sent in the order a real keyboard
                // produces them.
                window.KeyTextInput(digit.ToString());
                window.KeyReleaseQwerty(key, RawInputModifiers.None);
            }
        }
        void Pick(DateTime date)
        {
            TestApp.Click(window, Part<ToggleButton>(picker, "PART_Button"));
            var opened = Part<Popup>(picker, "PART_Popup");
            Assert.True(opened.IsOpen);
            var calendar = (Calendar)opened.Child!;
            calendar.SelectedDate = date;
            // The tap completes the pick; the callers then check the new date and that the popup
            // has closed.
            calendar.RaiseEvent(new TappedEventArgs(Gestures.TappedEvent, null!));
            Dispatcher.UIThread.RunJobs();
        }

        Type("05032024");
        // Under the test's culture the eight digits are read as month, day and year: 05, 03 and
        // 2024 give 3 May 2024.
        Assert.Equal(new DateTime(2024, 5, 3), picker.SelectedDate);
        Assert.Equal(new DateTime(2024, 5, 3), model.Date);

        var popup = Part<Popup>(picker, "PART_Popup");
        Pick(new DateTime(2024, 5, 20));
        Assert.Equal("05/20/2024", box.Text);
        Assert.Equal(new DateTime(2024, 5, 20), model.Date);
        Assert.False(popup.IsOpen);

        // A typed date, then the calendar's earlier pick again.
        Type("06012024");
        Assert.Equal(new DateTime(2024, 6, 1), model.Date);
        // The calendar already held this date from the earlier pick, yet picking it again must
        // replace the typed date.
        Pick(new DateTime(2024, 5, 20));
        Assert.Equal(new DateTime(2024, 5, 20), picker.SelectedDate);
        Assert.False(popup.IsOpen);

        // A culture that writes two-digit years gets two year slots.
        var twoDigitYears = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        twoDigitYears.DateTimeFormat.ShortDatePattern = "dd/MM/yy";
        var previous = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = twoDigitYears;
        try
        {
            picker = new MinimalDatePicker();
            window.Content = picker;
            Dispatcher.UIThread.RunJobs();
            box = Part<MaskedTextBox>(picker, "PART_MaskedTextBox");
            // With dd/MM/yy the six digits are read as day, month and year: 05, 03 and 24 give 5
            // March 2024.
            Type("050324");
            Assert.Equal(new DateTime(2024, 3, 5), picker.SelectedDate);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = previous;
        }
    }

    [AvaloniaFact]
    public void Gallery_pages_through_pictures_and_runs_the_click_command()
    {
        // Five 2×2 bitmaps are enough to page through; their pixels are never inspected.
        var pictures = new ObservableCollection<Bitmap>(Enumerable.Range(0, 5).Select(_ =>
            (Bitmap)new WriteableBitmap(new PixelSize(2, 2), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul)));
        object? clicked = null;
        var gallery = new PicturesGallery
        {
            Width = 500,
            Pictures = pictures,
            PictureClickCommand = ReactiveCommand.Create<object>(picture => clicked = picture),
        };
        var window = Show(gallery);
        // At 500 pixels wide the gallery shows three pictures at a time.
        Assert.Equal(pictures.Take(3), gallery.VisiblePictures!);

        TestApp.Click(window, Part<Button>(gallery, "PART_NextButton"));
        // Next advances a whole page of three and wraps past the end: 3, 4, then 0.
        Assert.Equal(new[] { pictures[3], pictures[4], pictures[0] }, gallery.VisiblePictures!);

        TestApp.Click(window, gallery.GetVisualDescendants().OfType<Image>().First());
        // The first visible image is now pictures[3], and the command receives the picture object
        // itself.
        Assert.Same(pictures[3], clicked);

        // Taken off the screen while it still pages, the gallery is not kept alive by its timer.
        Assert.False(TestApp.Collected(() =>
        {
            // A fresh collection, so the removed gallery shares nothing with the one built on
            // pictures; once it leaves the window, IsAlive is expected to be false.
            var removed = new PicturesGallery { Width = 500, Pictures = new ObservableCollection<Bitmap>(pictures) };
            window.Content = removed;
            Dispatcher.UIThread.RunJobs();
            window.Content = null;
            return removed;
        }).IsAlive);
    }

    [AvaloniaFact]
    public void Tab_strip_scrolls_when_it_overflows()
    {
        var tabs = new ScrollableTabControl
        {
            Width = 300,
            ItemsSource = Enumerable.Range(1, 12)
                .Select(i => new TabItem { Header = $"Tab {i}", Content = new TextBlock { Text = $"Content {i}" } })
                .ToList(),
        };
        var window = Show(tabs);
        // Twelve tabs do not fit in 300 pixels, so the strip gets the :scrollable class.
        Assert.Contains(":scrollable", tabs.Classes);

        // As in any tab control, Tab leaves the strip instead of walking through its tabs.
        tabs.GetVisualDescendants().OfType<TabItem>().First().Focus();
        window.KeyPress(Key.Tab, RawInputModifiers.None);
        // One Tab press moves focus out of the strip, and the first tab's content stays shown.
        Assert.IsNotType<TabItem>(window.FocusManager!.GetFocusedElement());
        Assert.Contains("Content 1", Texts(tabs));

        TestApp.Click(window, Part<Button>(tabs, "PART_ScrollRightButton"));
        // A scroll offset above zero shows that the right arrow moved the strip.
        Assert.True(Part<ScrollViewer>(tabs, "PART_TabsScroller").Offset.X > 0);
    }
}
