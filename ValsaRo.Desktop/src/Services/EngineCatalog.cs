using System;
using System.Collections.Generic;
using System.Linq;
using ValsaRo.Abstractions;

namespace ValsaRo.Desktop.Services;

/// <summary>One migration engine from the app's point of view — what the UI needs to render a tile, a logo and a tooltip.</summary>
/// <param name="Key">The identifier the user picks from.</param>
/// <param name="Name">What the tile, the header and the tooltip show.</param>
/// <param name="ProviderId">The id of the provider that serves this engine; several engines may share one (MariaDB is served by the MySQL provider).</param>
/// <param name="Tier">The licence tier the engine requires.</param>
/// <param name="WindowsOnly">The engine's client links a Windows-only library.</param>
/// <param name="Trademark">
/// The vendor's own name for the product, used for the trademark notice. <see langword="null"/> means <see cref="Name"/> is used instead.
/// </param>
public sealed record EngineDescriptor(
    string Key,
    string Name,
    string ProviderId,
    LicenseTier Tier,
    bool WindowsOnly,
    string DefaultSchema,
    string? Trademark = null);

/// <summary>Every tile the sidebar can show, in the order it shows them.</summary>
public static class EngineCatalog
{
    /// <summary>
    /// Order here is the sidebar order, so inserting a row shifts every tile after it. Each Key is
    /// also the lookup key in EngineLogos, for both the icon map and the {key}.png file, so
    /// renaming a key here alone leaves that engine with the fallback icon and no brand mark.
    /// TrademarkNames reads this list in its static initializer, so this property must stay
    /// declared above it. Seventeen rows give sixteen names there, because both DB2 rows map to
    /// "IBM DB2" and every null Trademark falls back to Name.
    /// </summary>
    public static IReadOnlyList<EngineDescriptor> All { get; } =
    [
        new("sqlserver",  "SQL Server",       "sqlserver",  LicenseTier.Standard, false, "dbo"),
        new("azuresql",   "Azure SQL",        "azuresql",   LicenseTier.Standard, false, "dbo", "Azure SQL"),
        new("mysql",      "MySQL",            "mysql",      LicenseTier.Standard, false, ""),
        new("mariadb",    "MariaDB",          "mysql",      LicenseTier.Standard, false, ""),
        new("postgresql", "PostgreSQL",       "postgresql", LicenseTier.Standard, false, "public"),
        new("sqlite",     "SQLite",           "sqlite",     LicenseTier.Standard, false, "main"),
        new("firebird",   "Firebird",         "firebird",   LicenseTier.Standard, false, "FIREBIRD"),
        new("oracle",     "Oracle",           "oracle",           LicenseTier.Pro, false, ""),
        new("db2i",       "DB2 for i (AS/400)","db2i",            LicenseTier.Pro, false, "", "IBM DB2"),
        new("db2luw",     "DB2 LUW",          "db2luw",           LicenseTier.Pro, false, "", "IBM DB2"),
        new("sybase",     "Sybase ASE",       "sybase",           LicenseTier.Pro, false, "dbo"),
        new("informix",   "Informix",         "informix",         LicenseTier.Pro, false, "informix"),
        new("actianzen",  "Actian Zen",       "actianzen",        LicenseTier.Pro, false, "zen"),
        new("access",     "Access",           "access",   LicenseTier.Standard, true,  "access", "Microsoft Access"),
        new("dbf",        "FoxPro / DBF",     "dbf",      LicenseTier.Standard, false, "dbf", "Visual FoxPro"),
        new("csvexcel",   "CSV / Excel",      "csvexcel", LicenseTier.Standard, false, "archivos", "Excel"),
        new("clickhouse", "ClickHouse",       "clickhouse", LicenseTier.Enterprise, false, "default"),
    ];

    /// <summary>
    /// Every distinct trademark the app touches. "IBM DB2" appears twice in the catalog — once for <c>db2i</c>, once for <c>db2luw</c> — so a plain <c>Distinct</c> collapses the two
    /// rows back into one.
    /// </summary>
    public static IReadOnlyList<string> TrademarkNames { get; } =
        [.. All.Select(static e => e.Trademark ?? e.Name).Distinct(StringComparer.Ordinal)];
}
