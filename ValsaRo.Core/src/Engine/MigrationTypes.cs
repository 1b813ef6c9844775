namespace ValsaRo.Core.Engine;

using ValsaRo.Abstractions;
using ValsaRo.Core.Mapping;

/// <summary>Defines behavioral options for a migration operation.</summary>
public sealed record MigrationOptions
{
    /// <summary>Rows per transaction. Smaller = less memory, more transactions.</summary>
    public int BatchSize { get; init; } = 50_000;

    /// <summary>Maximum number of tables processed concurrently.</summary>
    public int MaxParallelTables { get; init; } = 4;

    /// <summary>When true, drops target tables that already exist before recreating them.</summary>
    public bool DropExistingTables { get; init; } = false;

    /// <summary>When true, performs schema migration without copying any data.</summary>
    public bool SchemaOnly { get; init; } = false;

    /// <summary>When true, creates non-primary-key indexes on the target after loading data.</summary>
    public bool CreateIndexes { get; init; } = true;

    /// <summary>When true, creates foreign key constraints on the target after loading data.</summary>
    public bool CreateForeignKeys { get; init; } = true;

    /// <summary>When true, verifies row counts between source and target after loading.</summary>
    public bool Validate { get; init; } = true;

    /// <summary>Command-level timeout shared by providers when building connections.</summary>
    public int CommandTimeoutSeconds { get; init; } = 3600;

    /// <summary>Maximum number of rejected rows stored in the migration result artifact.</summary>
    public int MaxStoredRejectedRowsPerTable { get; init; } = 1_000;

    /// <summary>
    /// Maximum number of target driver rejections retained for a single table.
    /// Additional failures are still counted in the load result.
    /// </summary>
    public int MaxTargetRejectionsPerTable { get; init; } = 1_000;
}

/// <summary>
/// Encapsulates all parameters needed to run a complete migration from one
/// database engine to another.
/// </summary>
public sealed class MigrationRequest
{
    /// <summary>
    /// The required modifier makes every object initializer set both provider ids, both connection
    /// settings and SourceSchema.
    /// </summary>
    public required string SourceProviderId { get; init; }
    public required ConnectionSettings Source { get; init; }
    public required string SourceSchema { get; init; }

    public required string TargetProviderId { get; init; }
    public required ConnectionSettings Target { get; init; }
    /// <summary>
    /// Optional, unlike SourceSchema, so code reading it must handle null.
    /// </summary>
    public string? TargetSchema { get; init; }

    /// <summary>
    /// Null is allowed, so readers must check for it before enumerating.
    /// </summary>
    public IReadOnlyCollection<string>? IncludeTables { get; init; }
    /// <summary>
    /// Defaults to MappingRules.Empty, so the property is non-null unless set to null explicitly.
    /// </summary>
    public MappingRules Rules { get; init; } = MappingRules.Empty;
    /// <summary>
    /// Defaults to a new MigrationOptions, so a request without options copies in 50,000-row
    /// batches across 4 tables at once, keeps existing tables, and builds indexes, foreign keys and
    /// row-count checks.
    /// </summary>
    public MigrationOptions Options { get; init; } = new();
}

/// <summary>
/// Combines the source and target providers with the discovered source schema.
/// </summary>
public sealed record SourceSnapshot(
    IDbProvider Source,
    IDbProvider Target,
    SchemaModel Schema);

/// <summary>Planned operation returned as a dry run.</summary>
public sealed record MigrationPlan(
    IDbProvider Source,
    IDbProvider Target,
    MigrationRequest Request,
    IReadOnlyList<TableMapping> Tables,
    IReadOnlyList<string> Warnings,
    string DdlScript);

/// <summary>
/// Represents a point-in-time snapshot of migration progress for a single
/// table or the overall operation.
/// </summary>
public sealed record MigrationProgress(
    string Table,
    TableStatus TableStatus,
    long TableRowsCopied,
    long? TableRowsTotal,

    long TotalRowsCopied,
    long TotalRowsEstimated,
    long RejectedRows,

    double RowsPerSecond,
    TimeSpan? EstimatedRemaining,

    int TablesCompleted,
    int TablesTotal);
