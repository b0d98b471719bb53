/*
 * Turns clicks on DataGrid rows into a command call and a two-way selected item. A press inside
 * the grid records its position; the release then hit-tests that press position, and unless an
 * element with the IsClickAbleElement class lies there within the row, it copies the grid's
 * selection to SelectedItem and runs RowCommand with the item of the row under the point. A
 * SelectedItem set from a binding is pushed back onto the grid, with _justSetSelectedItem raised
 * around that push.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using System;
using System.Linq;
using System.Windows.Input;

namespace CytaVex.Apps.MVVM.Behaviors
{
    /// <summary>
    /// Gère les clics sur les lignes d'un DataGrid.
    /// </summary>
    public class DataGridBehavior : Behavior<DataGrid>
    {
        /// <summary>
        /// Position of the last press inside the grid, relative to the grid; it stays (0,0) until a
        /// press happens.
        /// </summary>
        private Point _lastPointerPosition;

        /// <summary>
        /// The command receives the data item of the clicked row, not the DataGridRow, and runs
        /// only when CanExecute allows it for that item.
        /// </summary>
        public static readonly StyledProperty<ICommand?> RowCommandProperty =
            AvaloniaProperty.Register<DataGridBehavior, ICommand?>(nameof(RowCommand));

        /// <summary>La ligne sélectionnée du DataGrid.</summary>
        public static readonly StyledProperty<object?> SelectedItemProperty =
            AvaloniaProperty.Register<DataGridBehavior, object?>(nameof(SelectedItem), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        /// <summary>
        /// Garde contre la boucle SelectedItem → DataGrid.SelectedItem → SelectedItem.
        /// </summary>
        private bool _justSetSelectedItem;

        static DataGridBehavior()
        {
            // One subscription serves all instances; the handler picks the behavior from the
            // sender.
            SelectedItemProperty.Changed.Subscribe(OnSelectedItemChanged);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject is not null)
            {
                // handledEventsToo: cells and buttons mark presses and releases handled, and these
                // handlers must see them all the same.
                AssociatedObject.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
                AssociatedObject.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject is not null)
            {
                AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
                AssociatedObject.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
            }
        }

        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_justSetSelectedItem)
                return;

            var grid = AssociatedObject;
            if (grid is null)
                return;

            if (!IsInsideTheGrid(e.Source))
                return;

            // The press position is hit-tested, not the release one, so a drag that ends elsewhere
            // still acts on the element first pressed.
            var clickAbleElement = IsThereClickAbleElement(grid, _lastPointerPosition);

            // Example: a release over a button with the class clears SelectedItem, which
            // OnSelectedItemChanged also pushes to the grid as null; a release on plain cells
            // copies the grid's selection instead, and nothing is pushed when the value does not
            // differ.
            SelectedItem = clickAbleElement ? null : grid.SelectedItem;

            if (clickAbleElement)
                return;

            var command = RowCommand;
            if (command is null)
                return;

            // Null when the point is over the headers or over space with no row, in which case no
            // command runs.
            var row = RowUnder(grid, _lastPointerPosition);
            if (row is null)
                return;

            if (!command.CanExecute(row))
                return;

            command.Execute(row);
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!IsInsideTheGrid(e.Source))
                return;

            _lastPointerPosition = e.GetCurrentPoint(AssociatedObject).Position;
        }

        private bool IsInsideTheGrid(object? source)
        {
            var dataGrid = AssociatedObject!;

            return source is Visual visual
                && visual.GetSelfAndVisualAncestors().Any(ancestor => ancestor == dataGrid);
        }

        /// <summary>
        /// Takes the first visual at the point that is, or sits inside, a DataGridRow, and returns
        /// that row's DataContext, which is the item the row displays.
        /// </summary>
        private static object? RowUnder(Control control, Point position)
        {
            return control
                .GetVisualsAt(position)
                .Select(visual => visual.FindAncestorOfType<DataGridRow>(includeSelf: true))
                .FirstOrDefault(row => row is not null)
                ?.DataContext;
        }

        /// <summary>
        /// The upward walk from each hit visual stops at its DataGridRow after checking the row
        /// itself, so a class set on the grid or on anything above the row does not count.
        /// </summary>
        private static bool IsThereClickAbleElement(Control control, Point position)
        {
            const string cssclasse = "IsClickAbleElement";

            var visualsAtPointer = control.GetVisualsAt(position);

            return visualsAtPointer
                .Select(visual =>
                {
                    Visual? current = visual;

                    while (current != null)
                    {
                        if (current is StyledElement styledElement && styledElement.Classes.Contains(cssclasse))
                            return true;

                        if (current is DataGridRow)
                            break;

                        current = current.GetVisualParent();
                    }

                    return false;
                })
                .Any(hasClass => hasClass);
        }

        public ICommand? RowCommand
        {
            get => GetValue(RowCommandProperty);
            set => SetValue(RowCommandProperty, value);
        }

        public object? SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        private static void OnSelectedItemChanged(AvaloniaPropertyChangedEventArgs<object?> e)
        {
            if (e.Sender is not DataGridBehavior behavior)
                return;

            var grid = behavior.AssociatedObject;
            if (grid is not null)
            {
                // While the flag is raised during this synchronous assignment, OnPointerReleased
                // returns at once.
                behavior._justSetSelectedItem = true;
                // GetValueOrDefault gives null when the change carries no value.
                grid.SelectedItem = e.NewValue.GetValueOrDefault();
                behavior._justSetSelectedItem = false;
            }
        }
    }
}
