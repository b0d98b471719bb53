/*
 * Starts a realtime hub in-process and connects two buses to it, then checks that each bus sees
 * the other on the same screen and that a list screen reloads only for the entity it watches. It
 * also checks that a bus with no hub to reach starts without throwing. Bus builds each client from
 * in-memory configuration that points at the hub's port. Pump drives the Avalonia UI thread so
 * that dispatched callbacks run while a condition is awaited.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CytaVex.Apps.MVVM.Services.Realtime;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Infrastructure;
using CytaVex.Realtime;
using Microsoft.Extensions.Configuration;
using Realtime.Hub;
using Xunit;

namespace Platform.UI.Tests;

public class RealtimeTests
{
    /// <summary>
    /// A list screen that watches only "Order" changes and counts its loads; the constructor starts
    /// the first load.
    /// </summary>
    private sealed class OrdersList : PagedListViewModelBase
    {
        public int Loads;
        public OrdersList() => BeginLoading();
        protected override IReadOnlyCollection<string> WatchedEntities => ["Order"];
        protected override Task LoadPageAsync() { Loads++; return Task.CompletedTask; }
    }

    private static SignalRRealtimeBus Bus(int port) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = "Host=127.0.0.1;Database=x",
            ["Realtime:Port"] = port.ToString(),
        }).Build(), new DatabaseSetupService());

    /// <summary>Pumps the UI thread until the condition holds, for at most <paramref name="seconds"/>.</summary>
    private static async Task<bool> Pump(Func<bool> condition, double seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // The condition is checked once more after the loop, so a condition that turns true on the
        // last pass still counts. With a short timeout, a false result shows that something did
        // not happen.
        return condition();
    }

    [AvaloniaFact]
    public async Task Two_workstations_see_each_other_and_a_watched_change_reloads_the_other_screen()
    {
        // Port 0 lets the system pick a free port, which is read back from the hub's first URL.
        var hub = RealtimeHubHost.Build(["--port", "0"]);
        await hub.StartAsync();
        try
        {
            var port = new Uri(hub.Urls.First()).Port;
            await using var ann = Bus(port);
            await using var bob = Bus(port);
            var company = Guid.NewGuid();
            await ann.StartAsync(1, "Ann", company);
            await bob.StartAsync(2, "Bob", company);
            await ann.SetScreenAsync("Orders");
            await bob.SetScreenAsync("Orders");
            Assert.True(await Pump(() => ann.OthersOn("Orders").Any(p => p.UserName == "Bob")
                                      && bob.OthersOn("Orders").Any(p => p.UserName == "Ann")));

            // This is shared static state, so it is set before the screen is built and cleared in
            // finally.
            RealtimeBusAccess.Current = bob;
            var screen = new OrdersList();
            Assert.True(await Pump(() => screen.IsLoaded && screen.Loads == 1));
            var received = 0;
            bob.EntityChanged += (_, _) => received++;

            await ann.PublishAsync([new EntityChange("Invoice")]);
            Assert.True(await Pump(() => received == 1));
            // bob did receive the Invoice change, but a screen that watches only Order must not
            // reload within 0.6 s.
            Assert.False(await Pump(() => screen.Loads > 1, 0.6));

            await ann.PublishAsync([new EntityChange("Order")]);
            Assert.True(await Pump(() => screen.Loads == 2));
        }
        finally
        {
            RealtimeBusAccess.Current = null;
            await hub.StopAsync();
            await hub.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public async Task Without_a_hub_start_returns_quietly_and_stays_disconnected()
    {
        // Binding to port 0 and then releasing it yields a loopback port with nothing listening on
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        await using var bus = Bus(port);
        await bus.StartAsync(1, "Ann", Guid.NewGuid());
        Assert.False(bus.IsConnected);
    }
}
