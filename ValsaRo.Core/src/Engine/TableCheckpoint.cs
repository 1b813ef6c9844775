using ValsaRo.Abstractions;

namespace ValsaRo.Core.Engine;

/// <summary>Punto de control de una tabla: hasta dónde llegó la copia y si terminó.</summary>
/// <param name="Table">Nombre de la tabla.</param>
/// <param name="RowsCopied">Filas escritas y confirmadas hasta este momento.</param>
/// <param name="LastSourcePosition">Última posición de origen completada: clave de keyset (el último Id) o desplazamiento (filas ya leídas).</param>
/// <param name="Completed">True cuando la tabla se copió por completo.</param>
/// <param name="SavedAt">Cuándo se guardó el punto de control.</param>
public sealed record TableCheckpoint(
    string Table,
    long RowsCopied,
    long LastSourcePosition,
    bool Completed,
    DateTimeOffset SavedAt);

/// <summary>Punto de control que descarta todo: la migración siempre parte de cero.</summary>
public sealed class NullCheckpointStore : ICheckpointStore
{
    /// <summary>
    /// Shared instance; the store keeps no state, so one instance can serve every table and every
    /// run.
    /// </summary>
    public static NullCheckpointStore Instance { get; } = new();

    /// <summary>
    /// Nothing is persisted; a saved checkpoint is discarded.
    /// </summary>
    public Task SaveAsync(TableCheckpoint checkpoint, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Always null, so every table looks as if it has no checkpoint and is copied from its first
    /// row.
    /// </summary>
    public Task<TableCheckpoint?> LoadAsync(string table, CancellationToken ct) =>
        Task.FromResult<TableCheckpoint?>(null);
}
