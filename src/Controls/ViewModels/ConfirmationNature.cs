namespace CytaVex.Apps.MVVM.Controls.ViewModels;

/// <summary>How much is at stake in a confirmation; only Sensitive asks for the password.</summary>
public enum ConfirmationNature
{
    Safe,
    Destructive,
    Sensitive,
}
