using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using CytaVex.Apps.MVVM.ViewModels.Interfaces;
using Avalonia.Threading;

namespace CytaVex.Apps.MVVM.Controls
{
    /// <summary>
    /// Styles target :loaded to switch from placeholder to content.
    /// </summary>
    [PseudoClasses(":loaded")]
    public class LazyLoadingPanel : ContentControl
    {
        public LazyLoadingPanel()
        {
            this.GetObservable(ContentControl.ContentProperty).Subscribe(OnContentChanged);
        }

        private void OnContentChanged(object? newContent)
        {
            if (newContent is not Control childControl)
            {
                Refresh(null, null);
                return;
            }

            Attach(childControl);

            // Rebinding on a DataContext change re-reads the model, because the loaded state
            // depends on whichever model is current.
            childControl.DataContextChanged += (_, _) =>
            {
                Attach(childControl);
            };
        }

        private void Attach(Control childControl)
        {
            var viewModel = childControl.DataContext as ILazyLoaderViewModel;

            Refresh(childControl, viewModel);

            if (viewModel != null)
            {
                viewModel.LoadedEvent += (_, _) =>
                    Refresh(childControl, viewModel);
            }

            childControl.Loaded += (_, _) =>
            {
                Refresh(childControl, viewModel);
            };
        }

        private void Refresh(Control? childControl, ILazyLoaderViewModel? viewModel)
        {
            // Posting defers the check to the UI thread, so events raised from other threads can
            // still set the pseudo-class.
            Dispatcher.UIThread.Post(() =>
            {
                // Content that is not a control, or a data model that is not ILazyLoaderViewModel,
                // counts as loaded, so the placeholder never blocks it.
                bool loaded = childControl == null ||
                              viewModel == null ||
                              (childControl.IsLoaded && viewModel.IsLoaded);

                PseudoClasses.Set(":loaded", loaded);
            });
        }
    }
}
