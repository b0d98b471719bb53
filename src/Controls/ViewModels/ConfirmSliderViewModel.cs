/*
 * Binds a message and two caller-supplied async callbacks to confirm and cancel commands for a
 * slider-style prompt. Unlike the modal confirmation it has no password check, validation or
 * window closing, so any follow-up such as dismissing the slider is up to the callbacks.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Authorization;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.MVVM.Controls.ViewModels;

public class ConfirmSliderViewModel : ReactiveObject
{
    public ConfirmSliderViewModel(Func<Task> confirmAction, Func<Task> cancelAction, string message)
    {
        ConfirmAction = confirmAction;
        CancelAction = cancelAction;
        Message = message;
    }
    [Reactive] public string Message { get; set; }
    private Func<Task> ConfirmAction { get; }
    private Func<Task> CancelAction { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand => ReactiveCommand.CreateFromTask(async () => await CancelAction());
    public ReactiveCommand<Unit, Unit> ConfirmCommand => ReactiveCommand.CreateFromTask(async () => await ConfirmAction());
}
