using System;

namespace CytaVex.Apps.MVVM.Helpers;

public static class NavigationEventService
{
    public static event Action<string> OnNavigateBack;

    // The label of the screen to navigate back to (resolved by the header).
    public static void RaiseNavigateBack(string targetScreen)
    {
        // With no subscriber the request is dropped.
        OnNavigateBack?.Invoke(targetScreen);
    }
}
