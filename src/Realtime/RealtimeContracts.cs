using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CytaVex.Realtime;

/// <summary>One write to an entity set, as announced to the other workstations.</summary>
public sealed record EntityChange(string EntityName, string? ByUserName = null);

/// <summary>Who is connected to the hub, on which screen.</summary>
public sealed record PresenceEntry(string ConnectionId, string? UserName, string? Screen);

/// <summary>A screen that reloads when another workstation writes an entity set it watches.</summary>
public interface IRealtimeSubscriber
{
    IReadOnlyCollection<string> WatchedEntityNames { get; }

    void OnEntityChanged(IReadOnlyList<EntityChange> changes);
}

/// <summary>The workstation's link to the hub.</summary>
public interface IRealtimeBus
{
    bool IsConnected { get; }

    event EventHandler? ConnectionChanged;

    event EventHandler<IReadOnlyList<EntityChange>>? EntityChanged;

    event EventHandler<IReadOnlyList<PresenceEntry>>? PresenceChanged;

    IReadOnlyList<PresenceEntry> Roster { get; }

    IReadOnlyList<PresenceEntry> OthersOn(string screen);

    string? CurrentScreen { get; }

    Uri? Endpoint { get; }

    IDisposable Subscribe(IRealtimeSubscriber subscriber);

    Task StartAsync(long userId, string userName, Guid companyId);

    Task SetScreenAsync(string? screen);

    Task PublishAsync(IReadOnlyList<EntityChange> changes);

    Task StopAsync();
}

public static class RealtimeEndpoint
{
    /// <summary>The path the hub answers on.</summary>
    public const string HubPath = "realtime";

    /// <summary>The hub's address on <paramref name="host"/>, or null when there is no host.</summary>
    public static Uri? Resolve(string? host, int port)
        => string.IsNullOrWhiteSpace(host) ? null : new UriBuilder(Uri.UriSchemeHttp, host, port, HubPath).Uri;
}
