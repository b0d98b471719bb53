using ReactiveUI;

namespace CytaVex.Apps.MVVM.Helpers;

/// <summary>
/// The repeated <c>this.WhenActivated(disposables =>
/// { if (ViewModel is { } vm) { ... } })</c> shape, named once, so the
/// registrations in the view read straight down.
/// </summary>
public static class ViewActivation
{
    /// <summary>
    /// Activates <paramref name="view"/> and, for the lifetime of the activation,
    /// hands <c>(viewModel, addDisposable)</c> to <paramref name="register"/>
    /// whenever a view-model is present. <c>addDisposable</c> adds to the
    /// activation's disposables.
    /// </summary>
    public static void WhenActivatedWith<TViewModel>(this IViewFor<TViewModel> view, System.Action<TViewModel, System.Action<System.IDisposable>> register)
        where TViewModel : class =>
        view.WhenActivated(disposables =>
        {
            // Read inside the activation block, so each activation uses the view-model current at
            // that moment.
            TViewModel? vm = view.ViewModel;
            if (vm == null)
            {
                // Without a view-model nothing is registered for this activation.
                return;
            }
            register(vm, disposable => disposables(disposable));
        });
}
