/*
 * Filters typed input, key presses and pastes in TextBox and NumericUpDown controls through three
 * attached boolean properties: numeric, phone number and percentage. Setting a property triggers
 * the static constructor's change subscriptions, which add tunnelling handlers to the control, or
 * remove them when it is set back to false. Tunnelling handlers run before the inner TextBox
 * inserts text, so setting Handled keeps a character out. The numeric filter also keeps the field
 * from staying empty, writing "0" or the NumericUpDown's Minimum back after a short delay, and it
 * replaces Ctrl+V with its own checked paste.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using CytaVex.Apps.MVVM.Helpers;
using System;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CytaVex.Apps.MVVM.Behaviors
{
    /// <summary>
    /// All filtering goes through static attached properties and static handlers; the class
    /// declares no instance members of its own.
    /// </summary>
    public class TextInputFilterBehavior : Behavior<TemplatedControl>
    {
        /// <summary>
        /// Read once, when the type is first used, so a later change of the current culture is not
        /// picked up; every separator check in the numeric filter compares against this single
        /// string.
        /// </summary>
        private static readonly string DecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

        /// <summary>
        /// Decides whether the numeric filter accepts a decimal separator; AllowDecimal lets one
        /// through only for values ordered after Integer in the enum, and the default is Double.
        /// </summary>
        public static readonly AttachedProperty<NumericType> NumericTypeProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, NumericType>(
            "NumericType", typeof(TextInputFilterBehavior), NumericType.Double);

        public static readonly AttachedProperty<bool> EnableNumericInputFilterProperty =
            AvaloniaProperty.RegisterAttached<TemplatedControl, bool>("EnableNumericInputFilter", typeof(TextInputFilterBehavior), false);


        // TextBox: Enable phone number input filter (digits and +() - only)
        public static readonly AttachedProperty<bool> EnablePhoneNumberInputFilterProperty =
        AvaloniaProperty.RegisterAttached<InputElement, bool>("EnablePhoneNumberInputFilter", typeof(TextInputFilterBehavior), false);

        /// <summary>
        /// Digits are accepted as they come; '+', '(', ')' and '-' are listed here but are decided
        /// by the position rules in PhoneNumberInputHandler.
        /// </summary>
        private const string PhoneNumberAllowedChars = "0123456789+-()";

        public static readonly AttachedProperty<bool> EnablePercentageInputFilterProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, bool>(
            "EnablePercentageInputFilter", typeof(TextInputFilterBehavior), false);

        /// <summary>
        /// These subscriptions do the wiring: setting one of the attached properties in markup or
        /// code calls the matching On...Changed method, with the control as sender.
        /// </summary>
        static TextInputFilterBehavior()
        {
            EnableNumericInputFilterProperty.Changed.Subscribe(OnEnableNumericInputFilterChanged);
            EnablePhoneNumberInputFilterProperty.Changed.Subscribe(OnEnablePhoneNumberInputFilterChanged);
            EnablePercentageInputFilterProperty.Changed.Subscribe(OnEnablePercentageInputFilterChanged);
        }

        /// <summary>
        /// Returns null for any other control, and the phone and percentage handlers then leave the
        /// input alone; a null Text becomes an empty string.
        /// </summary>
        private static string GetTextValue(object sender)
            => sender switch
            {
                NumericUpDown num => num.Text ?? string.Empty,
                TextBox txt => txt.Text ?? string.Empty,
                _ => null
            };

        private static bool AllowDecimal(object sender) => GetNumericType(sender as TemplatedControl)
                > NumericType.Integer;

        public static NumericType GetNumericType(TemplatedControl element)
        {
            return element.GetValue(NumericTypeProperty);
        }

        public static void SetNumericType(TemplatedControl element, NumericType value)
        {
            element.SetValue(NumericTypeProperty, value);
        }

        public static bool GetEnableNumericInputFilter(TemplatedControl element)
        {
            return element.GetValue(EnableNumericInputFilterProperty);
        }

        public static void SetEnableNumericInputFilter(TemplatedControl element, bool value)
        {
            element.SetValue(EnableNumericInputFilterProperty, value);
        }

        /// <summary>
        /// Only NumericUpDown and TextBox senders are handled, so setting the property on any other
        /// control has no effect.
        /// </summary>
        private static void OnEnableNumericInputFilterChanged(AvaloniaPropertyChangedEventArgs<bool> e)
        {
            if (e.Sender is NumericUpDown numeric)
            {
                if (e.NewValue.GetValueOrDefault())
                {
                    numeric.AddHandler(InputElement.TextInputEvent, NumericInputHandler, RoutingStrategies.Tunnel);
                    numeric.AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDownSetZeroIfEmpty, RoutingStrategies.Tunnel);
                    numeric.Loaded += (s, args) =>
                    {
                        // A null value, or one below Minimum, is pushed back to Minimum; the write
                        // is queued on the UI thread instead of being made inside the
                        // property-change notification.
                        numeric.GetObservable(NumericUpDown.ValueProperty)
                            .Where(value => value < numeric.Minimum || !value.HasValue)
                            .Subscribe(_ =>
                            {
                                Dispatcher.UIThread.InvokeAsync(() => numeric.Value = numeric.Minimum);
                            });

                        numeric.GetObservable(NumericUpDown.TextProperty)
                            .Where(string.IsNullOrWhiteSpace)
                            .Subscribe(async _ =>
                            {
                                // The 50 ms wait and the second check leave text that is blank
                                // only briefly alone, such as during a delete followed by typing;
                                // only text that is still blank afterwards is replaced with
                                // Minimum.
                                await Task.Delay(50);

                                if (string.IsNullOrWhiteSpace(numeric.Text))
                                {
                                    Dispatcher.UIThread.Post(() =>
                                    {
                                        // Written with the control's own number format, which is
                                        // also the one its text is parsed with.
                                        numeric.Text = numeric.Minimum.ToString(numeric.NumberFormat);
                                    });
                                }
                            });
                    };
                }
                else
                {
                    numeric.RemoveHandler(InputElement.TextInputEvent, NumericInputHandler);
                    numeric.RemoveHandler(InputElement.KeyDownEvent, OnPreviewKeyDownSetZeroIfEmpty);
                }
            }
            else if (e.Sender is TextBox textBox)
            {
                if (e.NewValue.GetValueOrDefault())
                {
                    textBox.AddHandler(InputElement.TextInputEvent, NumericInputHandler, RoutingStrategies.Tunnel);
                    textBox.AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDownSetZeroIfEmpty, RoutingStrategies.Tunnel);

                    textBox.Loaded += (s, args) =>
                    {
                        textBox.GetObservable(TextBox.TextProperty)
                             .Where(string.IsNullOrWhiteSpace)
                             .Subscribe(async _ =>
                             {
                                 await Task.Delay(50);
                                 if (string.IsNullOrWhiteSpace(textBox.Text))
                                 {
                                     Dispatcher.UIThread.Post(() =>
                                     {
                                         // Same delay and second check as the NumericUpDown
                                         // branch, but a plain TextBox has no minimum, so a blank
                                         // box becomes "0".
                                         textBox.Text = "0";
                                     },
                                     DispatcherPriority.Input);
                                 }
                             });
                    };
                }
                else
                {
                    textBox.RemoveHandler(InputElement.TextInputEvent, NumericInputHandler);
                    textBox.RemoveHandler(InputElement.KeyDownEvent, OnPreviewKeyDownSetZeroIfEmpty);
                }
            }
        }

        /// <summary>
        /// Runs in the tunnel phase for each text input; leaving Handled false lets the inner
        /// TextBox insert e.Text, and setting it to true drops the input.
        /// </summary>
        private static void NumericInputHandler(object sender, TextInputEventArgs e)
        {
            // Only a TextBox is acted on; for a NumericUpDown the sender is the NumericUpDown and
            // the TextBox is its inner box, the event's source.
            if (e.Source is not TextBox tb) return;

            // Read from the control the handler is attached to, so for a NumericUpDown this is its
            // own Text rather than the inner box's.
            var oldText = GetTextValue(sender);
            var inputText = e.Text ?? "";

            // Block quand contenu = "0" et on recommence à taper
            if (oldText == "0" && string.IsNullOrEmpty(inputText))
            {
                // Empty input is swallowed while the field holds exactly "0".
                e.Handled = true;
                return;
            }

            //Allow decimal sepsrator only if double is enabled
            if (!AllowDecimal(sender) && e.Text == DecimalSeparator)
            {
                // For an integer NumericType the separator is dropped: typing "." into "12", where
                // "." is the culture's separator, leaves "12".
                e.Handled = true;
                return;
            }

            // block double decimal separator
            if (e.Text == DecimalSeparator && oldText?.Contains(DecimalSeparator) == true)
            {
                // Only one separator is allowed per field: with "3.5", a further "." is dropped
                // wherever the caret is.
                e.Handled = true;
            }

            // block non number
            else if (e.Text != null && !char.IsDigit(e.Text, 0) && e.Text != DecimalSeparator)
            {
                // Only the first character of e.Text is tested, so in multi-character input the
                // characters after it are not checked here.
                e.Handled = true;
            }

            // A lone "0" is replaced rather than extended: typing "7" into "0" gives "7", not
            // "07". A letter already marked Handled above has no digit, so it does not enter this
            // branch.
            if (oldText == "0")
            {
                if (inputText.Any(char.IsDigit))
                {
                    // Input of "0" trims to an empty string, and the check below restores "0", so
                    // typing zeros into "0" keeps it at "0".
                    tb.Text = inputText.TrimStart('0');

                    if (string.IsNullOrEmpty(tb.Text))
                    {
                        tb.Text = "0"; // Fallback for "0" handling
                    }

                    // The text was set directly, so the caret is moved to the end, and Handled
                    // stops the box from inserting the character a second time.
                    tb.CaretIndex = tb.Text.Length;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Works out the text that a deleting key would leave before the TextBox acts on it, then
        /// blocks keys that would empty the field or leave non-numeric text. Keys not listed in the
        /// switch keep finalText equal to text.
        /// </summary>
        private static void OnPreviewKeyDownSetZeroIfEmpty(object sender, KeyEventArgs e)
        {
            if (e.Source is not TextBox tb) return;

            var text = tb.Text ?? "";
            var start = tb.SelectionStart;
            var end = tb.SelectionEnd;

            //  Sélection normalisée
            int selStart = Math.Min(start, end);
            // SelectionStart can be greater than SelectionEnd after a backwards selection, so the
            // two ends are put in order before anything is removed.
            int selEnd = Math.Max(start, end);

            //  Construire le texte APRÈS suppression (sans Handled pour laisser le contrôle gérer)
            string finalText = text;
            switch (e.Key)
            {
                case Key.Back:
                    // With no selection, Backspace removes the character before the caret, so
                    // "123" with the caret at 3 gives "12"; with a selection it removes the
                    // selection.
                    if (start == end && start > 0)
                        finalText = text.Remove(start - 1, 1);
                    else if (selStart < selEnd)
                        finalText = text.Remove(selStart, selEnd - selStart);
                    break;

                case Key.Delete:
                    // With no selection, Delete removes the character after the caret, and it
                    // changes nothing at the end of the text.
                    if (start == end && start < text.Length)
                        finalText = text.Remove(start, 1);
                    else if (selStart < selEnd)
                        finalText = text.Remove(selStart, selEnd - selStart);
                    break;

                // Ctrl+X only works out the text left after the cut; the control still performs
                // the cut itself unless the checks below set Handled.
                case Key.X when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    if (selStart < selEnd)
                        finalText = text.Remove(selStart, selEnd - selStart);
                    break;

                case Key.V when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    // The built-in paste is suppressed and replaced by a checked one. The call is
                    // not awaited, so the key event finishes before the clipboard is read.
                    e.Handled = true;
                    HandleNumericPasteAsync(tb, text, selStart, selEnd, AllowDecimal(sender));
                    return;
            }

            //  Empty check AVANT validation regex (évite "0,0")
            if (string.IsNullOrWhiteSpace(finalText))
            {
                // The key is blocked and "0" is written instead, so the field never ends up empty:
                // selecting all of "45" and pressing Delete leaves "0" with the caret after it.
                e.Handled = true;
                Dispatcher.UIThread.Post(() =>
                {
                    tb.Text = "0";
                    tb.CaretIndex = 1;
                }, DispatcherPriority.Input);
                return;
            }

            //  Validation numérique:autorise decimal
            // Only a key that changes the text is checked, so Tab, the arrows and other keys pass
            // whatever the text already holds, such as a negative value.
            string pattern = $@"^\d*([{Regex.Escape(DecimalSeparator)}]\d*)*$";
            // The pattern accepts only digits and the decimal separator. Deleting a digit from
            // "-12" leaves "-1", which fails, so that key is blocked.
            if (finalText != text && !Regex.IsMatch(finalText, pattern))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Because the method is async void, the key handler cannot wait for it; the text is
        /// written after the key handler has returned, once the clipboard helper completes.
        /// </summary>
        private static async void HandleNumericPasteAsync(TextBox tb, string currentText, int selStart, int selEnd, bool allowDecimal)
        {
            try
            {
                // A null clipboard result counts as empty text, so pasting nothing over a
                // selection that covers all of the text leads to the "0" branch below.
                var clipboard = await TextBoxContextMenuHelper.GetClipboardTextAsync() ?? "";
                // The clipboard text replaces the selection captured at key-down: with "1234", a
                // selection from 1 to 3 and clipboard "9", the result is "194".
                var before = currentText[..selStart];
                var after = currentText[selEnd..];
                var finalText = before + clipboard + after;

                // Empty check AVANT pattern
                if (string.IsNullOrWhiteSpace(finalText))
                {
                    tb.Text = "0";
                    tb.CaretIndex = 1;
                    return;
                }

                // Valide numérique:autorise decimal
                // As when typing: one separator at most, and none in an integer field.
                string pattern = allowDecimal ? $@"^\d*([{Regex.Escape(DecimalSeparator)}]\d*)?$" : @"^\d*$";
                // Unlike the key-down pattern, this one allows at most one separator, and none
                // when the type is integer, so pasting "1.5" into an integer field leaves the text
                // unchanged.
                if (!Regex.IsMatch(finalText, pattern))
                {
                    return; // Rejet silencieux
                }

                // Applique seulement si valide
                tb.Text = finalText;
                // The caret goes after the pasted text; in the "194" example it lands at 1 + 1 =
                // 2.
                tb.CaretIndex = selStart + clipboard.Length;
            }
            catch (Exception)
            {
            }
        }

        public static bool GetEnablePhoneNumberInputFilter(InputElement element)
        {
            return element.GetValue(EnablePhoneNumberInputFilterProperty);
        }

        public static void SetEnablePhoneNumberInputFilter(InputElement element, bool value)
        {
            element.SetValue(EnablePhoneNumberInputFilterProperty, value);
        }

        /// <summary>
        /// As with the numeric switch, only NumericUpDown and TextBox senders get the handler; no
        /// Loaded or key-down handling is added here.
        /// </summary>
        private static void OnEnablePhoneNumberInputFilterChanged(AvaloniaPropertyChangedEventArgs<bool> e)
        {
            if (e.Sender is NumericUpDown numeric)
            {
                if (e.NewValue.GetValueOrDefault())
                    numeric.AddHandler(InputElement.TextInputEvent, PhoneNumberInputHandler, RoutingStrategies.Tunnel);
                else
                    numeric.RemoveHandler(InputElement.TextInputEvent, PhoneNumberInputHandler);
            }
            else if (e.Sender is TextBox textBox)
            {
                if (e.NewValue.GetValueOrDefault())
                    textBox.AddHandler(InputElement.TextInputEvent, PhoneNumberInputHandler, RoutingStrategies.Tunnel);
                else
                    textBox.RemoveHandler(InputElement.TextInputEvent, PhoneNumberInputHandler);
            }
        }

        /// <summary>
        /// Each character is judged against the whole current text, not against the caret position,
        /// so '+' and '-' are checked against the field's length and its last character.
        /// </summary>
        private static void PhoneNumberInputHandler(object sender, TextInputEventArgs e)
        {
            var currentText = GetTextValue(sender);
            if (currentText == null) return; // Return unfiltered for unknown contexts

            // Block invalid phone chars (digits +()-)
            if (e.Text?.Length == 1)
            {
                // Input longer than one character skips these rules and is inserted unfiltered.
                char inputChar = e.Text[0];
                // For example, with "+33" a typed '+' is blocked, ')' stays blocked until a '(' is
                // present, and '-' is blocked right after a trailing '-'.
                e.Handled = inputChar switch
                {
                    '+' => currentText.Length > 0 || currentText.Contains('+'),  // + only at start, no duplicates
                    '(' => currentText.Contains('('),                            // ( no duplicates
                    ')' => !currentText.Contains('(') || currentText.Contains(')'), // ) only if ( exists and no duplicates
                    '-' => currentText.Length > 0 && currentText[^1] == '-',    // - not twice in a row
                    _ => !PhoneNumberAllowedChars.Contains(inputChar)                  // Digits only for unknown
                };
            }
        }

        public static bool GetEnablePercentageInputFilter(TemplatedControl element)
        {
            return element.GetValue(EnablePercentageInputFilterProperty);
        }

        public static void SetEnablePercentageInputFilter(TemplatedControl element, bool value)
        {
            element.SetValue(EnablePercentageInputFilterProperty, value);
        }

        /// <summary>
        /// Wired the same way as the phone filter, with text input only.
        /// </summary>
        private static void OnEnablePercentageInputFilterChanged(AvaloniaPropertyChangedEventArgs<bool> e)
        {
            if (e.Sender is NumericUpDown numeric)
            {
                if (e.NewValue.GetValueOrDefault())
                    numeric.AddHandler(InputElement.TextInputEvent, PercentageInputHandler, RoutingStrategies.Tunnel);
                else
                    numeric.RemoveHandler(InputElement.TextInputEvent, PercentageInputHandler);
            }
            else if (e.Sender is TextBox textBox)
            {
                if (e.NewValue.GetValueOrDefault())
                    textBox.AddHandler(InputElement.TextInputEvent, PercentageInputHandler, RoutingStrategies.Tunnel);
                else
                    textBox.RemoveHandler(InputElement.TextInputEvent, PercentageInputHandler);
            }
        }

        /// <summary>
        /// Each input is judged by appending it to the current text and parsing the result with
        /// decimal.TryParse in the current culture; input that fails to parse or falls outside 0 to
        /// 100 is dropped.
        /// </summary>
        private static void PercentageInputHandler(object sender, TextInputEventArgs e)
        {
            var currentText = GetTextValue(sender);
            if (currentText == null) return;

            // Test if entire result would be 0-100
            // Current text + new char = total (assuming inserted at end for simplicity)
            var totalText = currentText + e.Text;

            // With "10", typing "5" gives "105", which is above 100, so it is blocked; typing "0"
            // gives "100", which passes.
            if (decimal.TryParse(totalText, out var totalValue))
            {
                e.Handled = totalValue < 0 || totalValue > 100;
            }
            else
            {
                // This also drops a lone "-" or a letter, neither of which parses on its own.
                e.Handled = true; // Not a valid number
            }
        }
    }
}
