/*
 * Shows a sliding window of bitmaps from an observable collection, sized to hold as many pictures
 * as the control's width allows, and publishes that window as VisiblePictures for the template to
 * display. The window's start index moves one full window forward or backward on button clicks,
 * and forward every five seconds from a dispatcher timer, wrapping around the collection. Resizes,
 * a replaced Pictures collection and changes inside it all recompute the window, and each click or
 * data change restarts the timer's interval. Nothing is computed until the template supplies the
 * items control part.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace CytaVex.Apps.MVVM.Controls
{
    [global::Avalonia.Controls.Metadata.TemplatePart("PART_PreviousButton", typeof(Button))]
    [global::Avalonia.Controls.Metadata.TemplatePart("PART_NextButton", typeof(Button))]
    [global::Avalonia.Controls.Metadata.TemplatePart("Part_PicturesItemsControl", typeof(ItemsControl))]
    public class PicturesGallery : ContentControl
    {
        private Button? _previousButton;
        private Button? _nextButton;
        private ItemsControl? _picturesItemsControl;
        /// <summary>
        /// Number of pictures in the current window; it is also the step for each shift and the
        /// threshold that keeps the automatic shift running. It is 1 until the first recalculation.
        /// </summary>
        private int _visibleCount = 1;
        /// <summary>
        /// Index into Pictures of the first shown picture; reads past the end wrap around modulo
        /// the count.
        /// </summary>
        private int _startIndex;
        private DispatcherTimer? _autoShiftTimer;
        /// <summary>
        /// Kept so the handler can be detached from the old collection when Pictures is replaced.
        /// </summary>
        private INotifyCollectionChanged? _observedPictures;

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);

            _previousButton = e.NameScope.Find<Button>("PART_PreviousButton");
            _previousButton?.ApplyTemplate();
            _nextButton = e.NameScope.Find<Button>("PART_NextButton");
            _nextButton?.ApplyTemplate();
            _picturesItemsControl = e.NameScope.Find<ItemsControl>("Part_PicturesItemsControl");
            _picturesItemsControl?.ApplyTemplate();

            if (_previousButton != null)
            {
                // A manual shift restarts the interval, so the automatic shift does not fire right
                // after a click.
                _previousButton.Click += (_, _) =>
                {
                    ShiftBackward();
                    ResetAutoShiftTimer();
                };
            }

            if (_nextButton != null)
            {
                _nextButton.Click += (_, _) =>
                {
                    ShiftForward();
                    ResetAutoShiftTimer();
                };
            }

            // Any size change can change how many pictures fit.
            this.GetObservable(BoundsProperty).Subscribe(_ => RecalculateVisiblePictures());
            // GetObservable emits the current value on subscription, so a collection that is
            // already set is hooked up and shown here too.
            this.GetObservable(PicturesProperty).Subscribe(pictures =>
            {
                // Only the current collection is followed; a replaced one no longer moves the window.
                if (_observedPictures != null)
                {
                    _observedPictures.CollectionChanged -= OnPicturesCollectionChanged;
                }
                _observedPictures = pictures as INotifyCollectionChanged;
                if (_observedPictures != null)
                {
                    _observedPictures.CollectionChanged += OnPicturesCollectionChanged;
                }

                // A new collection always starts at its first picture.
                _startIndex = 0;
                RecalculateVisiblePictures();
                ResetAutoShiftTimer();
            });

            SetupAutoShiftTimer();
        }

        private void OnPicturesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // An add moves the window so it starts at the first added item. A remove, move,
            // replace or reset returns to index 0, since the old start may no longer point inside
            // the collection.
            if (e != null && e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
            {
                _startIndex = e.NewStartingIndex;
            }
            else
            {
                _startIndex = 0;
            }
            RecalculateVisiblePictures();
            ResetAutoShiftTimer();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Shown again after a removal, the gallery resumes its automatic shift.
            ResetAutoShiftTimer();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // A running timer would keep the removed gallery and its pictures alive.
            _autoShiftTimer?.Stop();
        }

        /// <summary>
        /// The timer is created only once, so later template applications reuse it, and every call
        /// starts it.
        /// </summary>
        private void SetupAutoShiftTimer()
        {
            if (_autoShiftTimer == null)
            {
                _autoShiftTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
                _autoShiftTimer.Tick += (_, _) =>
                {
                    // The timer keeps shifting while more pictures exist than fit. Otherwise it
                    // stops itself and runs again only after a call to SetupAutoShiftTimer or
                    // ResetAutoShiftTimer.
                    if (Pictures != null && Pictures.Count > _visibleCount)
                    {
                        ShiftForward();
                    }
                    else
                    {
                        _autoShiftTimer.Stop();
                    }
                };
            }

            _autoShiftTimer.Start();
        }

        /// <summary>
        /// Stopping and starting begins a fresh five-second interval. Before the template has
        /// created the timer this does nothing, as on an attach that comes before template
        /// application.
        /// </summary>
        private void ResetAutoShiftTimer()
        {
            if (_autoShiftTimer == null)
            {
                return;
            }
            _autoShiftTimer.Stop();
            _autoShiftTimer.Start();
        }

        public static readonly StyledProperty<IReadOnlyList<Bitmap>?> VisiblePicturesProperty =
            AvaloniaProperty.Register<PicturesGallery, IReadOnlyList<Bitmap>?>(nameof(VisiblePictures), defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// The private setter means only the recalculation publishes this, and it assigns a new
        /// read-only list each time.
        /// </summary>
        public IReadOnlyList<Bitmap>? VisiblePictures
        {
            get => GetValue(VisiblePicturesProperty);
            private set => SetValue(VisiblePicturesProperty, value);
        }

        public static readonly StyledProperty<ObservableCollection<Bitmap>?> PicturesProperty =
            AvaloniaProperty.Register<PicturesGallery, ObservableCollection<Bitmap>?>(nameof(Pictures), defaultBindingMode: BindingMode.OneWay);

        public ObservableCollection<Bitmap>? Pictures
        {
            get => GetValue(PicturesProperty);
            set => SetValue(PicturesProperty, value);
        }

        public static readonly StyledProperty<ICommand?> PictureClickCommandProperty =
            AvaloniaProperty.Register<PicturesGallery, ICommand?>(nameof(PictureClickCommand), defaultBindingMode: BindingMode.OneWay);

        public ICommand? PictureClickCommand
        {
            get => GetValue(PictureClickCommandProperty);
            set => SetValue(PictureClickCommandProperty, value);
        }

        public static readonly StyledProperty<double> MinimumPictureWidthProperty =
            AvaloniaProperty.Register<PicturesGallery, double>(nameof(MinimumPictureWidth), 150d, defaultBindingMode: BindingMode.OneWay);

        public double MinimumPictureWidth
        {
            get => GetValue(MinimumPictureWidthProperty);
            set => SetValue(MinimumPictureWidthProperty, value);
        }

        private void RecalculateVisiblePictures()
        {
            var pictures = Pictures;
            if (pictures == null || _picturesItemsControl == null)
            {
                return;
            }

            var width = Bounds.Width;
            const double GAP = 6d;

            // With a width of 500 and MinimumPictureWidth 150: 500 / (150 + 12) = 3.08, truncated
            // to 3. A narrower control still gets 1, and the count never exceeds the number of
            // pictures, so an empty collection gives 0.
            _visibleCount = Math.Min(pictures.Count, Math.Max(1, (int)(width / (MinimumPictureWidth + GAP * 2))));
            var result = new List<Bitmap>(_visibleCount);

            if (pictures.Count > 0)
            {
                for (var i = 0; i < _visibleCount; i++)
                {
                    // The window wraps around: with start 4, 3 visible and 6 pictures, the indices
                    // are 4, 5, 0.
                    var index = (_startIndex + i) % pictures.Count;
                    result.Add(pictures[index]);
                }
            }

            VisiblePictures = new System.Collections.ObjectModel.ReadOnlyCollection<Bitmap>(result);

            // The buttons appear only when some pictures are hidden.
            var showButtons = pictures.Count > _visibleCount;
            if (_previousButton != null)
            {
                _previousButton.IsVisible = showButtons;
            }

            if (_nextButton != null)
            {
                _nextButton.IsVisible = showButtons;
            }
        }

        private void ShiftForward()
        {
            if (Pictures == null || Pictures.Count == 0)
            {
                return;
            }

            // With start 4, 3 visible and 6 pictures: 7 % 6 = 1, so the next window begins right
            // after the last shown picture.
            _startIndex = (_startIndex + _visibleCount) % Pictures.Count;
            RecalculateVisiblePictures();
        }

        private void ShiftBackward()
        {
            if (Pictures == null || Pictures.Count == 0)
            {
                return;
            }

            // With start 1, 3 visible and 6 pictures: (1 - 3 + 6) % 6 = 4, so the window 4, 5, 0
            // ends just before the old start. Adding Count keeps the operand nonnegative when the
            // start is smaller than the window.
            _startIndex = Math.Abs(_startIndex - _visibleCount + Pictures.Count) % Pictures.Count;
            RecalculateVisiblePictures();
        }
    }
}
