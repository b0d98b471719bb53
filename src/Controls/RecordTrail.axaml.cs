/*
 * Wraps a user control whose markup is loaded by InitializeComponent and exposes a styled Trail
 * property carrying a RecordTrailViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using CytaVex.Apps.MVVM.ViewModels;

namespace CytaVex.Apps.MVVM.Controls
{
    public partial class RecordTrail : UserControl
    {
        /// <summary>
        /// Trail can be set or bound like any styled property.
        /// </summary>
        public static readonly StyledProperty<RecordTrailViewModel?> TrailProperty =
            AvaloniaProperty.Register<RecordTrail, RecordTrailViewModel?>(nameof(Trail));

        public RecordTrail()
        {
            InitializeComponent();
        }

        public RecordTrailViewModel? Trail
        {
            get => GetValue(TrailProperty);
            set => SetValue(TrailProperty, value);
        }
    }    
}
