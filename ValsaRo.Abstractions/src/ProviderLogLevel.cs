namespace ValsaRo.Abstractions;

/// <summary>Severity of one external-provider log line — serialized as `level` on the same stderr side channel as <see cref="ProviderLog"/>.</summary>
public enum ProviderLogLevel
{
    /// <summary>
    /// Ordinals run from least to most severe.
    /// </summary>
    Information,
    Warning,
}
