namespace ValsaRo.Core.Engine;

/// <summary>Estado vivo de una tabla durante el movimiento.</summary>
public enum TableStatus
{
    Queued,
    Running,
    Completed,
    CompletedWithWarnings,
    Failed,
    Cancelled,
}

/// <summary>Estado global del motor al terminar una ejecución.</summary>
public enum MigrationStatus
{
    /// <summary>
    /// Unlike TableStatus, a run has no Queued, Running or Cancelled value.
    /// </summary>
    Completed,
    CompletedWithWarnings,
    Failed,
}
