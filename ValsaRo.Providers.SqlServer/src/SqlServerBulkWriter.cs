/*
 * Bulk-loads the rows of an IDataReader into one SQL Server table. WriteAsync first creates the
 * target database if the settings ask for it. It then opens its own connection, builds a copy
 * object through CreateBulkCopy, streams the reader into it and returns the copied row count.
 * Flags and CreateBulkCopy take the connection and transaction as arguments, so the same
 * configuration can be used with a caller-owned transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.SqlServer;

/// <summary>Bulk-loads rows into SQL Server using the native high-throughput copy protocol.</summary>
internal sealed class SqlServerBulkWriter(ConnectionSettings settings, SqlServerDialect dialect) : IBulkWriter
{
    /// <summary>Streams all rows into the target table, mapping columns by name.</summary>
    public async Task<BulkResult> WriteAsync(
        TableModel target, IDataReader source, BulkOptions o, IProgress<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);

        // This runs before the target connection opens because that connection string names a
        // catalog that may not exist yet; it does nothing unless createDatabase is true and no raw
        // ConnectionString is set.
        await SqlServerConnectionFactory.EnsureDatabaseAsync(settings, ct);
        var connection = SqlServerConnectionFactory.Create(settings);
        try
        {
            await connection.OpenAsync(ct);
            // There is no external transaction and internalTransaction is true, so each batch
            // commits on its own and a mid-copy failure leaves earlier batches in the table.
            using var bulk = CreateBulkCopy(connection, null, target, o, dialect, true);
            // This fires every NotifyAfter rows with the cumulative count; a null progress is
            // skipped.
            bulk.SqlRowsCopied += (_, e) => progress?.Report(e.RowsCopied);

            await bulk.WriteToServerAsync(source, ct);
            return new BulkResult(bulk.RowsCopied64);
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }

    /// <summary>Table-lock/null/internal-transaction/identity flags shared by row-buffered and parallel writers.</summary>
    internal static SqlBulkCopyOptions Flags(BulkOptions o, bool internalTransaction)
    {
        // KeepNulls keeps source nulls instead of letting column defaults replace them.
        var flags = SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.KeepNulls;
        // SqlBulkCopy rejects UseInternalTransaction together with an external transaction, so
        // callers that pass one must pass false here.
        if (internalTransaction) flags |= SqlBulkCopyOptions.UseInternalTransaction;
        if (o.KeepIdentity) flags |= SqlBulkCopyOptions.KeepIdentity;
        return flags;
    }

    /// <summary>Creates a configured native-copy sink; column mapping by name supports differing identity ordinal schemas.</summary>
    internal static SqlBulkCopy CreateBulkCopy(
        SqlConnection connection, SqlTransaction? transaction, TableModel target, BulkOptions o, SqlServerDialect dialect, bool internalTransaction)
    {
        // Each value is clamped: a BatchSize of 0 becomes batches of one row, and a negative
        // timeout becomes 0, which SqlBulkCopy treats as no limit.
        var bulk = new SqlBulkCopy(connection, Flags(o, internalTransaction), transaction)
        {
            DestinationTableName = dialect.QuoteIdentifier(target.Schema) + "." + dialect.QuoteIdentifier(target.Name),
            BatchSize = Math.Max(1, o.BatchSize),
            BulkCopyTimeout = Math.Max(0, o.TimeoutSeconds),
            EnableStreaming = true,
            NotifyAfter = Math.Max(1, o.NotifyAfter),
        };
        // Mapping by name makes the reader's column order irrelevant; only columns in the model
        // are copied.
        foreach (var col in target.Columns) bulk.ColumnMappings.Add(col.Name, col.Name);
        return bulk;
    }
}
