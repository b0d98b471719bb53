using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace CytaVex.Apps.MVVM.Services.Logging;

public static class LoggingRegistrar
{
    /// <summary>
    /// Hands the default Serilog logger to every
    /// <see cref="ILogger{TCategoryName}"/> an injected service asks
    /// for.
    ///
    /// Registering nothing here is not a neutral choice: without
    /// this every type taking that dependency fails to construct, so
    /// this one line decides whether the whole service layer works.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        services.AddLogging(builder =>
        {
            // Clears the default providers so each entry is written once, by Serilog, rather than
            // also to other sinks.
            builder.ClearProviders();
            // AddSerilog with no logger writes to the static Log.Logger, so it follows whatever
            // AppLog.Initialize sets later.
            builder.AddSerilog();
        });
    }
}
