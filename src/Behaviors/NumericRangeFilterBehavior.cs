/*
 * Restricts a TextBox that has the NumberRange attached property to numeric text within that
 * range. When the property is set on a TextBox, a tunnelling TextInput handler previews each
 * insertion by building the resulting text, and rejects it if it parses to a number outside the
 * range. Once the box has loaded, a text watcher refills empty text with the range's Min, or with
 * 0 when no range is set.
 */
namespace CytaVex.Apps.MVVM.Behaviors;

using CytaVex.Apps.MVVM.Models;
using System;
using System.Globalization;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;

public class NumericRangeFilterBehavior : Behavior<TemplatedControl>
{
    private static readonly string DecimalSeparator;
    
    //Just simply Get and Set the NumberRange property.
    public static readonly AttachedProperty<NumericRange?> NumberRangeProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, NumericRange?>("NumberRange",
            typeof(NumericRangeFilterBehavior), null);


    static NumericRangeFilterBehavior()
    {
        DecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

        NumberRangeProperty.Changed
            .Subscribe(OnNumberRangeChanged);
    }

    public static NumericRange? GetNumberRange(TemplatedControl element)
    {
        return element.GetValue(NumberRangeProperty);
    }

    public static void SetNumberRange(TemplatedControl element, NumericRange? value)
    {
        element.SetValue(NumberRangeProperty, value);
    }

    //Now we will add event handlers for specified controls.
    private static void OnNumberRangeChanged(AvaloniaPropertyChangedEventArgs<NumericRange?> e)
    {
        // Only TextBox senders get handlers, so other templated controls carry the value without
        // any filtering.
        switch (e.Sender)
        {
        case TextBox control:
            // Tunnel routing lets this handler see the input before the TextBox inserts it, and
            // setting Handled there stops the insertion.
            control.AddHandler(InputElement.TextInputEvent, NumericInputHandler, RoutingStrategies.Tunnel);
            control.Loaded += (_, _) =>
            {
                // The observable emits the current text when subscribed, so a box that loads empty
                // is filled at once.
                control.GetObservable(TextBox.TextProperty)
                    .Where(string.IsNullOrEmpty)
                    .Subscribe(_ =>
                    {
                        try
                        {
                            // Posting to the dispatcher delays the write until after the current
                            // text change notification has finished.
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                var numberRange = GetNumberRange(control);
                                if (numberRange is not null)
                                {
                                    control.Text = numberRange.Min.ToString();
                                }
                                else
                                {
                                    control.Text = "0";
                                }                                
                            });
                        }
                        catch (Exception )
                        {
                            //Ignore
                        }
                    });
            };
            break;
        }
    }

    //Just simply check the number before insert into the control.
    private static void NumericInputHandler(object? sender, TextInputEventArgs e)
    {
        try
        {
            if (sender is not TextBox control) return;
            var text = control.Text ?? string.Empty;
            // With a backwards selection, SelectionEnd is lower than SelectionStart, so the
            // smaller one and the absolute distance give the span that typing replaces.
            var start = Math.Min(control.SelectionStart, control.SelectionEnd);
            var length = Math.Abs(control.SelectionEnd - control.SelectionStart);            
            if (length > 0)
            {
                text = text.Remove(start, length);
            }
            var insertPos = length > 0 ? start : control.CaretIndex;
            // Text "12" with the caret at 1 and input "5" gives "152". Text that does not parse,
            // such as "1a", leaves Handled unset and lets the input through.
            if (double.TryParse(text.Insert(insertPos, (e.Text ?? string.Empty)), out var num))
            {
                // Handled becomes true only for a parsed number the range does not contain, which
                // cancels the insertion.
                e.Handled = !GetNumberRange(control).Contains(num);                
            }            
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }                        
}
