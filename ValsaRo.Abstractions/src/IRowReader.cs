namespace ValsaRo.Abstractions;

using System.Data.Common;

/// <summary>Forward-only row reader; the caller owns and disposes the connection along with the reader.</summary>
public interface IRowReader
{
    /// <summary>
    /// The returned reader is forward-only. The caller disposes it together with its connection.
    /// </summary>
    Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct);
}
