using System.Data.Common;

namespace ValsaRo.Abstractions;

/// <summary>
/// Datos nativos del esquema (antes de aplicar las reglas de conversión), para comprobar las tipificaciones antes de migrar.
/// </summary>
public sealed record NativeColumnInfo(
    string Name,
    string NativeType,
    int? Length,
    int? Precision,
    int? Scale,
    bool Nullable,
    bool IsIdentity,
    string? DefaultExpression,
    string? Comment);
