namespace ValsaRo.Core.Engine;

/// <summary>Persistencia del checkpoint de movimiento de una tabla.</summary>
public interface ICheckpointStore
{
    Task SaveAsync(TableCheckpoint checkpoint, CancellationToken ct);

    /// <summary>
    /// The result may be null, so callers must handle a table without a checkpoint.
    /// </summary>
    Task<TableCheckpoint?> LoadAsync(string table, CancellationToken ct);
}
