namespace ValsaRo.Abstractions;

/// <summary>Release readiness of a provider.</summary>
public enum SupportLevel
{
    /// <summary>
    /// Certified providers are release-ready; Beta ones are not yet.
    /// </summary>
    Certified,
    Beta
}
