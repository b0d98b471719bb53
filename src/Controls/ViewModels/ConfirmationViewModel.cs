/*
 * Drives a confirm/cancel dialog window. The confirm command can check the logged-in user's
 * password, then runs the caller's action and closes the window with itself as the result, while
 * cancel runs an optional callback and closes with null. Password problems are surfaced through
 * two flags that feed validation rules and are reset whenever the password text changes. Callers
 * can tell the outcomes apart by the close result and, on confirm, by IsConfirmed, which is false
 * if the action threw.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia.Controls;
using CytaVex.Apps.MVVM.Helpers;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Authorization;
using CytaVex.Domain;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace CytaVex.Apps.MVVM.Controls.ViewModels;

/// <summary>
/// Standard confirm/cancel modal. Parametrized by nature (<see cref="ConfirmationNature"/>) which drives the
/// confirm label and whether a password prompt gates the confirm — only for the sensitive case.
/// </summary>
public class ConfirmationViewModel : ReactiveValidationObject
{
    /// <summary>
    /// True only while the constructor registers its rules, so the required-password rule accepts
    /// the initial empty value and the dialog does not open already showing that error.
    /// </summary>
    private bool _isInitial = true;

    public ConfirmationViewModel(
        Func<Task> confirmAction,
        string message,
        ConfirmationNature nature,
        string? confirmLabel = null,
        Func<Task>? cancelAction = null,
        string? errorMessage = null)
    {
        ConfirmAction = confirmAction;
        CancelAction = cancelAction;
        Nature = nature;
        Message = message;
        // With no explicit label, Safe gets the localized "Confirm" key and both other natures get
        // "Delete".
        ConfirmLabel = confirmLabel ?? LanguageLocalizer.Instance[
            nature == ConfirmationNature.Safe ? "Confirm" : "Delete"];

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            IsShowErrorMessage = true;
            ErrorMessage = errorMessage;
        }

        IsConfirmed = false;

        ConfirmCommand = ReactiveCommand.CreateFromTask<Window>(async w =>
        {
            IsLoading = true;
            await Confirm(w);
            // Also covers the early return after a failed password check, which leaves the window
            // open for another try.
            IsLoading = false;
        });

        CancelCommand = ReactiveCommand.CreateFromTask<Window>(Cancel);

        this.ValidationRule(
            vm => vm.Password,
            pass => _isInitial || !string.IsNullOrEmpty(pass),
            "Password is required");

        this.ValidationRule(
            vm => vm.Password,
            this.WhenAnyValue(x => x.IsIncorrectPassword, isIncorrect => isIncorrect != true),
            "The password is incorrect");

        this.ValidationRule(
            vm => vm.Password,
            this.WhenAnyValue(x => x.IsUnknownErrorOnPassword, isUnknownError => isUnknownError != true),
            "Unknown error has occured while trying to authorize. Please try again.");

        // Any edit to the password clears the result of the previous login attempt, so the
        // incorrect or unknown-error message disappears as soon as the user types.
        this.WhenAnyValue(vm => vm.Password)
            .Subscribe(_ =>
            {
                IsIncorrectPassword = false;
                IsUnknownErrorOnPassword = false;
            });

        _isInitial = false;
    }

    private Func<Task> ConfirmAction { get; }
    private Func<Task>? CancelAction { get; }
    /// <summary>The confirmation's nature — drives the confirm label and whether a password is needed.</summary>
    public ConfirmationNature Nature { get; }
    /// <summary>A high-risk confirmation (Destructive or Sensitive). Sensitive additionally gates confirm on the
    /// password.</summary>
    public bool IsDestructive => Nature is ConfirmationNature.Destructive or ConfirmationNature.Sensitive;
    /// <summary>Only the sensitive nature prompts for the password.</summary>
    public bool IsShowPasswordPrompt => Nature == ConfirmationNature.Sensitive;
    public ReactiveCommand<Window, Unit> ConfirmCommand { get; }
    public ReactiveCommand<Window, Unit> CancelCommand { get; }
    [Reactive] public string Password { get; set; }
    [Reactive] public bool IsIncorrectPassword { get; set; }
    [Reactive] public bool IsUnknownErrorOnPassword { get; set; }
    [Reactive] public bool IsConfirmed { get; set; }
    [Reactive] public string Message { get; set; }
    [Reactive] public string ConfirmLabel { get; set; }
    [Reactive] public bool IsShowErrorMessage { get; set; }
    [Reactive] public string ErrorMessage { get; set; }
    [Reactive] public bool IsLoading { get; set; }

    private async Task Confirm(Window window)
    {
        IsIncorrectPassword = false;
        IsUnknownErrorOnPassword = false;
        // Only the Sensitive nature is gated; a rejected password returns here without running the
        // action or closing the window.
        if (IsShowPasswordPrompt && !await ThePasswordIsRight()) return;

        try
        {
            await ConfirmAction();
            IsConfirmed = true;
        }
        catch (Exception ex)
        {
            // A throwing action is logged and recorded as not confirmed, but the window still
            // closes below with this view model as the result.
            AppLog.Error(ex, "L'action confirmée a échoué : {Question}", Message);
            IsConfirmed = false;
        }

        IsLoading = false;
        window.Close(this);
    }

    private async Task<bool> ThePasswordIsRight()
    {
        // Checks against the currently logged-in user; a missing user name or an empty password
        // counts as incorrect without calling the login service.
        var userName = ApplicationLocalDataProvider.LoginResult?.User?.UserName;
        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(Password))
        {
            IsIncorrectPassword = true;
            return false;
        }
        var loginResult = await LoginHelper.GetLoginResultAsync(
            ApplicationServiceProvider.ResolveService<LoginService>(),
            userName,
            Password);
        if (loginResult is null)
        {
            IsUnknownErrorOnPassword = true;
            return false;
        }
        if (loginResult.Status == LoginStatus.Successful)
            return true;
        // Only the wrong-credentials status maps to the incorrect-password message; every other
        // non-successful status shows the generic authorization error.
        if (loginResult.Status == LoginStatus.UserNameOrPasswordIsWrong)
            IsIncorrectPassword = true;
        else
            IsUnknownErrorOnPassword = true;
        return false;
    }

    private async Task Cancel(Window window)
    {
        IsConfirmed = false;
        if (CancelAction is not null) await CancelAction();
        // A null result marks cancellation, distinct from the confirm path, which closes with this
        // view model.
        window.Close(null);
    }

}
