namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Campo de una tabla de destino: nombre, tipo dBase, ancho, decimales y si
/// admite nulos.
/// </summary>
internal sealed record DbfFieldSpec(string Name, char Type, int Length, int Decimals, bool Nullable);
