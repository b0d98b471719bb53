using CytaVex.Realtime;

namespace CytaVex.Apps.MVVM.Services.Realtime;

/// <summary>The process's realtime bus, set by the host once it has created it; null means no realtime.</summary>
public static class RealtimeBusAccess
{
    public static IRealtimeBus? Current { get; set; }
}
