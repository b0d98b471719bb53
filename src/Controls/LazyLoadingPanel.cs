/*
 * Keeps a ":loaded" pseudo-class on a content control that tells whether its child control and
 * that child's ILazyLoaderViewModel data context have both finished loading. A change of content,
 * or of the child's DataContext, unhooks the previous child and model and then hooks the new ones'
 * load events. Each event recomputes the state on the UI thread.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using CytaVex.Apps.MVVM.ViewModels.Interfaces;
using Avalonia.Threading;

namespace CytaVex.Apps.MVVM.Controls
{
    [PseudoClasses(":loaded")]
    public class LazyLoadingPanel : ContentControl
    {
        // The child and model whose events are hooked now, so that they are unhooked when either
        // is replaced.
        private Control? _child;
        private ILazyLoaderViewModel? _viewModel;

        public LazyLoadingPanel()
        {
            this.GetObservable(ContentControl.ContentProperty).Subscribe(OnContentChanged);
        }

        private void OnContentChanged(object? newContent)
        {
            // This is unhooked here and not in Detach, because a DataContext change on the same
            // child must keep this handler.
            if (_child != null)
            {
                _child.DataContextChanged -= OnChildDataContextChanged;
            }
            Detach();

            if (newContent is not Control childControl)
            {
                // Content that is not a control leaves nothing to wait for, so the panel counts as
                // loaded.
                Refresh(null, null);
                return;
            }

            Attach(childControl);

            childControl.DataContextChanged += OnChildDataContextChanged;
        }

        private void OnChildDataContextChanged(object? sender, EventArgs e)
        {
            Detach();
            // The sender is the child hooked in OnContentChanged, so the cast holds.
            Attach((Control)sender!);
        }

        private void Attach(Control childControl)
        {
            var viewModel = childControl.DataContext as ILazyLoaderViewModel;
            _child = childControl;
            _viewModel = viewModel;

            // The state is computed before the handlers are hooked, so an already loaded child and
            // model still set it.
            Refresh(childControl, viewModel);

            if (viewModel != null)
            {
                viewModel.LoadedEvent += OnLoadedChanged;
            }

            childControl.Loaded += OnLoadedChanged;
        }

        private void Detach()
        {
            if (_viewModel != null)
            {
                _viewModel.LoadedEvent -= OnLoadedChanged;
            }
            if (_child != null)
            {
                _child.Loaded -= OnLoadedChanged;
            }
            _child = null;
            _viewModel = null;
        }

        private void OnLoadedChanged(object? sender, EventArgs e) => Refresh(_child, _viewModel);

        private void Refresh(Control? childControl, ILazyLoaderViewModel? viewModel)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // For example, a loaded child whose model reports IsLoaded false gives false, and
                // a child with no lazy-loader model gives true.
                bool loaded = childControl == null ||
                              viewModel == null ||
                              (childControl.IsLoaded && viewModel.IsLoaded);

                PseudoClasses.Set(":loaded", loaded);
            });
        }
    }
}
