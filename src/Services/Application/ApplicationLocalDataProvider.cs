using CytaVex.Authorization;

namespace CytaVex.Apps.MVVM.Services.Application;

/// <summary>What this workstation knows of the session.</summary>
public static class ApplicationLocalDataProvider
{
    /// <summary>The signed-in user's login result, set by the host after sign-in.</summary>
    public static LoginResult LoginResult { get; set; }
}
