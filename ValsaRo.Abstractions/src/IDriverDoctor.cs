namespace ValsaRo.Abstractions;

/// <summary>Resultado de comprobar si falta un driver nativo.</summary>
public sealed record DriverCheckResult(
    bool IsAvailable,
    string Message,
    string? InstallInstructions = null);

/// <summary>
/// Resultado de probar una conexión. Si <see cref="Success"/> es false y se
/// rellenan <see cref="CopyText"/> / <see cref="CopyLabel"/>, el panel mostrará
/// un botón para copiar el texto (lo usa el "médico" cuando falta un driver).
/// </summary>
public sealed record ConnectionTestResult(
    bool Success,
    string Message,
    string? ServerVersion = null,
    int? TableCount = null,
    string? CopyText = null,
    string? CopyLabel = null);
