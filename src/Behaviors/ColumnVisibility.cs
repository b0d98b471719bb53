/*
 * Lets a DataGrid show or hide its columns from a ColumnVisibilitySet: each column is tagged with
 * a Key, and the grid's Options property names the set. Setting Options creates a Wiring for that
 * grid, which listens to the set's options and to the grid's column list, and copies each option's
 * IsVisible onto the columns carrying the same key. Replacing or clearing Options unhooks the
 * previous wiring first.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using CytaVex.Apps.MVVM.Models;
using CytaVex.Apps.MVVM.ViewModels;

namespace CytaVex.Apps.MVVM.Behaviors
{
    public static class ColumnVisibility
    {
        public static readonly AttachedProperty<ColumnVisibilitySet> OptionsProperty =
            AvaloniaProperty.RegisterAttached<DataGrid, ColumnVisibilitySet>("Options", typeof(ColumnVisibility));

        /// <summary>
        /// Columns without a key are never touched by this behavior.
        /// </summary>
        public static readonly AttachedProperty<string> KeyProperty =
            AvaloniaProperty.RegisterAttached<DataGridColumn, string>("Key", typeof(ColumnVisibility));

        /// <summary>
        /// There is one wiring per grid. The table does not keep the grid alive, so the grid of a
        /// closed view goes with it even when its Options were never cleared.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGrid, Wiring> Wirings = new();

        static ColumnVisibility()
        {
            // One class handler serves every DataGrid, so the wiring follows any Options change,
            // whether it is set in markup or later.
            OptionsProperty.Changed.AddClassHandler<DataGrid>(OnOptionsChanged);
        }

        public static ColumnVisibilitySet GetOptions(DataGrid grid) => grid.GetValue(OptionsProperty);

        public static void SetOptions(DataGrid grid, ColumnVisibilitySet value) => grid.SetValue(OptionsProperty, value);

        public static string GetKey(DataGridColumn column) => column.GetValue(KeyProperty);

        public static void SetKey(DataGridColumn column, string value) => column.SetValue(KeyProperty, value);

        private static void OnOptionsChanged(DataGrid grid, AvaloniaPropertyChangedEventArgs args)
        {
            // The old wiring is unhooked before anything else, so a grid never listens to two
            // sets; its columns keep the visibility that wiring last gave them.
            if (Wirings.Remove(grid, out var previous))
                previous.Detach();

            // A null Options only clears the wiring.
            if (args.NewValue is not ColumnVisibilitySet set)
                return;

            var wiring = new Wiring(grid, set);
            Wirings.AddOrUpdate(grid, wiring);
            wiring.Attach();
        }

        private sealed class Wiring
        {
            private readonly DataGrid _grid;
            private readonly ColumnVisibilitySet _set;

            public Wiring(DataGrid grid, ColumnVisibilitySet set)
            {
                _grid = grid;
                _set = set;
            }

            public void Attach()
            {
                foreach (var option in _set.Options)
                    option.PropertyChanged += OnOptionChanged;
                // Handlers are hooked before the first pass, and any later column add, remove or
                // reset applies the whole set again, so columns created after Options was set
                // still get their visibility.
                _grid.Columns.CollectionChanged += OnColumnsChanged;
                ApplyAll();
            }

            public void Detach()
            {
                foreach (var option in _set.Options)
                    option.PropertyChanged -= OnOptionChanged;
                _grid.Columns.CollectionChanged -= OnColumnsChanged;
            }

            private void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs args) => ApplyAll();

            private void OnOptionChanged(object sender, PropertyChangedEventArgs args)
            {
                // Only IsVisible matters here; other property changes of an option are ignored,
                // and only the columns with that option's key are updated.
                if (args.PropertyName != nameof(ColumnOption.IsVisible))
                    return;
                if (sender is not ColumnOption option)
                    return;

                foreach (var column in _grid.Columns)
                    if (ColumnVisibility.GetKey(column) == option.Key)
                        column.IsVisible = option.IsVisible;
            }

            private void ApplyAll()
            {
                foreach (var column in _grid.Columns)
                {
                    var key = ColumnVisibility.GetKey(column);
                    if (key is null)
                        continue;
                    // A key for which the set gives no option leaves the column's visibility as it
                    // is.
                    var option = _set[key];
                    if (option is not null)
                        column.IsVisible = option.IsVisible;
                }
            }
        }
    }
}
