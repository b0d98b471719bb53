using System;
using Microsoft.Extensions.DependencyInjection;

namespace CytaVex.Apps.MVVM.Services.Application;

/// <summary>The host's service provider, as the library's screens reach it. The host sets it at start.</summary>
public static class ApplicationServiceProvider
{
    public static IServiceProvider ServiceProvider { get; set; }

    /// <summary>The registered service; throws when none is.</summary>
    public static T ResolveService<T>() => ServiceProvider.GetRequiredService<T>();

    /// <summary>A service from a scope of its own, so no call reuses another call's instance.</summary>
    public static T CreatePerCallService<T>() => ServiceProvider.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>Builds <paramref name="type"/> from the given arguments, the rest from the services.</summary>
    public static object CreateInstance(Type type, object[] arguments)
        => ActivatorUtilities.CreateInstance(ServiceProvider, type, arguments);
}
