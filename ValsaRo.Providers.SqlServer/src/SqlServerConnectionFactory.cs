using Microsoft.Data.SqlClient;
using ValsaRo.Abstractions;
using ValsaRo.Providers.SqlServer.Azure;

namespace ValsaRo.Providers.SqlServer;

/// <summary>Builds security-hardened SQL Server connections (encrypted by default) on top of Microsoft.Data.SqlClient.</summary>
internal static class SqlServerConnectionFactory
{
    /// <summary>True when the connection targets Azure SQL (AAD authentication path).</summary>
    public static bool IsAzure(ConnectionSettings s) => s.ProviderId == "azuresql";

    /// <summary>
    /// Builds the connection string. Secrets never appear in user-facing output: callers that log must
    /// sanitize the result.
    /// </summary>
    public static string BuildConnectionString(ConnectionSettings s)
    {
        // Azure is checked first, then a raw connection string is used verbatim. Neither path
        // applies the encrypt, trust or port fields below.
        if (IsAzure(s)) return AzureSqlConnection.Build(s);
        if (s.Get("ConnectionString") is { } raw) return raw;

        var builder = new SqlConnectionStringBuilder();
        var server = s.Require("server", "Servidor");
        var port = s.Get("port");
        // The port is appended only when the server has none. For example, "db01" with port 1433
        // becomes "db01,1433", "HOST\INST" becomes "HOST\INST,1433", and "db01,1500" is left as it
        // is.
        builder.DataSource = port is null || server.Contains(',', StringComparison.Ordinal) ? server : $"{server},{port}";
        builder.InitialCatalog = s.Require("database", "Base de datos");
        if (string.Equals(s.Get("authentication"), "windows", StringComparison.OrdinalIgnoreCase))
            builder.IntegratedSecurity = true;
        else
        {
            builder.UserID = s.Require("user", "Usuario");
            // A missing password becomes an empty string rather than an error. Only the user is
            // required.
            builder.Password = s.Get("password") ?? string.Empty;
        }
        // Encryption stays Mandatory unless the value is exactly "false" or "0". Certificate trust
        // is on only for "true" or "1". Any other text, such as "yes", gives the stricter setting
        // for both.
        builder.Encrypt = IsFalse(s.Get("encrypt")) ? SqlConnectionEncryptOption.Optional : SqlConnectionEncryptOption.Mandatory;
        builder.TrustServerCertificate = IsTrue(s.Get("trustServerCertificate"));
        builder.ApplicationName = "ValsaRo";
        return builder.ConnectionString;
    }

    /// <summary>Creates (but does not open) a connection, configuring a token provider for Azure SQL.</summary>
    public static SqlConnection Create(ConnectionSettings s) =>
        IsAzure(s) ? AzureSqlConnection.Create(s) : new SqlConnection(BuildConnectionString(s));

    /// <summary>Applies Azure-only command options.</summary>
    public static void Configure(SqlCommand command, ConnectionSettings s)
    {
        if (IsAzure(s)) AzureSqlConnection.Configure(command);
    }

    /// <summary>True when the operator opted into creating a missing database at the destination.</summary>
    public static bool CreateDatabaseEnabled(ConnectionSettings s) =>
        s.Get("ConnectionString") is null && IsTrue(s.Get("createDatabase"));

    /// <summary>A connection to the server's <c>master</c> catalog, same endpoint and login.</summary>
    private static SqlConnection CreateMaster(ConnectionSettings s) =>
        new(new SqlConnectionStringBuilder(BuildConnectionString(s)) { InitialCatalog = "master" }.ConnectionString);

    /// <summary>
    /// Returns whether the target catalog exists, or <c>null</c> when that cannot even be asked.
    /// </summary>
    /// <remarks>
    /// The result is deliberately three-valued. Conflating "the connection is
    /// healthy but the database is missing" with "we could not talk to the
    /// server at all" is the fault this whole check exists to avoid.
    /// </remarks>
    public static async Task<bool?> DatabaseExistsAsync(ConnectionSettings s, CancellationToken ct)
    {
        try
        {
            // Parse rather than string-split: the value may carry odd quoting and
            // a "Catalog" spelling instead of "Initial Catalog".
            var database = new SqlConnectionStringBuilder(BuildConnectionString(s)).InitialCatalog;
            // The query goes through master because connecting to a catalog that may not exist
            // would fail before the question could be asked.
            await using var connection = CreateMaster(s);
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT CASE WHEN DB_ID(@name) IS NULL THEN 0 ELSE 1 END";
            command.Parameters.AddWithValue("@name", database);
            return Convert.ToInt32(await command.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture) == 1;
        }
        catch (SqlException)
        {
            // Only server errors map to null, meaning "unknown". Configuration exceptions from
            // building the string still propagate.
            return null;
        }
    }

    /// <summary>
    /// Creates the target database on the destination server when requested and missing.
    /// </summary>
    public static async Task EnsureDatabaseAsync(ConnectionSettings s, CancellationToken ct)
    {
        // This is a no-op for raw connection strings and whenever createDatabase is not explicitly
        // "true" or "1".
        if (!CreateDatabaseEnabled(s)) return;

        var name = s.Require("database", "Base de datos");
        await using var connection = CreateMaster(s);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        // With the server's own defaults, edition-dependent options included.
        command.CommandText =
            "IF DB_ID(@name) IS NULL BEGIN DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name); EXEC (@sql); END";
        // CREATE DATABASE cannot take its name as a parameter, so it is QUOTENAME'd into dynamic
        // SQL. The DB_ID guard makes repeated calls a no-op once the database exists.
        command.Parameters.AddWithValue("@name", name);
        // Database creation can outlast the default 30-second timeout, so it gets up to 300
        // seconds.
        command.CommandTimeout = 300;
        await command.ExecuteNonQueryAsync(ct);
    }

    private static bool IsTrue(string? value) => value is not null
        && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1");

    private static bool IsFalse(string? value) => value is not null
        && (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0");
}
