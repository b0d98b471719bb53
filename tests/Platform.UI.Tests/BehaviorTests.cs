/*
 * Headless Avalonia tests drive the input-filter, casing, focus, selection, data-grid and
 * column-visibility behaviors with simulated keyboard and mouse input on shown windows, then check
 * the resulting text, caret, selection or visibility. Most tests build their box through Shown,
 * which attaches the behavior before the window exists and leaves the box focused with the caret
 * at the end. Work the behaviors leave queued on the UI thread is flushed with
 * Dispatcher.UIThread.RunJobs or polled for with Pump before asserting. Inline data writes the
 * decimal separator as ",", and each test swaps it for Sep at run time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using CytaVex.Apps.MVVM.Behaviors;
using CytaVex.Apps.MVVM.Models;
using CytaVex.Apps.MVVM.ViewModels;
using Xunit;

namespace Platform.UI.Tests;

public class BehaviorTests
{
    // The filters read the separator of the culture current when they load; "," stands for it.
    private static readonly string Sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

    /// <summary>A focused TextBox in a shown window, holding <paramref name="text"/> with the caret at its end.</summary>
    private static (Window Window, TextBox Box) Shown(Action<TextBox> setup, string text = "")
    {
        var box = new TextBox { Text = text };
        // setup runs while the box is still detached, so attached properties and behaviors are
        // already set when the box joins the visual tree.
        setup(box);
        var window = new Window { Content = new StackPanel { Children = { box, new TextBox() } } };
        window.Show();
        // Running queued jobs lets the shown window finish its pending work before the box takes
        // focus.
        Dispatcher.UIThread.RunJobs();
        box.Focus();
        // With the caret at the end, typed text is appended, which the expected values assume:
        // "12" followed by "5" gives "125".
        box.CaretIndex = box.Text?.Length ?? 0;
        return (window, box);
    }

    /// <summary>
    /// Polls until the condition holds or two seconds pass, running queued UI jobs between 10 ms
    /// sleeps. It never fails on a timeout; the assertion after it reports the failure.
    /// </summary>
    private static void Pump(Func<bool> until)
    {
        var watch = Stopwatch.StartNew();
        while (!until() && watch.ElapsedMilliseconds < 2000)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Each row gives the filter, the starting text, the typed text and the expected text. The
    /// typed text arrives as a single text-input event, so "057" typed over a lone "0" is one
    /// insertion that yields "57".
    /// </summary>
    [AvaloniaTheory]
    [InlineData("int", "12", "a", "12")]
    [InlineData("int", "12", "5", "125")]
    [InlineData("int", "0", "057", "57")]    // a lone 0 is replaced
    [InlineData("int", "0", "0", "0")]
    [InlineData("int", "12", ",", "12")]     // no separator in an integer
    [InlineData("double", "12", ",", "12,")]
    [InlineData("double", "1,5", ",", "1,5")] // one separator only
    [InlineData("phone", "", "+", "+")]
    [InlineData("phone", "1", "+", "1")]     // + only at the start
    [InlineData("phone", "(1", "(", "(1")]
    [InlineData("phone", "1", ")", "1")]     // ) needs a (
    [InlineData("phone", "(1", ")", "(1)")]
    [InlineData("phone", "1-", "-", "1-")]
    [InlineData("phone", "1", "-", "1-")]
    [InlineData("phone", "1", "a", "1")]
    [InlineData("percent", "10", "0", "100")]
    [InlineData("percent", "10", "1", "10")]
    [InlineData("percent", "5", ",", "5,")]
    [InlineData("percent", "", "-", "")]
    public void Text_filters_let_through_only_valid_typing(string filter, string before, string typed, string after)
    {
        var (window, box) = Shown(tb =>
        {
            switch (filter)
            {
                case "int":
                    TextInputFilterBehavior.SetNumericType(tb, NumericType.Integer);
                    TextInputFilterBehavior.SetEnableNumericInputFilter(tb, true);
                    break;
                // No NumericType is set here, so the default type applies; the "12," row shows
                // that the default accepts a decimal separator.
                case "double":
                    TextInputFilterBehavior.SetEnableNumericInputFilter(tb, true);
                    break;
                case "phone":
                    TextInputFilterBehavior.SetEnablePhoneNumberInputFilter(tb, true);
                    break;
                case "percent":
                    TextInputFilterBehavior.SetEnablePercentageInputFilter(tb, true);
                    break;
            }
        }, before.Replace(",", Sep));

        // The text reaches the focused box as a text-input event, the path on which the filters
        // intercept typing.
        window.KeyTextInput(typed.Replace(",", Sep));

        Assert.Equal(after.Replace(",", Sep), box.Text);
        // Whether the input was accepted or rejected, the caret must end up after the last
        // character.
        Assert.Equal(box.Text!.Length, box.CaretIndex);
    }

    [AvaloniaFact]
    public void Numeric_filter_on_a_NumericUpDown_filters_what_is_typed_into_its_box()
    {
        // The behavior is attached to the NumericUpDown itself, and the test checks that it
        // reaches the TextBox inside the control's template.
        var numeric = new NumericUpDown { Value = 5 };
        TextInputFilterBehavior.SetNumericType(numeric, NumericType.Integer);
        TextInputFilterBehavior.SetEnableNumericInputFilter(numeric, true);
        var window = new Window { Content = numeric };
        window.Show();
        // Single() also asserts that the template holds exactly one TextBox.
        var box = numeric.GetVisualDescendants().OfType<TextBox>().Single();
        box.Focus();
        box.CaretIndex = box.Text!.Length;

        // Three inputs arrive: "2" is appended, the separator is refused because the type is
        // Integer, and "x" is refused, so "5" becomes "52".
        window.KeyTextInput("2");
        window.KeyTextInput(Sep);
        window.KeyTextInput("x");

        Assert.Equal("52", numeric.Text);
    }

    [AvaloniaFact]
    public void Numeric_filters_refill_an_emptied_box_with_zero_or_the_range_min()
    {
        // No NumericType is set, so the refill rule is tested under the default type.
        var (window, box) = Shown(tb => TextInputFilterBehavior.SetEnableNumericInputFilter(tb, true), "12");

        // The first Back leaves "1". The second empties the box, which the filter refills with
        // "0", leaving the caret after it at index 1.
        window.KeyPress(Key.Back, RawInputModifiers.None);
        Assert.Equal("1", box.Text);
        window.KeyPress(Key.Back, RawInputModifiers.None);
        // The refill is checked only after RunJobs has flushed queued dispatcher work.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("0", box.Text);
        Assert.Equal(1, box.CaretIndex);

        // Deleting a whole selection is a second way to empty the box, and it gets the same
        // refill.
        box.Text = "345";
        box.SelectAll();
        window.KeyPress(Key.Delete, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("0", box.Text);

        // Text blanked by code is reset once it stays blank.
        box.Text = "";
        // The reset that follows a blank set in code can take more than one dispatcher pass, hence
        // the polling.
        Pump(() => box.Text == "0");
        Assert.Equal("0", box.Text);

        // Turned off, the filter no longer blocks anything.
        TextInputFilterBehavior.SetEnableNumericInputFilter(box, false);
        window.KeyTextInput("x");
        // "0x" shows that a letter now passes once the filter is off.
        Assert.Equal("0x", box.Text);

        // The range string is not passed through Sep: Parse takes a literal comma between min and
        // max. With a range set, an emptied box is refilled with its minimum, 3, rather than with
        // 0.
        var (_, ranged) = Shown(tb => NumericRangeFilterBehavior.SetNumberRange(tb, NumericRange.Parse("3,9")), "5");
        ranged.Text = "";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("3", ranged.Text);

        // Parse requires exactly two numeric parts with the minimum not above the maximum; a
        // single-value range such as "7,7" is accepted and contains its bound.
        Assert.Throws<FormatException>(() => NumericRange.Parse("5"));
        Assert.Throws<FormatException>(() => NumericRange.Parse("a,5"));
        Assert.Throws<FormatException>(() => NumericRange.Parse("1,2,3"));
        Assert.Throws<ArgumentException>(() => NumericRange.Parse("20,10"));
        Assert.True(NumericRange.Parse("7,7").Contains(7));
    }

    [AvaloniaFact]
    public void Numeric_filter_lets_navigation_keys_through()
    {
        var (window, box) = Shown(tb =>
        {
            TextInputFilterBehavior.SetNumericType(tb, NumericType.Integer);
            TextInputFilterBehavior.SetEnableNumericInputFilter(tb, true);
        }, "-5");
        // The caret starts at 2, the end of "-5". Left moves it to 1, which shows that the filter
        // does not swallow navigation keys.
        window.KeyPress(Key.Left, RawInputModifiers.None);
        Assert.Equal(1, box.CaretIndex);
    }

    /// <summary>
    /// The range is 1 to 200. The filter works out the text that would result from replacing the
    /// selection with the input and blocks it when that parses outside the range. For example, a
    /// caret at the end of "20" with "0" typed gives "200", which is allowed, while "1" would give
    /// "201", which is blocked. Text that does not parse is not checked.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("20", 2, 2, "0", "200")]   // the bounds are inclusive
    [InlineData("20", 2, 2, "1", "20")]
    [InlineData("150", 1, 3, "7", "17")]   // the selection is replaced
    [InlineData("12", 0, 0, "3", "12")]    // inserted at the caret: 312
    [InlineData("5", 0, 1, "-", "-")]      // unparsable text is let through
    public void NumericRange_filter_blocks_typing_that_leaves_the_range(string before, int selStart, int selEnd, string typed, string after)
    {
        var (window, box) = Shown(tb => NumericRangeFilterBehavior.SetNumberRange(tb, NumericRange.Parse("1,200")), before);
        // Equal start and end values place a caret with no selection.
        box.SelectionStart = selStart;
        box.SelectionEnd = selEnd;

        window.KeyTextInput(typed);

        Assert.Equal(after, box.Text);
    }

    [AvaloniaFact]
    public void Casing_behaviors_uppercase_typing_and_capitalise_on_leaving()
    {
        // The selection "bc" in "abcd" is replaced by the uppercased input "XÉ", with the caret
        // after it at 3. A digit has no uppercase form and passes through unchanged.
        var (window, box) = Shown(tb => Interaction.GetBehaviors(tb).Add(new UppercaseBehavior()), "abcd");
        box.SelectionStart = 1;
        box.SelectionEnd = 3;
        window.KeyTextInput("xé");
        Assert.Equal("aXÉd", box.Text);
        Assert.Equal(3, box.CaretIndex);
        window.KeyTextInput("1");
        Assert.Equal("aXÉ1d", box.Text);

        // This box is never shown; raising LostFocus directly triggers the behavior. Leading
        // spaces are kept, the first letter is uppercased and the rest of the text is lowercased.
        var name = new TextBox { Text = "  jean DUPONT" };
        Interaction.GetBehaviors(name).Add(new CapitalOnLostFocusBehavior());
        name.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal("  Jean dupont", name.Text);
        // Text that is only whitespace is left exactly as it is.
        name.Text = "   ";
        name.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal("   ", name.Text);
    }

    [AvaloniaFact]
    public void SelectAllTextOnFocus_selects_on_the_first_click_only()
    {
        // The width gives the text enough room that the clicks at x = 20 and x = 60 both land on
        // characters.
        var box = new TextBox { Text = "hello world", Width = 200 };
        SelectAllTextOnFocusBehavior.SetEnable(box, true);
        var other = new TextBox();
        var window = new Window { Content = new StackPanel { Children = { other, box } } };
        window.Show();
        // Focus starts on the other box, so the first click is a focus change.
        other.Focus();
        Dispatcher.UIThread.RunJobs();

        // TranslatePoint converts a point inside the box into window coordinates, which MouseDown
        // and MouseUp expect.
        var point = box.TranslatePoint(new Point(20, box.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left, RawInputModifiers.None);
        window.MouseUp(point, MouseButton.Left, RawInputModifiers.None);
        Assert.True(box.IsFocused);
        // (0, 11) spans the whole 11-character text.
        Assert.Equal((0, 11), (box.SelectionStart, box.SelectionEnd));

        // Once focused, a click places the caret as usual (away from the first, not to double-click).
        point += new Vector(40, 0);
        window.MouseDown(point, MouseButton.Left, RawInputModifiers.None);
        window.MouseUp(point, MouseButton.Left, RawInputModifiers.None);
        // Equal start and end values mean the click left only a caret, with no selection.
        Assert.Equal(box.SelectionStart, box.SelectionEnd);
    }

    public record Row(string Name);

    [AvaloniaFact]
    public void DataGridBehavior_runs_the_row_command_and_a_marked_element_clears_the_selection()
    {
        var rows = new[] { new Row("a"), new Row("b") };
        // The height gives the grid room to lay out its rows so that cells exist to be clicked.
        var grid = new DataGrid { ItemsSource = rows, Height = 200 };
        grid.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(Row.Name)) });
        grid.Columns.Add(new DataGridTemplateColumn
        {
            CellTemplate = new FuncDataTemplate<Row>((_, _) => new Button { Content = "x", Classes = { "IsClickAbleElement" } }),
        });
        // The shared counting command records how many times it ran and the last parameter it
        // received.
        var command = new ControlTests.Command();
        var behavior = new DataGridBehavior { RowCommand = command };
        Interaction.GetBehaviors(grid).Add(behavior);
        var window = new Window { Content = grid };
        window.Show();
        // Forcing a render tick lays out the grid and creates its cells before they are searched
        // for.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();

        // Cells are located by DataContext, so the click lands on row b's text cell, and that row
        // becomes both the command parameter and SelectedItem.
        var second = grid.GetVisualDescendants().OfType<DataGridCell>().First(c => c.DataContext == rows[1]);
        TestApp.Click(window, second);
        Assert.Same(rows[1], command.Parameter);
        Assert.Same(rows[1], behavior.SelectedItem);

        // Clicking the marked button in row a clears SelectedItem without running the command, so
        // Runs stays at 1.
        TestApp.Click(window, grid.GetVisualDescendants().OfType<Button>().First(b => b.DataContext == rows[0]));
        Assert.Null(behavior.SelectedItem);
        Assert.Equal(1, command.Runs);
    }

    [AvaloniaFact]
    public void FocusOnCondition_focuses_and_raises_GotFocus_on_every_true_value()
    {
        // The new box joins the panel that Shown built, so it is in a shown window but not focused
        // until IsFocused is set.
        var (_, other) = Shown(_ => { });
        var box = new TextBox();
        ((StackPanel)other.Parent!).Children.Add(box);
        var behavior = new FocusOnConditionBehavior();
        Interaction.GetBehaviors(box).Add(behavior);
        var gotFocus = 0;
        box.GotFocus += (_, _) => gotFocus++;

        behavior.IsFocused = true;
        Assert.True(box.IsFocused);
        Assert.Equal(2, gotFocus);      // the focus move, then the raised event

        // After false, setting true again adds exactly one GotFocus, bringing the count to 3.
        behavior.IsFocused = false;
        behavior.IsFocused = true;
        Assert.Equal(3, gotFocus);
    }

    [AvaloniaFact]
    public void ColumnVisibility_follows_the_options_by_key()
    {
        // A column built with a null key gets no attached key, so no option can match it.
        DataGridColumn Column(string? key)
        {
            var column = new DataGridTextColumn();
            if (key != null) ColumnVisibility.SetKey(column, key);
            return column;
        }
        var grid = new DataGrid();
        var name = Column("name");
        var locked = Column("id");
        var unkeyed = Column(null);
        var unknown = Column("other");
        // The unkeyed column is hidden by hand to show that the options leave columns without a
        // key as they are.
        unkeyed.IsVisible = false;
        foreach (var c in new[] { name, locked, unkeyed, unknown }) grid.Columns.Add(c);

        var nameOption = new ColumnOption("name", "Name", isVisible: false);
        // The locked "id" option is invisible, yet its column stays visible, so a locked option
        // does not hide its column. The "other" column has no option and stays visible too.
        var set = new ColumnVisibilitySet([nameOption, new ColumnOption("id", "Id", isVisible: false, isLocked: true)]);
        ColumnVisibility.SetOptions(grid, set);

        Assert.False(name.IsVisible);
        Assert.True(locked.IsVisible);
        Assert.False(unkeyed.IsVisible);
        Assert.True(unknown.IsVisible);

        // Changes to an option reach its column while the set is attached.
        nameOption.IsVisible = true;
        Assert.True(name.IsVisible);

        nameOption.IsVisible = false;
        // A column added after the options were set takes the option's current value, which is
        // hidden.
        var late = Column("name");
        grid.Columns.Add(late);
        Assert.False(late.IsVisible);

        // A replaced set no longer drives the grid.
        ColumnVisibility.SetOptions(grid, new ColumnVisibilitySet([new ColumnOption("name", "Name", isVisible: false)]));
        Assert.False(name.IsVisible);
        // Changing the old set's option no longer affects the grid, so the earlier set has been
        // detached.
        nameOption.IsVisible = true;
        Assert.False(name.IsVisible);

        // A grid dropped with its options still set is not kept alive.
        Assert.False(TestApp.Collected(() =>
        {
            var dropped = new DataGrid();
            ColumnVisibility.SetOptions(dropped, new ColumnVisibilitySet([new ColumnOption("name", "Name")]));
            return dropped;
        }).IsAlive);
    }
}
