namespace ValsaRo.Abstractions;

/// <summary>Commercial tier. Ordinals are stable: Standard=0, Pro=1, Enterprise=2.</summary>
public enum LicenseTier
{
    /// <summary>
    /// Keep this order, since RequiredTier names a lowest tier.
    /// </summary>
    Standard,
    Pro,
    Enterprise
}
