using System.Data;
using Microsoft.Data.SqlClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.SqlServer.Azure;

/// <summary>
/// <see cref="IBulkWriter"/> for Azure SQL Database and Azure SQL Managed Instance
/// ([spec/providers.md §2 M3](../../spec/providers.md)).
///
/// It reuses the same bulk-copy path as <see cref="SqlServerBulkWriter"/> — the
/// schema copy, identity strategy, check and foreign-key mechanics are identical
/// against the managed engines — and adds what those services need on top of it:
/// Entra authentication, full connection encryption, transient-error retries with
/// back-off and jitter through the driver's SQL retry logic, and Azure's own
/// throughput limits of <c>40613</c>/<c>40501</c>/<c>10928</c>/<c>10929</c>,
/// which arrive as transient rather than generic errors and are retried with the
/// batch clamped to the size the targets document, instead of being reported as
/// silent data loss.
/// </summary>
internal sealed class AzureSqlBulkWriter : IBulkWriter, IAdaptiveBatchWriter
{
    private readonly ConnectionSettings _settings;
    private readonly SqlServerDialect _dialect;

    /// <summary>Writes allowed before the run gives up (spec/providers.md §EO.2).</summary>
    internal const int MaxAttempts = 6;

    /// <summary>Throttle hits before the batch is clamped.</summary>
    internal const int ThrottlesBeforeReducing = 2;

    /// <summary>
    /// Counts throttle hits over the life of this writer and is never reset, so after the second
    /// hit every later throttle can shrink the batch again, even in a later WriteAsync call.
    /// </summary>
    private int _throttles;

    public AzureSqlBulkWriter(ConnectionSettings settings, SqlServerDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
        Delay = Task.Delay;
    }

    /// <summary>
    /// Null until throttling first clamps the batch. After that it only ever goes down, because of
    /// the guard below.
    /// </summary>
    public int? SuggestedBatchSize { get; private set; }

    /// <summary>Overridable for tests so they do not wait out the real back-off.</summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; init; }

    public async Task<BulkResult> WriteAsync(
        TableModel target,
        IDataReader source,
        BulkOptions o,
        IProgress<long>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);

        // The reader is forward-only, so the batch is buffered once and the same
        // DataTable replayed on every retry; re-reading would skip the rows the
        // failed attempt already consumed.
        var batch = Buffer(source);
        var table = $"{target.Schema}.{target.Name}";

        // The attempt number starts at 1. The loop ends only by returning or throwing.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await WriteOnceAsync(target, batch, o, progress, ct);
                return new BulkResult(batch.Rows.Count);
            }
            catch (SqlException e) when (!ct.IsCancellationRequested && AzureSqlErrors.IsTransient(AzureSqlErrors.Numbers(e)))
            {
                // The filter's numbers are not kept, so they are read again here for the
                // throttling check.
                var numbers = AzureSqlErrors.Numbers(e);
                // Progress from an attempt that rolled back is not data that landed.
                progress?.Report(0);

                if (AzureSqlErrors.IsThrottling(numbers) && ++_throttles >= ThrottlesBeforeReducing)
                {
                    // The first clamp halves the larger of the buffered rows and the configured
                    // size: 5000 buffered rows with BatchSize 10000 gives 5000. Later clamps halve
                    // the suggestion: 5000, then 2500, then 1250, then the 1000 floor.
                    var reduced = AzureSqlErrors.ReducedBatch(SuggestedBatchSize ?? Math.Max(batch.Rows.Count, o.BatchSize));
                    // Records and warns only when the size actually shrinks. At the floor,
                    // ReducedBatch returns 1000 again, so no repeated warning is logged.
                    if (reduced < (SuggestedBatchSize ?? int.MaxValue))
                    {
                        SuggestedBatchSize = reduced;
                        ProviderDiagnostics.Warn(
                            AzureSqlText.Format("Log_Throttle", e.Number, table, reduced));
                    }
                }

                // Placed after the throttle bookkeeping so the suggested size is still updated on
                // the final, failing attempt.
                if (attempt >= MaxAttempts)
                {
                    throw new TargetUnavailableException(
                        AzureSqlText.Format("GiveUp", attempt, e.Number, e.Message), e);
                }

                // With attempt counted from 1, the waits are 2, 4, 8, 16 and 30 seconds, capped.
                var wait = AzureSqlErrors.Backoff(attempt);
                ProviderDiagnostics.Info(
                    AzureSqlText.Format("Log_Retry", e.Number, batch.Rows.Count, table, attempt + 1, MaxAttempts, wait.TotalMilliseconds));
                await Delay(wait, ct);
            }
        }
    }

    private async Task WriteOnceAsync(
        TableModel target,
        DataTable batch,
        BulkOptions o,
        IProgress<long>? progress,
        CancellationToken ct)
    {
        await using var connection = AzureSqlConnection.Create(_settings);
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            // The batch size is the whole buffer, so the rows commit together inside the
            // transaction. It is at least 1 so that an empty buffer still passes a positive size.
            using var copy = SqlServerBulkWriter.CreateBulkCopy(connection, transaction, target, o with { BatchSize = Math.Max(1, batch.Rows.Count) }, _dialect, internalTransaction: false);
            // RowsCopied is cumulative within this attempt and is reported as is.
            copy.SqlRowsCopied += (_, e) => progress?.Report(e.RowsCopied);
            await copy.WriteToServerAsync(batch, ct);
            await transaction.CommitAsync(ct);
        }
        catch
        {
            // Rolls back before rethrowing so the next attempt starts from a target without this
            // attempt's rows.
            await RollbackQuietlyAsync(transaction);
            throw;
        }
    }

    private static async Task RollbackQuietlyAsync(SqlTransaction transaction)
    {
        try
        {
            // Uses CancellationToken.None so that a cancelled run still tries to roll back.
            await transaction.RollbackAsync(CancellationToken.None);
        }
        catch (Exception rollback) when (rollback is SqlException or InvalidOperationException)
        {
            // A rollback failing on a connection that has already given up
            // changes nothing about the error being reported.
        }
    }

    /// <summary>
    /// Materialises a forward-only reader into memory so a retry replays the
    /// whole batch instead of continuing after the copy that failed.
    /// </summary>
    internal static DataTable Buffer(IDataReader source)
    {
        // Invariant culture keeps DataTable comparisons independent of the machine's locale.
        var table = new DataTable { Locale = System.Globalization.CultureInfo.InvariantCulture };
        for (var i = 0; i < source.FieldCount; i++)
        {
            // Uses typeof(object) so values keep the runtime types the reader gave. A duplicate
            // column name in the reader makes Columns.Add throw.
            table.Columns.Add(source.GetName(i), typeof(object));
        }

        // One array is reused for every row. Rows.Add puts its values into a new row.
        var values = new object?[source.FieldCount];
        // Suspends notifications, index upkeep and constraints while the rows load.
        table.BeginLoadData();
        while (source.Read())
        {
            source.GetValues(values);
            table.Rows.Add(values);
        }

        table.EndLoadData();
        return table;
    }
}

/// <summary>
/// Diagnostics text for the Azure SQL provider.
/// </summary>
/// <remarks>
/// Domain abstraction, kept here rather than imported from the composition root:
/// every provider carries its own messages and the root translates every one of
/// them per the neutrality rule ([spec/i18n.md §3.4](../../spec/i18n.md#34-resx-neutros)).
/// </remarks>
internal static class AzureSqlText
{
    /// <summary>
    /// A key missing from these resources shows up as the key itself, because Get falls back to it.
    /// </summary>
    private static readonly System.Resources.ResourceManager Resources = new(
        "ValsaRo.Providers.SqlServer.Resources.AzureSqlStrings",
        typeof(AzureSqlText).Assembly);

    /// <summary>The text for <paramref name="key"/> in the current UI culture.</summary>
    public static string Get(string key) =>
        Resources.GetString(key, System.Globalization.CultureInfo.CurrentUICulture) ?? key;

    /// <summary>The text for <paramref name="key"/>, filled with <paramref name="args"/>.</summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Get(key), args);
}
