namespace ValsaRo.Core.Mapping;

/// <summary>
/// Estado de resolución de un objeto en el destino.
/// </summary>
public enum MappingStatus
{
    /// <summary>
    /// Coincidencia canónica con el objeto de origen y sin advertencias comparables.
    /// </summary>
    Direct,

    /// <summary>
    /// El perfil del destino resolvió el tipo y/o nombre y el análisis no encontró riesgos de datos.
    /// </summary>
    Converted,

    /// <summary>
    /// La estructura es válida, pero existe al menos un riesgo de pérdida, tamaño, constraint o precisión.
    /// </summary>
    Review,
}
