using System.Globalization;
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using ValsaRo.Providers.Sqlite;

namespace ValsaRo.Tests;

// Helpers shared by the test projects that run migrations through the engine and check SQLite files.
internal static class EngineTestKit
{
    /// <summary>Two SQLite tables joined by a foreign key, with integer, text, decimal, timestamp, boolean, blob and NULL values.</summary>
    public const string CustomersAndOrders = """
        CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL, balance DECIMAL(10,2),
                                created TIMESTAMP, active BOOLEAN, photo BLOB);
        CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER REFERENCES customers(id), total DECIMAL(10,2));
        INSERT INTO customers VALUES (1, 'Ana Peña', 12.34, '2024-05-06 07:08:09', 1, x'00FF10'),
                                     (2, 'Luis', NULL, NULL, 0, NULL);
        INSERT INTO orders VALUES (10, 1, 99.5), (11, 2, NULL), (12, NULL, 0.01);
        """;

    public static ConnectionSettings SqliteSettings(string path) => new("sqlite", new Dictionary<string, string> { ["path"] = path });

    // A registry of SQLite and the provider under test, built like the programs build theirs.
    public static Task<MigrationResult> MigrateAsync(IDbProvider provider, ConnectionSettings source, string sourceSchema,
        ConnectionSettings target, string? targetSchema = null, MigrationOptions? options = null)
    {
        var registry = ProviderRegistry.Create(new IDbProvider[] { new SqliteProvider(), provider }, "/nonexistent-providers");
        return new MigrationEngine(registry).RunAsync(new MigrationRequest
        {
            SourceProviderId = source.ProviderId, Source = source, SourceSchema = sourceSchema,
            TargetProviderId = target.ProviderId, Target = target, TargetSchema = targetSchema,
            Options = options ?? new MigrationOptions(),
        }, null, null, CancellationToken.None);
    }

    public static void AssertMigrated(MigrationResult result, int tables)
    {
        Assert.True(result.Status == MigrationStatus.Completed, string.Join("\n", result.Warnings));
        Assert.Equal(tables, result.Tables.Count);
        Assert.All(result.Tables, t => Assert.True(t.Validation is { Matches: true }, t.SourceTable + ": " + t.Error));
    }

    // Runs the SQL on a SQLite file; each row comes back as its values joined by "|", blobs in hex.
    public static List<string> Rows(string path, string sql, string nullText = "NULL")
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) switch
            {
                DBNull => nullText,
                byte[] bytes => Convert.ToHexString(bytes),
                var value => Convert.ToString(value, CultureInfo.InvariantCulture),
            })));
        return rows;
    }
}
