await Realtime.Hub.RealtimeHubHost.Build(args).RunAsync();
