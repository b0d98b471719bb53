using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using MapsterMapper;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.Controls.ViewModels;
using CytaVex.Apps.MVVM.Controls.Views;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.MVVM.Services.Realtime;
using CytaVex.Modularity;
using CytaVex.Realtime;

namespace CytaVex.Apps.MVVM.ViewModels
{
    /// <summary>
    /// Base for every screen: the inline save-error banner, the load-error bar, modal alerts and
    /// the realtime write subscription.
    /// </summary>
    public class ViewModelBase : ReactiveObject, IRealtimeSubscriber
    {
        #region Methods and Properties

        protected readonly int _errorStayDurationInSeconds;
        protected IMapper ObjectMapper { get; set; }
        protected IClassicDesktopStyleApplicationLifetime Desktop { get; set; }

        public ViewModelBase()
        {
            ObjectMapper = CytaVex.Apps.MVVM.Startup.AutoMapperConfiguration.ObjectMapper;
            Desktop = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            BeginWatchingForOtherPeoplesWrites();
        }

        [Reactive]
        public bool IsSuccess { get; set; }
        [Reactive]
        public bool IsBusyButton { get; set; }
        [Reactive]
        public FlowDirection FlowDirection { get; set; }

        [Reactive]
        public bool IsShowSaveError { get; set; }
        [Reactive]
        public string SaveErrorText { get; set; }

        // Where a screen's load failure is shown: a validation-style bar on the
        // screen itself, cleared by the next successful load (ClearLoadError).
        [Reactive]
        public string LoadErrorText { get; set; }

        // Blank text falls back to a generic message - warn so the fallback
        // can be traced when reading the logs.
        protected void DisplayLoadError(string errorText)
        {
            // Blank text still shows a generic message, so a load failure is never hidden.
            if (string.IsNullOrWhiteSpace(errorText))
            {
                AppLog.Warning("Échec de chargement signalé sans message : rien à afficher");
                LoadErrorText = LanguageLocalizer.Instance["ListLoadFailed"];
                return;
            }

            LoadErrorText = errorText;
        }

        protected void ClearLoadError()
        {
            LoadErrorText = string.Empty;
        }

        protected static async Task ShowAlertAsync(string message)
        {
            // With no classic desktop lifetime or no main window yet, the alert is skipped and the
            // message is dropped.
            if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
                || desktop.MainWindow == null)
            {
                return;
            }

            var window = new AlertWindow
            {
                DataContext = new AlertWindowViewModel(message)
            };
            // This is modal: the task completes only when the alert window closes.
            await window.ShowDialog(desktop.MainWindow);
        }

        /// <summary>
        /// By default the banner hides after 2 seconds.
        /// </summary>
        protected void DisplayError(string errorText, int errorStayDurationInSeconds = 2)
        {
            if (string.IsNullOrWhiteSpace(errorText))
            {
                AppLog.Warning("Bandeau d'erreur demandé sans message : rien à afficher");
                return;
            }

            // The text is set before the flag, so the bar never appears with stale text.
            SaveErrorText = errorText;
            IsShowSaveError = true;
            // This is not awaited. The continuation runs only on fault, so a failure while hiding
            // is logged instead of going unobserved.
            HideSaveErrorAsync(++_saveErrorShows, errorStayDurationInSeconds).ContinueWith(task =>
            {
                AppLog.Error(task.Exception, "Failed to hide the inline error banner");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        // Counts the banners shown, so a timer can tell its own banner from a later one with the
        // same text.
        private int _saveErrorShows;

        private async Task HideSaveErrorAsync(int shown, int errorStayDurationInSeconds)
        {
            await Task.Delay(TimeSpan.FromSeconds(errorStayDurationInSeconds));
            // The hop keeps the property writes on the UI thread, wherever the delay resumes.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A newer error replaced this one while it was counting down:
                // that one owns the bar now and schedules its own hiding, so
                // this timer must not wipe it out.
                if (_saveErrorShows != shown)
                {
                    return;
                }
                SaveErrorText = string.Empty;
                IsShowSaveError = false;
            });
        }

        #endregion

        #region Realtime write refresh

        /// <summary>
        /// Entity-set names this screen loads rows from - what a write event is
        /// matched against before the screen re-runs its last load. Empty (the
        /// base's default) means the screen never reacts, which is right for
        /// screens that don't hold their own entity data.
        /// </summary>
        protected virtual IReadOnlyCollection<string> WatchedEntities => Array.Empty<string>();

        // Bridges the interface's explicit implementation to an overridable
        // member, so the subscriber contract stays private while derived
        // screens can react.
        IReadOnlyCollection<string> IRealtimeSubscriber.WatchedEntityNames => WatchedEntities;

        /// <summary>
        /// The explicit interface member just forwards to the overridable hook.
        /// </summary>
        void IRealtimeSubscriber.OnEntityChanged(IReadOnlyList<EntityChange> changes)
            => OnSomeoneElseWrote(changes);

        /// <summary>
        /// A watched entity's rows changed under this screen. Override to re-run
        /// the screen's own last load: implementations go through the shared
        /// <see cref="RefreshDebouncer"/> (a burst of changes should cause one
        /// reload, not many), hop to the UI thread via
        /// <see cref="Avalonia.Threading.Dispatcher.UIThread"/>, and log rather
        /// than throw their own failures. Runs off the UI thread.
        /// </summary>
        protected virtual void OnSomeoneElseWrote(IReadOnlyList<EntityChange> changes)
        {
        }

        /// <summary>
        /// True only while this exact instance is the installed view model of its
        /// type - instances on the back stack must play dead, or a change would
        /// reload a screen nobody can see.
        /// </summary>
        protected bool IsOnScreen =>
            Displayed.TryGetValue(GetType(), out WeakBox box) && ReferenceEquals(box.Reference.Target, this);

        /// <summary>
        /// Marks this instance as the installed one for its type and, if the
        /// screen watches any entities, subscribes it to the realtime bus.
        /// </summary>
        private void BeginWatchingForOtherPeoplesWrites()
        {
            // Plain assignment, not add: the entry is per type for the app's
            // whole life, and the newest instance simply replaces the previous one.
            Displayed.GetValue(GetType(), _ => new WeakBox(this)).Reference = new WeakReference(this);

            // Instances with no watched entities are still recorded as installed above, so
            // IsOnScreen works for them; they simply get no bus subscription.
            if (WatchedEntities.Count == 0)
            {
                return;
            }

            // When no realtime bus is available, the subscription stays null and no change events
            // arrive.
            _realtimeSubscription = RealtimeBusAccess.Current?.Subscribe(this);
        }

        private IDisposable _realtimeSubscription;

        /// <summary>
        /// Shared per-screen-type debouncer for write-reload bursts: all instances
        /// of a type share one window, so many change events in a row collapse
        /// into one reload.
        /// </summary>
        protected static readonly KeyedDebouncer<Type> RefreshDebouncer = new(TimeSpan.FromMilliseconds(400));

        /// <summary>
        /// The installed instance per screen type, held through a weak reference
        /// so a replaced screen can still be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Type, WeakBox> Displayed = new();

        // A struct cannot be a ConditionalWeakTable<,> value type and
        // a WeakReference on its own cannot be exchanged for a new
        // target, hence this box.
        private sealed class WeakBox
        {
            public WeakBox(object target) => Reference = new WeakReference(target);
            /// <summary>
            /// Settable, so a newer instance can replace the target in the existing per-type entry.
            /// </summary>
            public WeakReference Reference { get; set; }
        }


        #endregion
    }
}
