/*
 * Produces DDL for a table and phase through a Db2DdlBuilder built from the DB2 dialect and the
 * type mapper's ToNative. It also runs DDL text as separate statements on one connection opened
 * for each call.
 */
using System.Data.Common;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Providers.Db2Common;

namespace ValsaRo.Providers.Db2Luw;

/// <summary>Generates and executes DB2 LUW DDL.</summary>
internal sealed class Db2LuwSchemaWriter : ISchemaWriter
{
    private readonly ConnectionSettings _settings;

    private readonly Db2DdlBuilder _ddl;

    /// <summary>Creates the writer.</summary>
    public Db2LuwSchemaWriter(ConnectionSettings settings, Db2Dialect dialect, Db2LuwTypeMapper types)
    {
        _settings = settings;
        _ddl = new Db2DdlBuilder(dialect, types.ToNative, 254, false);
    }

    /// <inheritdoc />
    public string GenerateDdl(TableModel t, DdlPhase phase) => _ddl.Generate(t, phase);

    /// <inheritdoc />
    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        // Input that splits into no statements returns before any connection is opened.
        var statements = SqlStatementSplitter.Split(ddl);
        if (statements.Count == 0)
        {
            return;
        }

        var connection = await Db2LuwConnectionFactory.OpenAsync(_settings, ct).ConfigureAwait(false);
        try
        {
            // Statements run in split order, and no transaction is opened here; the first failure
            // ends the loop, so the statements after it are not run.
            foreach (var statement in statements)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = statement;
                command.CommandTimeout = 0;
                try
                {
                    await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                catch (DbException ex)
                {
                    // The message holds the driver text with the failing statement on its own
                    // line, and the DbException stays as InnerException.
                    throw new InvalidOperationException($"DB2 rechazó la sentencia: {ex.Message}{Environment.NewLine}{statement}", ex);
                }
            }
        }
        finally
        {
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }
}
