using Avalonia.Threading;
using CytaVex.Infrastructure;
using CytaVex.Realtime;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace CytaVex.Apps.MVVM.Services.Realtime;

/// <summary>
/// The client side of the LAN hub. One instance owns the connection
/// and fans every notification out to the screens that watch it.
///
/// Degradation is the whole design: if the hub is down or the server
/// has it switched off, nothing here throws and nothing shows an
/// error, the app just does what it always did and refreshes when
/// asked. A missing feature is never a broken app.
///
/// Dispatch always lands on the UI thread, so a handler may mutate a
/// DataGrid or observable collection without marshalling itself.
/// </summary>
public sealed class SignalRRealtimeBus : IRealtimeBus, IAsyncDisposable
{
    private readonly IConfiguration _configuration;
    private readonly IDatabaseSetupService _databaseSetup;

    private HubConnection? _connection;
    private (long User, string Name, System.Guid Company)? _identity;
    private string? _screen;
    private IReadOnlyList<PresenceEntry> _roster = Array.Empty<PresenceEntry>();
    private readonly List<Subscription> _subscribers = new();
    private System.Threading.CancellationTokenSource? _connecting;
    private bool _reportedUnavailable;

    private static readonly TimeSpan[] Ramp =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
    };

    public SignalRRealtimeBus(IConfiguration configuration, IDatabaseSetupService databaseSetup)
    {
        _configuration = configuration;
        _databaseSetup = databaseSetup;
    }

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public event EventHandler? ConnectionChanged;
    public event EventHandler<IReadOnlyList<EntityChange>>? EntityChanged;
    public event EventHandler<IReadOnlyList<PresenceEntry>>? PresenceChanged;

    public IReadOnlyList<PresenceEntry> Roster => _roster;

    /// <summary>
    /// Matches by ordinal screen name and leaves out this connection's own entry; while
    /// disconnected the roster is empty, so the result is empty too.
    /// </summary>
    public IReadOnlyList<PresenceEntry> OthersOn(string screen)
        => _roster.Where(p => string.Equals(p.Screen, screen, StringComparison.Ordinal))
            .Where(p => !string.Equals(p.ConnectionId, _connection?.ConnectionId, StringComparison.Ordinal))
            .ToList();

    public string? CurrentScreen => _screen;

    public Uri? Endpoint => ResolveEndpoint();

    /// <summary>
    /// The returned handle only marks the entry released; the entry itself leaves the list on the
    /// next dispatch.
    /// </summary>
    public IDisposable Subscribe(IRealtimeSubscriber subscriber)
    {
        var entry = new Subscription(subscriber);
        lock (_subscribers) _subscribers.Add(entry);
        return entry;
    }

    /// <summary>
    /// Routes a burst to every live subscriber that watches any of the touched
    /// entities. Holds the subscribers weakly, so a screen a user has long since
    /// left is skipped here and then swept out of the list rather than being
    /// held alive and refreshed for nobody.
    /// </summary>
    private void Dispatch(IReadOnlyList<EntityChange> changes)
    {
        Subscription[] snapshot;
        lock (_subscribers)
        {
            // Compact dead entries opportunistically so a long session does
            // not accumulate them.
            _subscribers.RemoveAll(s => !s.IsAlive);
            snapshot = _subscribers.ToArray();
        }

        foreach (var subscriber in snapshot)
        {
            // A released entry or a collected consumer is skipped; the sweep at the top of the
            // next burst removes it.
            if (!subscriber.TryGetSubscriber(out var consumer) || consumer is null) continue;

            var watched = consumer.WatchedEntityNames;
            // A subscriber that watches nothing never gets called, even for a burst that touches
            // every entity.
            if (watched.Count == 0) continue;

            var relevant = changes.Where(c => watched.Contains(c.EntityName)).ToList();
            if (relevant.Count == 0) continue;

            // One failing subscriber is logged and passed over so the rest of the burst still
            // reaches the others.
            try { consumer.OnEntityChanged(relevant); }
            catch (Exception ex) { Log.Warning(ex, "Realtime: a subscriber failed to refresh."); }
        }
    }

    public async Task StartAsync(long userId, string userName, System.Guid companyId)
    {
        _identity = (userId, userName, companyId);

        // Stops any previous connection first, so a second start, for instance after a database
        // switch, replaces the hub rather than running two, and a start that connects nowhere
        // leaves none behind.
        await StopAsync();

        // Realtime is on unless configuration sets it to false explicitly.
        if (!_configuration.GetValue<bool>("Realtime:Enabled", true))
        {
            Log.Information("Realtime disabled by configuration.");
            return;
        }

        var endpoint = ResolveEndpoint();
        if (endpoint is null)
        {
            Log.Information("Realtime: no hub address could be derived from the connection string.");
            return;
        }

        var connection = new HubConnectionBuilder()
            .WithUrl(endpoint)
            // Retry forever at a sober cadence. The hub is a LAN service
            // that a server restart briefly drops; that is routine, not an
            // outage worth reporting.
            .WithAutomaticReconnect(new ForeverRetryPolicy())
            .Build();

        connection.On<EntityChange[]>("EntityChanged", changes =>
        {
            OnUiThread(() =>
            {
                // Refresh the subscribed screens first, then raise the event
                // for anything that reacts to a change rather than refreshing
                // a list.
                Dispatch(changes);
                EntityChanged?.Invoke(this, changes);
            });
        });

        connection.On<PresenceEntry[]>("PresenceChanged", roster =>
        {
            // The roster is stored on the receiving thread, before the UI post, so Roster and
            // OthersOn see it before PresenceChanged is raised.
            _roster = roster;
            OnUiThread(() => PresenceChanged?.Invoke(this, roster));
        });

        // Re-announce after an automatic reconnect: the hub holds no
        // state across connections, so identity is lost on every drop.
        connection.Reconnected += async _ =>
        {
            await AnnounceAsync(connection);
            OnUiThread(() => ConnectionChanged?.Invoke(this, EventArgs.Empty));
        };

        connection.Closed += ex =>
        {
            // A closed connection has no presence, so listeners are told the roster is empty
            // instead of keeping a stale list.
            _roster = Array.Empty<PresenceEntry>();
            OnUiThread(() =>
            {
                PresenceChanged?.Invoke(this, _roster);
                ConnectionChanged?.Invoke(this, EventArgs.Empty);
            });
            return Task.CompletedTask;
        };

        // Must be set before the first dial, because TryConnectAsync and the retry loop only act
        // while this connection is still the current one.
        _connection = connection;

        // The first dial is not covered by WithAutomaticReconnect, so a
        // failed one is retried here until the connection is replaced or
        // the session is stopped.
        _connecting?.Cancel();
        _connecting?.Dispose();
        _connecting = new System.Threading.CancellationTokenSource();
        var cancellation = _connecting.Token;

        if (!await TryConnectAsync(connection, endpoint, cancellation))
        {
            // Fire and forget: the retry loop never throws, since a cancelled delay ends it and a
            // failed dial is caught in TryConnectAsync.
            _ = RetryUntilConnectedAsync(connection, endpoint, cancellation);
        }

        // Raised even when the dial failed, so the UI can show the disconnected state right away.
        OnUiThread(() => ConnectionChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// One dial. Returns whether it succeeded; a failure is logged once as
    /// information and then at debug, so a server that is off does not
    /// flood the log on every retry.
    /// </summary>
    private async Task<bool> TryConnectAsync(
        HubConnection connection, Uri endpoint, System.Threading.CancellationToken cancellation)
    {
        // Never connect for a connection that has been replaced since the
        // retry that scheduled this attempt, nor after the session has been
        // cancelled.
        if (cancellation.IsCancellationRequested || !ReferenceEquals(connection, _connection))
        {
            return false;
        }

        try
        {
            await connection.StartAsync(cancellation);
            // Announcing right after the handshake also replays the current screen, so a screen
            // chosen before connecting is not lost.
            await AnnounceAsync(connection);
            Log.Information("Realtime connected to {Endpoint}.", endpoint);
            return true;
        }
        catch (Exception ex)
        {
            if (_reportedUnavailable) Log.Debug(ex, "Realtime still unavailable at {Endpoint}.", endpoint);
            else Log.Information(ex, "Realtime unavailable at {Endpoint}.", endpoint);
            // After this, later failures log at debug until StopAsync or a successful retry resets
            // it.
            _reportedUnavailable = true;
            return false;
        }
    }

    /// <summary>
    /// Walks the short ramp first and then settles on a fixed minute. A
    /// cancellation, which a database switch delivers, ends the wait at once.
    /// </summary>
    private async Task RetryUntilConnectedAsync(
        HubConnection connection, Uri endpoint, System.Threading.CancellationToken cancellation)
    {
        var attempt = 0;
        while (!cancellation.IsCancellationRequested && ReferenceEquals(connection, _connection))
        {
            try
            {
                // With attempt counting up from 0 the waits run 2 s, 5 s, 15 s, 30 s, then 60 s
                // for every attempt after that.
                var delay = Backoff(attempt++);
                await Task.Delay(delay, cancellation);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (await TryConnectAsync(connection, endpoint, cancellation))
            {
                // Cleared so a later outage is logged again at information level.
                _reportedUnavailable = false;
                OnUiThread(() => ConnectionChanged?.Invoke(this, EventArgs.Empty));
                return;
            }
        }
    }

    private static TimeSpan Backoff(int attempt)
        => attempt < Ramp.Length ? Ramp[attempt] : TimeSpan.FromMinutes(1);

    /// <summary>
    /// The first retry is immediate, then the same ramp as the initial dial.
    /// </summary>
    private sealed class ForeverRetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext context)
            => context.PreviousRetryCount == 0 ? TimeSpan.Zero : Backoff((int)context.PreviousRetryCount - 1);
    }

    public async Task SetScreenAsync(string? screen)
    {
        // The screen is kept even while offline, and AnnounceAsync sends it on the next connect or
        // reconnect.
        _screen = screen;

        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected) return;
        try { await connection.InvokeAsync("Viewing", screen); }
        catch (Exception ex) { Log.Debug(ex, "Realtime: screen not announced."); }
    }

    private EntityChange Attribute(EntityChange change)
    {
        // Stamps the local user name on each change as it goes out; the change passed in is left
        // as it was, since this is a with copy.
        return change with { ByUserName = _identity?.Name };
    }

    public async Task PublishAsync(IReadOnlyList<EntityChange> changes)
    {
        if (changes.Count == 0) return;

        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected) return;

        // An empty batch or an offline hub returns earlier, so nothing is queued for sending
        // later.
        var batch = changes.Select(Attribute).ToArray();
        try { await connection.InvokeAsync("Publish", batch); }
        catch (Exception ex) { Log.Debug(ex, "Realtime: change not announced."); }
    }

    public async Task StopAsync()
    {
        // Cancelling first ends any pending retry delay before the connection it would dial is
        // dropped.
        _connecting?.Cancel();
        _connecting?.Dispose();
        _connecting = null;
        _reportedUnavailable = false;

        if (_connection is null) return;
        var previous = _connection;
        // Cleared before disposal so that handlers and retries running meanwhile see no current
        // connection.
        _connection = null;
        _roster = Array.Empty<PresenceEntry>();
        try { await previous.DisposeAsync(); }
        catch (Exception ex) { Log.Debug(ex, "Realtime: disconnect failed."); }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private Uri? ResolveEndpoint()
    {
        var connectionString = _configuration.GetConnectionString("Default");
        var host = _databaseSetup.Parse(connectionString).Host;
        // The hub lives on the same host as the database, on port 5601 unless configuration
        // overrides it.
        var port = _configuration.GetValue("Realtime:Port", 5601);
        return RealtimeEndpoint.Resolve(host, port);
    }

    private async Task AnnounceAsync(HubConnection connection)
    {
        // Nothing is announced before StartAsync has set the identity.
        if (_identity is not (var userId, var userName, var companyId)) return;
        try
        {
            await connection.InvokeAsync("Announce", companyId, userId, userName);
            if (_screen is not null) await connection.InvokeAsync("Viewing", _screen);
        }
        catch (Exception ex) { Log.Debug(ex, "Realtime: announcement failed."); }
    }

    private static void OnUiThread(Action action)
    {
        // Post rather than Invoke: the hub's receive thread never blocks waiting for the UI.
        Avalonia.Threading.Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Holds one consumer without trying to own its lifetime.
    ///
    /// The weak reference is what lets a screen walk away without remembering
    /// to unsubscribe on every path off it: the bus is a singleton reachable
    /// from the whole process, so a strong reference here is a view-model that
    /// can never be collected, refreshed forever, after its owner has moved on.
    /// The explicit release still exists for the common case of a screen that
    /// knows it is gone and would rather stop at once than wait for a collection.
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        private readonly WeakReference<IRealtimeSubscriber> _handle;
        private volatile bool _released;

        public Subscription(IRealtimeSubscriber subscriber) => _handle = new(subscriber);

        public bool IsAlive => !_released && _handle.TryGetTarget(out _);

        public bool TryGetSubscriber(out IRealtimeSubscriber? subscriber)
        {
            subscriber = null;
            // Once Dispose has run the consumer is never handed out again, even while it is still
            // alive.
            return !_released && _handle.TryGetTarget(out subscriber);
        }

        public void Dispose() => _released = true;
    }
}
