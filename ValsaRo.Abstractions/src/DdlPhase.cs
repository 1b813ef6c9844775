namespace ValsaRo.Abstractions;

/// <summary>Per-table DDL phases; indexes/FKs are deferred to improve bulk-load throughput.</summary>
public enum DdlPhase
{
    /// <summary>DROP IF EXISTS statement (emitted only with TargetOptions.DropExisting).</summary>
    DropExisting,

    Tables,
    /// <summary>
    /// Indexes and foreign keys are deferred until after the bulk load.
    /// </summary>
    Indexes,
    ForeignKeys,
    Sequences,
}
