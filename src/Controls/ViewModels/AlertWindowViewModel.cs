using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.MVVM.Controls.ViewModels;

/// <summary>
/// Message-only modal. Lighter than <see cref="ConfirmationViewModel"/>: no confirm/cancel routing, no password
/// prompt — just an acknowledge that closes the window.
/// </summary>
public class AlertWindowViewModel(string message) : CytaVex.Apps.MVVM.ViewModels.ViewModelBase
{
    [Reactive] public string Message { get; set; } = message;
    /// <summary>
    /// The command takes the window as its parameter, so the view must pass its own window when
    /// binding; the message box then closes that window.
    /// </summary>
    public ReactiveCommand<Window, Unit> CloseCommand => ReactiveCommand.Create<Window>(w => w.Close());
}
