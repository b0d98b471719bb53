// Stand-in for the suite's realtime hub: the LAN SignalR hub the workstations' SignalRRealtimeBus
// talks to. It keeps each company's presence roster and relays entity changes between workstations.
using System.Collections.Concurrent;
using System.Net;
using CytaVex.Realtime;
using Microsoft.AspNetCore.SignalR;

namespace Realtime.Hub;

public static class RealtimeHubHost
{
    /// <summary>The hub on 127.0.0.1 only, port from --port or Realtime:Port (5601 by default; 0 picks a free one).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("port", builder.Configuration.GetValue("Realtime:Port", 5601));
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        builder.Services.AddSignalR();
        var app = builder.Build();
        app.MapHub<RealtimeHub>("/" + RealtimeEndpoint.HubPath);
        return app;
    }
}

public sealed class RealtimeHub : Microsoft.AspNetCore.SignalR.Hub
{
    private static readonly ConcurrentDictionary<string, (Guid Company, PresenceEntry Entry)> Present = new();

    public async Task Announce(Guid companyId, long userId, string userName)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, companyId.ToString());
        Present[Context.ConnectionId] = (companyId, new PresenceEntry(Context.ConnectionId, userName, null));
        await SendRosterAsync(companyId);
    }

    public async Task Viewing(string? screen)
    {
        if (!Present.TryGetValue(Context.ConnectionId, out var present)) return;
        Present[Context.ConnectionId] = (present.Company, present.Entry with { Screen = screen });
        await SendRosterAsync(present.Company);
    }

    public async Task Publish(EntityChange[] changes)
    {
        if (!Present.TryGetValue(Context.ConnectionId, out var present)) return;
        await Clients.OthersInGroup(present.Company.ToString()).SendAsync("EntityChanged", changes);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Present.TryRemove(Context.ConnectionId, out var present)) await SendRosterAsync(present.Company);
        await base.OnDisconnectedAsync(exception);
    }

    private Task SendRosterAsync(Guid company)
        => Clients.Group(company.ToString()).SendAsync("PresenceChanged",
            Present.Values.Where(p => p.Company == company).Select(p => p.Entry).ToArray());
}
