using System.Data.Common;

namespace CytaVex.Infrastructure;

/// <summary>What a database connection string says about where the database lives.</summary>
public sealed record DatabaseConnectionInfo(string? Host);

public interface IDatabaseSetupService
{
    DatabaseConnectionInfo Parse(string? connectionString);
}

public class DatabaseSetupService : IDatabaseSetupService
{
    /// <summary>The Host or Server key, without a ",port" suffix; null when neither is there.</summary>
    public DatabaseConnectionInfo Parse(string? connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
        var host = builder.TryGetValue("Host", out var value) || builder.TryGetValue("Server", out value)
            ? value?.ToString()?.Split(',')[0].Trim()
            : null;
        return new DatabaseConnectionInfo(string.IsNullOrEmpty(host) ? null : host);
    }
}
