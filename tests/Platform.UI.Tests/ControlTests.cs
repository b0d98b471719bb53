/*
 * Headless tests for custom controls: a view-mode toggle, a segmented tab header, an entity picker
 * built on AutoCompleteBox, an editor footer that maps Enter to its primary command, and a toolbar
 * overflow popup. Controls are driven either by setting properties directly or by raising Click
 * and simulated keys in a shown window. The assertions check that paired properties and visual
 * states stay in step. The nested Command is a counting ICommand that BehaviorTests also uses to
 * see whether a command ran and with which parameter.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CytaVex.Apps.MVVM.Controls;
using ReactiveUI;
using Xunit;

namespace Platform.UI.Tests;

public class ControlTests
{
    /// <summary>
    /// CanExecuteChanged has empty accessors, so no handler is ever kept or raised; a change to
    /// CanRun is seen only by callers that query CanExecute.
    /// </summary>
    internal sealed class Command : ICommand
    {
        public bool CanRun { get; set; } = true;
        public int Runs { get; private set; }
        public object? Parameter { get; private set; }
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => CanRun;
        public void Execute(object? parameter) { Runs++; Parameter = parameter; }
    }

    /// <summary>
    /// Raises Click directly, skipping pointer input and hit testing, so it works on controls that
    /// are not in a shown window.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void ListViewToggle_keeps_Mode_and_IsCardView_in_step_and_falls_back_from_hidden_segments()
    {
        // The toggle is never shown, yet FindControl still finds its segments, and the List
        // segment starts out active.
        var toggle = new ListViewToggle();
        Button Segment(string name) => toggle.FindControl<Button>(name)!;
        Assert.True(Segment("ListModeButton").Classes.Contains("Active"));

        toggle.Mode = ListViewMode.Cards;
        Assert.True(toggle.IsCardView);
        Assert.True(Segment("CardModeButton").Classes.Contains("Active"));
        Assert.False(Segment("ListModeButton").Classes.Contains("Active"));

        // IsCardView and Mode express one state: false maps to List and true maps to Cards.
        toggle.IsCardView = false;
        Assert.Equal(ListViewMode.List, toggle.Mode);
        toggle.IsCardView = true;
        Assert.Equal(ListViewMode.Cards, toggle.Mode);

        // Plan is selected through its segment once that segment is shown. Plan is not a card
        // view, so IsCardView becomes false.
        toggle.ShowPlan = true;
        Click(Segment("PlanModeButton"));
        Assert.Equal(ListViewMode.Plan, toggle.Mode);
        Assert.False(toggle.IsCardView);
        Assert.True(Segment("PlanModeButton").Classes.Contains("Active"));

        toggle.ShowTimeline = true;
        toggle.ShowTimeline = false;               // not the selected segment: no change
        Assert.Equal(ListViewMode.Plan, toggle.Mode);
        // Hiding the segment that is currently selected falls back to List.
        toggle.ShowPlan = false;
        Assert.Equal(ListViewMode.List, toggle.Mode);

        toggle.ShowTimeline = true;
        toggle.Mode = ListViewMode.Timeline;
        toggle.ShowTimeline = false;
        Assert.Equal(ListViewMode.List, toggle.Mode);
    }

    /// <summary>
    /// Raises change notifications so that the header sees model changes; the clicked segment
    /// writing "week" back to Key shows that the binding also flows from the header to the model.
    /// </summary>
    public sealed class TabsModel : ReactiveObject
    {
        private string? _key;
        public string? Key { get => _key; set => this.RaiseAndSetIfChanged(ref _key, value); }
    }

    [AvaloniaFact]
    public void SegmentedTabHeader_keeps_one_active_segment_in_step_with_the_bound_key()
    {
        // Keys are lowercase and texts uppercase, so the test can tell that segments display Text
        // while selection follows the key.
        var items = new[] { "day", "week", "month" }.Select(key => new SegmentedTabItem(key) { Text = key.ToUpper() }).ToArray();
        var model = new TabsModel { Key = "day" };
        var header = new SegmentedTabHeader { Items = items };
        header.Bind(SegmentedTabHeader.ActiveKeyProperty, new Binding(nameof(TabsModel.Key)) { Source = model });
        var window = new Window { Content = header };
        window.Show();
        // The segments are Buttons generated from Items in order.
        var segments = header.GetVisualDescendants().OfType<Button>().ToArray();
        bool[] Active() => items.Select(item => item.IsActive).ToArray();
        Assert.Equal(new[] { "DAY", "WEEK", "MONTH" }, segments.Select(b => b.Content));
        Assert.Equal(new[] { true, false, false }, Active());

        // A render tick lays out the buttons so the pointer click can hit the second one.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        TestApp.Click(window, segments[1]);
        Assert.Equal("week", model.Key);
        Assert.Equal(new[] { false, true, false }, Active());
        Assert.Contains("Active", segments[1].Classes);

        model.Key = "month";
        Assert.Equal(new[] { false, false, true }, Active());
        // A key that matches no item leaves every segment inactive rather than keeping the
        // previous one.
        model.Key = "year";
        Assert.Equal(new[] { false, false, false }, Active());
    }

    public record Person(string Name);

    public record Tag(string Name, string Label);

    [AvaloniaFact]
    public void EntityPicker_filters_selects_clears_and_drops_free_text()
    {
        // Six of the seven names start with "Du", but the suggestions list only the first five,
        // leaving out the last name in the array, so the suggestion list is capped at five. The
        // padded, mixed-case query "  dU " still matches.
        var people = new[] { "Dupont", "Martin", "Durand", "Dumas", "Dubois", "Duval", "Dufour" }
            .Select(n => new Person(n)).ToArray();
        var picker = new EntityPicker { ItemsSource = people };
        var box = picker.FindControl<AutoCompleteBox>("Box")!;
        var clear = picker.FindControl<Button>("ClearButton")!;
        // Reads the inner box's ItemsSource, which the picker replaces with the filtered list.
        string[] Suggestions() => box.ItemsSource!.Cast<Person>().Select(p => p.Name).ToArray();

        box.Text = "  dU ";
        Assert.Equal("  dU ", picker.Text);
        Assert.Equal(new[] { "Dupont", "Durand", "Dumas", "Dubois", "Duval" }, Suggestions());
        Assert.True(clear.IsVisible);

        // Choosing shows the name, and the choice stays at the head of a list filtered without it.
        picker.SelectedItem = people[1];
        Assert.Equal("Martin", box.Text);
        Assert.Equal("Martin", picker.Text);
        box.Text = "du";
        Assert.Same(people[1], picker.SelectedItem);
        // The kept choice plus five matches makes six entries, and the last "Du" name is still
        // left out.
        Assert.Equal(new[] { "Martin", "Dupont", "Durand", "Dumas", "Dubois", "Duval" }, Suggestions());

        // Emptying the text drops the choice and hides the clear button, which empties everything.
        box.Text = "";
        Assert.Null(picker.SelectedItem);
        Assert.False(clear.IsVisible);
        picker.SelectedItem = people[0];
        // The clear button is visible again because a choice was made.
        Click(clear);
        Assert.Null(picker.SelectedItem);
        Assert.Equal("", picker.Text);
        Assert.False(clear.IsVisible);
        // A choice dropped from outside, as by a bound model, empties the text as well.
        picker.SelectedItem = people[0];
        picker.SelectedItem = null;
        Assert.Equal("", box.Text);
        Assert.Equal("", picker.Text);

        // Typed text that matched nothing is dropped on leaving, unless free text is allowed.
        box.Text = "Zed";
        box.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal("", box.Text);
        Assert.Equal("", picker.Text);
        picker.AllowsFreeText = true;
        box.Text = "Zed";
        box.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal("Zed", picker.Text);

        // A missing or blank display member falls back to a readable property.
        picker.DisplayMemberPath = "Caption";
        picker.SelectedItem = new Tag("", "Urgent");
        Assert.Equal("Urgent", box.Text);
        // Name exists but holds only a space, which counts as blank, so the Label value is shown
        // instead.
        picker.DisplayMemberPath = "Name";
        picker.SelectedItem = new Tag(" ", "Late");
        Assert.Equal("Late", box.Text);
    }

    [AvaloniaFact]
    public void EntityPicker_cleared_or_erased_after_a_typed_choice_ends_empty()
    {
        var cities = new[] { "Lyon", "Paris", "Parma", "Nice" }.Select(n => new Person(n)).ToArray();
        var picker = new EntityPicker { ItemsSource = cities };
        var window = new Window { Content = picker };
        window.Show();
        var box = picker.FindControl<AutoCompleteBox>("Box")!;
        var clear = picker.FindControl<Button>("ClearButton")!;

        // Focuses the text part of the AutoCompleteBox, types, moves down the suggestions the
        // given number of times, and confirms with Enter. One Down picks the first match, so "par"
        // with two Downs picks the second of Paris and Parma.
        void Choose(string typed, int downs)
        {
            box.GetVisualDescendants().OfType<TextBox>().Single().Focus();
            window.KeyTextInput(typed);
            for (var i = 0; i < downs; i++) window.KeyPress(Key.Down, RawInputModifiers.None);
            window.KeyPress(Key.Enter, RawInputModifiers.None);
        }

        void AssertEmpty()
        {
            Assert.Null(picker.SelectedItem);
            Assert.True(string.IsNullOrEmpty(box.Text));
            Assert.False(clear.IsVisible);
        }

        Choose("lyo", 1);
        Assert.Same(cities[0], picker.SelectedItem);
        // A render tick lays out the clear button so the pointer click can reach it.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        TestApp.Click(window, clear);
        AssertEmpty();

        Choose("par", 2);
        Assert.Same(cities[2], picker.SelectedItem);
        // Ctrl+A selects all and Back erases it; erasing must leave the same empty state as the
        // clear button.
        window.KeyPress(Key.A, RawInputModifiers.Control);
        window.KeyPress(Key.Back, RawInputModifiers.None);
        AssertEmpty();
    }

    [AvaloniaFact]
    public void EditorFooter_Enter_on_the_last_field_runs_the_primary_command()
    {
        var command = new Command();
        var first = new TextBox();
        var last = new TextBox();
        var notes = new TextBox { AcceptsReturn = true };
        var footer = new EditorFooter { PrimaryCommand = command };
        // Besides the footer, the panel holds a hidden, a disabled and a read-only box, and notes
        // accepts Return. With those skipped, the last field that counts for Enter is `last`.
        var form = new UserControl
        {
            Content = new StackPanel
            {
                Children =
                {
                    first, last, notes,
                    new TextBox { IsVisible = false }, new TextBox { IsEnabled = false }, new TextBox { IsReadOnly = true },
                    footer,
                },
            },
        };
        var window = new Window { Content = form };
        window.Show();

        void Enter(Control focus, RawInputModifiers modifiers = RawInputModifiers.None)
        {
            focus.Focus();
            window.KeyPress(Key.Enter, modifiers);
            window.KeyRelease(Key.Enter, modifiers);
        }

        // None of these runs the command: first is not the last field, Enter in notes belongs to
        // the text, and Shift+Enter is not a plain Enter.
        Enter(first);
        Enter(notes);
        Enter(last, RawInputModifiers.Shift);
        Assert.Equal(0, command.Runs);

        Enter(last);
        Assert.Equal(1, command.Runs);

        // With CanExecute false, Enter is ignored.
        command.CanRun = false;
        Enter(last);
        Assert.Equal(1, command.Runs);

        // A primary button the form disabled is not run by Enter, even with a runnable command.
        command.CanRun = true;
        footer.IsPrimaryEnabled = false;
        Enter(last);
        Assert.Equal(1, command.Runs);
        footer.IsPrimaryEnabled = true;

        // Once the footer leaves the form, Enter no longer reaches it.
        command.CanRun = true;
        ((StackPanel)form.Content).Children.Remove(footer);
        Enter(last);
        Assert.Equal(1, command.Runs);
    }

    [AvaloniaFact]
    public void ToolbarOverflow_closes_when_an_action_is_clicked_but_not_on_its_own_toggle()
    {
        // A single action is given as the overflow's content.
        var action = new ToolbarAction { Text = "Archive" };
        var overflow = new ToolbarOverflow { Actions = action };
        var window = new Window { Content = overflow };
        window.Show();
        var toggle = overflow.FindControl<ToggleButton>("Toggle")!;
        var popup = overflow.FindControl<Popup>("Flyout")!;

        // The popup is opened through the toggle's state, and RunJobs lets it open before the
        // check.
        toggle.IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Assert.True(popup.IsOpen);

        // Raising Click does not run the toggle's own toggling, so IsChecked staying true shows
        // that the overflow does not close when its own toggle is clicked.
        Click(toggle);
        Assert.True(toggle.IsChecked);

        // Clicking the Button inside the action unchecks the toggle and closes the popup.
        Click(action.FindControl<Button>("Action")!);
        Assert.False(toggle.IsChecked);
        Assert.False(popup.IsOpen);
    }
}
