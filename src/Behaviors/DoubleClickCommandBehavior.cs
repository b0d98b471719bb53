/*
 * Turns two pointer presses on the attached control, no more than 500 ms apart, into one execution
 * of the bound Command with CommandParameter. OnAttached subscribes to PointerPressed and
 * OnDetaching unsubscribes, while the handler keeps a press count and the time of the last press
 * between events.
 */
namespace CytaVex.Apps.MVVM.Behaviors;

    using System.Windows.Input;
    using Avalonia;
    using Avalonia.Input;
    using Avalonia.Xaml.Interactivity;
    using Avalonia.Controls;
    using System;

    public class DoubleClickCommandBehavior : Behavior<Control>
    {
        public static readonly StyledProperty<ICommand?> CommandProperty =
            AvaloniaProperty.Register<DoubleClickCommandBehavior, ICommand?>(nameof(Command));

        public static readonly StyledProperty<object?> CommandParameterProperty =
            AvaloniaProperty.Register<DoubleClickCommandBehavior, object?>(nameof(CommandParameter));

        public ICommand? Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>
        /// Presses in the current run; cleared when the gap exceeds the threshold and after each
        /// execution.
        /// </summary>
        private int _clickCount;
        /// <summary>
        /// Starts at the default DateTime, so the first press sees a gap far above 500 ms and
        /// begins a new run.
        /// </summary>
        private DateTime _lastClickTime;
        private const int ClickThresholdMs = 500; // Maximum delay between clicks for double click.

        protected override void OnAttached()
        {
            base.OnAttached();
            var control = AssociatedObject;
            if (control == null) return;
            control.PointerPressed += OnPointerPressed;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            var control = AssociatedObject;
            if (control == null) return;
            control.PointerPressed -= OnPointerPressed;
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var currentTime = DateTime.Now;
            if ((currentTime - _lastClickTime).TotalMilliseconds > ClickThresholdMs)
            {
                _clickCount = 0;
            }

            _clickCount++;
            _lastClickTime = currentTime;

            // Presses at 0, 300, 400 and 500 ms execute at 300 and 500: the reset after 300 makes
            // 400 the first press of a new pair, so a triple press executes once.
            if (_clickCount == 2)
            {
                Command?.Execute(CommandParameter);
                _clickCount = 0; // Reset click count after double click.
            }
        }
    }
