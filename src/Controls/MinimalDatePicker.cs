using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CytaVex.Apps.MVVM.Controls;

/// <summary>
/// Represents a minimal date picker control that provides basic date selection and input functionality without the
/// advanced features found in full-featured date pickers.
/// </summary>
/// <remarks>MinimalDatePicker is suitable for scenarios where only basic date entry is required, such as simple
/// forms or compact user interfaces. It supports binding to a nullable DateTime value, allowing both user
/// input and programmatic updates. The control displays a date using a masked text box and a calendar popup, enabling
/// users to either type a date directly or select one from the calendar. The date format is determined by the current
/// culture's short date pattern.</remarks>
[TemplatePart("PART_MaskedTextBox", typeof(MaskedTextBox))]
[TemplatePart("PART_Popup", typeof(Popup))]
[TemplatePart("PART_Calendar", typeof(Avalonia.Controls.Calendar))]
[TemplatePart("PART_Button", typeof(ToggleButton))]
public partial class MinimalDatePicker : ContentControl
{
    /// <summary>
    /// Gets or sets the selected date.
    /// </summary>
    public static readonly StyledProperty<DateTime?> SelectedDateProperty =
        AvaloniaProperty.Register<MinimalDatePicker, DateTime?>(
            nameof(SelectedDate),
            defaultValue: null,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Initializes a new instance of the MinimalDatePicker class using the current culture's short date pattern.
    /// </summary>
    public MinimalDatePicker()
    {
        // The pattern is taken from the culture captured when the control is created, so a later
        // change of the current culture does not affect this instance.
        _datePattern = _culture.DateTimeFormat.ShortDatePattern;
    }

    /// <summary>
    /// The masked textbox part.
    /// </summary>
    private MaskedTextBox? _maskedTextBox;

    /// <summary>
    /// The popup part.
    /// </summary>
    private Popup? _popup;

    /// <summary>
    /// The calendar part.
    /// </summary>
    private Avalonia.Controls.Calendar? _calendar;

    /// <summary>
    /// The toggle button part.
    /// </summary>
    private ToggleButton? _toggleButton;

    /// <summary>
    /// The date pattern (applied for parsing and for normalizing user input).
    /// </summary>
    private readonly string _datePattern;

    /// <summary>
    /// The is updating flag.
    /// </summary>
    private bool _isUpdating;

    /// <summary>
    /// Editable slot freed by the last digit key press, together with the prompt character shown there,
    /// so the following text input can place the typed digit into exactly that slot.
    /// </summary>
    private (int Slot, char Prompt)? _freedSlot;

    /// <summary>
    /// The character representing an editable mask slot ("any digit").
    /// </summary>
    private const char EditableSlot = '0';

    /// <summary>
    /// The date last taken over from the calendar, or the one the calendar last opened on.
    /// </summary>
    private DateTime? _previousDate;

    /// <summary>
    /// The current culture used 
    /// for date formatting, parsing, and calendar operations within the MinimalDatePicker.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// Gets or sets the selected date. 
    /// </summary>
    public DateTime? SelectedDate
    {
        get => GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    /// <summary>
    /// Called when the template is applied.
    /// </summary>
    /// <param name="e">The event arguments.</param>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        _maskedTextBox = e.NameScope.Find<MaskedTextBox>("PART_MaskedTextBox");
        _popup = e.NameScope.Find<Popup>("PART_Popup");
        _calendar = e.NameScope.Find<Avalonia.Controls.Calendar>("PART_Calendar");
        _toggleButton = e.NameScope.Find<ToggleButton>("PART_Button");

        if (_maskedTextBox is not null)
        {
            _maskedTextBox.Mask = ConvertDatePatternToMask(_datePattern);
            _maskedTextBox.Watermark = _datePattern;

            // Removing the handlers before adding them keeps a single subscription when the
            // template is applied more than once.
            _maskedTextBox.TextChanged -= MaskedTextBox_TextChanged;
            _maskedTextBox.TextChanged += MaskedTextBox_TextChanged;

            _maskedTextBox.RemoveHandler(InputElement.KeyDownEvent, MaskedTextBox_KeyDown);
            // Tunnel routing runs this handler before the text box's own key handling, so slots
            // can be cleared before the text box inserts anything.
            _maskedTextBox.AddHandler(InputElement.KeyDownEvent, MaskedTextBox_KeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            // Also receives text input the inner control has already handled, so a digit typed
            // into a slot freed on key down can still be placed there.
            _maskedTextBox.RemoveHandler(InputElement.TextInputEvent, MaskedTextBox_TextInput);
            _maskedTextBox.AddHandler(InputElement.TextInputEvent, MaskedTextBox_TextInput, Avalonia.Interactivity.RoutingStrategies.Bubble, true);

            UpdateMaskedTextBoxText();
        }

        if (_toggleButton is not null)
        {
            _toggleButton.Click += (_, _) =>
            {
                if (_popup is not null)
                {
                    if (!_popup.IsOpen)
                    {
                        if (_calendar is not null)
                        {
                            // This runs after the click handler has returned, when IsOpen has
                            // already been toggled, so the calendar is updated as the popup opens.
                            Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                if (SelectedDate.HasValue)
                                {
                                    // DisplayDate brings the month of the selected date into view.
                                    // Otherwise the calendar could open on a different month.
                                    _calendar.DisplayDate = SelectedDate.Value;
                                }

                                _calendar.SelectedDate = SelectedDate;
                                _previousDate = SelectedDate;
                            });
                        }
                    }

                    _popup.IsOpen = !_popup.IsOpen;
                }
            };
        }

        if (_calendar is not null)
        {
            // This synchronizes the calendar with a date that was set before the template was
            // applied.
            _calendar.SelectedDate = SelectedDate;
            _calendar.RemoveHandler(Gestures.TappedEvent, Calendar_Tapped);
            _calendar.AddHandler(Gestures.TappedEvent, Calendar_Tapped, Avalonia.Interactivity.RoutingStrategies.Bubble);
        }
    }

    /// <summary>
    /// Called when a property changes.
    /// </summary>
    /// <param name="change">The change.</param>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == SelectedDateProperty)
        {
            UpdateMaskedTextBoxText();
        }
    }

    /// <summary>
    /// Updates the masked text box text.
    /// </summary>
    private void UpdateMaskedTextBoxText()
    {
        // _isUpdating stops the feedback loop: setting Text raises TextChanged, which would
        // otherwise write SelectedDate back.
        if (_maskedTextBox is null || _isUpdating) return;

        var normalized = SelectedDate.HasValue
            ? SelectedDate.Value.ToString(GetNormalizedFormat(_datePattern), _culture)
            : string.Empty;

        // Skipping identical text leaves the caret and selection alone while the user is typing.
        if (_maskedTextBox.Text == normalized)
        {
            return;
        }

        try
        {
            _isUpdating = true;
            _maskedTextBox.Text = normalized;
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// Handles the TextChanged event of the masked text box.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
    private void MaskedTextBox_TextChanged(object? sender, System.EventArgs e)
    {
        if (_maskedTextBox is null || _isUpdating) return;

        // Parsing uses the culture pattern itself, so the normalized two-digit day and month text
        // is accepted too. Text that does not parse and still has digits, such as a half-typed
        // date, leaves SelectedDate unchanged.
        if (DateTime.TryParseExact(
                _maskedTextBox.Text,
                _datePattern,
                _culture,
                DateTimeStyles.None,
                out var date))
        {
            if (SelectedDate != date)
            {
                _isUpdating = true;
                SelectedDate = date;
                _isUpdating = false;
            }
        }
        else if (string.IsNullOrWhiteSpace(_maskedTextBox.Text) ||
                 !_maskedTextBox.Text.Any(char.IsDigit))
        {
            _isUpdating = true;
            SelectedDate = null;
            _isUpdating = false;
        }
    }

    /// <summary>
    /// Resolves, for every editable slot, the character it currently displays: whatever digit is in the
    /// text box for a filled slot (falling back to the prompt when the text is shorter or holds no digit
    /// there), and the literal separator for fixed slots.
    /// </summary>
    private static char[] ReadSlots(MaskedTextBox box, string mask)
    {
        var text = box.Text ?? string.Empty;
        var slots = new char[mask.Length];

        for (var i = 0; i < mask.Length; i++)
        {
            if (mask[i] != EditableSlot)
            {
                slots[i] = mask[i];
                continue;
            }

            // Any character in an editable slot that is not a digit is read as the prompt, so
            // Commit only writes back digits, prompts and literals.
            var current = i < text.Length ? text[i] : box.PromptChar;
            slots[i] = char.IsDigit(current) ? current : box.PromptChar;
        }

        return slots;
    }

    /// <summary>Index of the first editable slot at or after <paramref name="from"/>, or -1.</summary>
    private static int NextSlot(string mask, int from)
    {
        for (var i = Math.Max(from, 0); i < mask.Length; i++)
        {
            if (mask[i] == EditableSlot) return i;
        }

        return -1;
    }

    /// <summary>Index of the first editable slot at or before <paramref name="from"/>, or -1.</summary>
    private static int PreviousSlot(string mask, int from)
    {
        for (var i = Math.Min(from, mask.Length - 1); i >= 0; i--)
        {
            if (mask[i] == EditableSlot) return i;
        }

        return -1;
    }

    /// <summary>
    /// Writes the given per-slot characters back into the text box and moves the caret to the given
    /// position (the end when it is negative), collapsing the selection there.
    /// </summary>
    private static void Commit(MaskedTextBox box, char[] slots, int caret)
    {
        box.Text = new string(slots);
        // A negative caret means the end of the text. For example, with 10 slots, a caret of -1
        // becomes 10 and a caret of 12 is clamped to 10.
        caret = Math.Clamp(caret < 0 ? slots.Length : caret, 0, slots.Length);
        box.CaretIndex = caret;
        box.SelectionStart = caret;
        box.SelectionEnd = caret;
    }

    /// <summary>
    /// Writes a typed digit into the slot freed by the preceding key press, provided that slot still
    /// shows the prompt, and moves the caret to the next editable slot.
    /// </summary>
    private void MaskedTextBox_TextInput(object? sender, TextInputEventArgs e)
    {
        if (_freedSlot is { } freed)
        {
            // A freed slot is one-shot and is consumed by the next text input.
            _freedSlot = null;
        }
        else
        {
            return;
        }

        if (_maskedTextBox is not { IsReadOnly: false } box) return;

        var mask = box.Mask;
        if (string.IsNullOrEmpty(mask)) return;
        var text = e.Text ?? string.Empty;
        if (text.Length != 1 || !char.IsDigit(text[0])) return;

        var value = ReadSlots(box, mask);

        if (freed.Slot < 0 || freed.Slot >= value.Length) return;
        // If the slot no longer shows the prompt, for example because the text box has already
        // written the digit, the text is left as it is so the digit is not entered twice.
        if (value[freed.Slot] != freed.Prompt) return;

        value[freed.Slot] = text[0];
        var nextEdit = NextSlot(mask, freed.Slot + 1);
        // After the last editable slot the caret goes to the end of the text.
        Commit(box, value, nextEdit < 0 ? mask.Length : nextEdit);
    }

    /// <summary>
    /// Handles digit, Delete and Backspace keys. With a selection, the editable slots in it are reset
    /// to the prompt; a digit is then left to the text box to be placed at the first freed slot, while
    /// Delete/Backspace is handled here. Without a selection, a digit frees the slot at the caret for the
    /// following text input, and Delete/Backspace clear the next or previous editable slot.
    /// </summary>
    private void MaskedTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (_maskedTextBox is not { IsReadOnly: false } box) return;

        var mask = box.Mask;
        if (string.IsNullOrEmpty(mask)) return;
        // Only plain and Shift keys are handled, so shortcuts such as Ctrl+A or Ctrl+V reach the
        // text box unchanged.
        if (e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift)) return;

        var typesDigit = WillTypeADigit(e);

        // A freed slot from an earlier key press is dropped on every key that reaches this point,
        // so it can only be used by the text input of the same key.
        _freedSlot = null;
        if (!typesDigit && e.Key is not (Key.Back or Key.Delete))
        {
            return;
        }

        var prompt = box.PromptChar;

        var value = ReadSlots(box, mask);
        var selectionStart = Math.Clamp(Math.Min(box.SelectionStart, box.SelectionEnd), 0, mask.Length);
        var selectionEnd = Math.Clamp(Math.Max(box.SelectionStart, box.SelectionEnd), 0, mask.Length);

        // Selection: every editable slot in the selected range is reset to the prompt; fixed
        // literals stay as they are.
        if (selectionEnd > selectionStart)
        {
            for (var i = selectionStart; i < selectionEnd; i++)
            {
                if (mask[i] == EditableSlot)
                {
                    value[i] = prompt;
                }
            }

            // With a digit, the caret moves to the first editable slot in the cleared range and
            // the key is not handled, so the text box places the digit there. With Backspace or
            // Delete, the key is handled here and the caret stays at the selection start.
            Commit(box, value, typesDigit ? NextSlot(mask, selectionStart) : selectionStart);
            e.Handled = !typesDigit;

            return;
        }

        // A digit with no selection frees the editable slot at or after the caret. When the caret
        // is past the last slot, it wraps to the first slot. The key is left unhandled, so the
        // text input that follows still arrives and MaskedTextBox_TextInput fills the recorded
        // slot.
        if (typesDigit)
        {
            var target = NextSlot(mask, selectionStart);

            if (target < 0)
            {
                target = NextSlot(mask, 0);
            }

            if (target < 0) return;

            _freedSlot = (target, prompt);
            value[target] = prompt;
            Commit(box, value, target);

            return;
        }

        // Backspace clears the editable slot before the caret and Delete clears the one at or
        // after it. For example, with mask "00/00/0000" and the caret at 3, Backspace clears slot
        // 1 and Delete clears slot 3.
        var editable = e.Key is Key.Back ? PreviousSlot(mask, selectionStart - 1) : NextSlot(mask, selectionStart);

        // The key is marked handled even when no slot is found, so Backspace or Delete at either
        // end of the mask leaves the text unchanged.
        e.Handled = true;

        if (editable < 0) return;

        value[editable] = prompt;
        Commit(box, value, editable);
    }

    /// <summary>
    /// Whether this key press will enter a digit, judged by its key symbol when one is available and
    /// otherwise by the number row and numpad digit keys.
    /// </summary>
    private static bool WillTypeADigit(KeyEventArgs e)
    {
        var symbol = e.KeySymbol;
        if (!string.IsNullOrEmpty(symbol) && symbol.Length == 1)
        {
            return char.IsDigit(symbol[0]);
        }

        return e.Key is
            >= Key.D0 and <= Key.D9
            or >= Key.NumPad0 and <= Key.NumPad9;
    }

    /// <summary>
    /// Handles the TappedEvent event of the calendar.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="Avalonia.Interactivity.RoutedEventArgs"/> instance containing the event data.</param>
    private void Calendar_Tapped(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_calendar is null || _isUpdating) return;
        // Comparing with _previousDate ignores taps that leave the calendar selection unchanged,
        // such as navigation taps or a second tap on the same day. Only dates taken from the
        // calendar, or shown by it when it opens, are recorded in _previousDate.
        if (!_calendar.SelectedDate.HasValue || _calendar.SelectedDate == _previousDate) return;

        // The popup is closed and the value is applied after the tap has finished being processed
        // by the calendar.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            _previousDate = _calendar.SelectedDate;
            SelectedDate = _calendar.SelectedDate;

            if (_popup is not null)
            {
                _popup.IsOpen = false;
            }
        });
    }

    /// <summary>
    /// Gets the regex for the date pattern.
    /// </summary>
    /// <returns>The regex.</returns>
    [GeneratedRegex("M+|d+|y+")]
    private static partial Regex DatePatternRegex();

    /// <summary>
    /// Gets the normalized format.
    /// </summary>
    /// <param name="pattern">The pattern.</param>
    /// <returns>The normalized format.</returns>
    private string GetNormalizedFormat(string pattern)
    {
        // This pads day and month to two digits so the text fills the mask. For example,
        // "M/d/yyyy" becomes "MM/dd/yyyy", and 3 May 2024 is shown as "05/03/2024". A year pattern
        // shorter than four letters becomes "yy".
        return DatePatternRegex().Replace(pattern, m => m.Value[0] switch
        {
            'M' => "MM",
            'd' => "dd",
            'y' => m.Length >= 4 ? "yyyy" : "yy",
            _ => m.Value
        });
    }

    /// <summary>
    /// Converts the date pattern to a mask.
    /// </summary>
    /// <param name="pattern">The pattern.</param>
    /// <returns>The mask.</returns>
    private static string ConvertDatePatternToMask(string pattern)
    {
        // Each day and month run becomes two digit slots, and a year run four, or two when it is
        // shorter than four letters, as in GetNormalizedFormat. For example, "d.M.yyyy" becomes
        // "00.00.0000". Literal separators are copied unchanged.
        return DatePatternRegex().Replace(pattern, m => m.Value[0] switch
        {
            'M' => "00",
            'd' => "00",
            'y' => m.Length >= 4 ? "0000" : "00",
            _ => m.Value
        });
    }
}
