using ValsaRo.Abstractions;

namespace ValsaRo.Core.Mapping;

/// <summary>
/// Columna de origen y su equivalente propuesto en destino, con el estado de la
/// correspondencia y la regla que la justifica.
/// </summary>
public sealed record ColumnMapping(
    ColumnModel Source,
    ColumnModel Target,
    MappingStatus Status,
    string AppliedRule);
