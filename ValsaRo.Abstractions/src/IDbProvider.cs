namespace ValsaRo.Abstractions;

using System.Runtime.InteropServices;

/// <summary>Provider descriptor + component factory. Components require an open connection from their factory method.</summary>
public interface IDbProvider
{
    /// <summary>Stable id: "sqlserver", "postgresql" or "mysql".</summary>
    string Id { get; }

    string DisplayName { get; }

    /// <summary>Lowest license tier that may use this provider as source or target.</summary>
    LicenseTier RequiredTier { get; }

    /// <summary>
    /// Certified or Beta; a separate axis from RequiredTier.
    /// </summary>
    SupportLevel SupportLevel { get; }

    /// <summary>OS platforms for which this provider's driver is officially supported.</summary>
    IReadOnlySet<OSPlatform> Platforms { get; }

    /// <summary>The provider's connection-dialog fields, in display order. Cosmetics —
    /// deliberately absent from <see cref="ConnectionSettings"/> so saved profiles stay stable
    /// across label renames.</summary>
    ConnectionField[] ConnectionFields { get; }

    /// <summary>Probes the driver assembly.</summary>
    Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct);

    /// <summary>
    /// Takes raw settings, while the components below work over an open connection.
    /// </summary>
    Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct);

    /// <summary>
    /// The four factories take the same settings, one component per copy step.
    /// </summary>
    ISchemaReader CreateSchemaReader(ConnectionSettings s);

    ISchemaWriter CreateSchemaWriter(ConnectionSettings s);

    IRowReader CreateRowReader(ConnectionSettings s);

    IBulkWriter CreateBulkWriter(ConnectionSettings s);

    /// <summary>
    /// TypeMapper and Dialect are properties, usable without any connection settings.
    /// </summary>
    ITypeMapper TypeMapper { get; }

    IDialect Dialect { get; }
}
