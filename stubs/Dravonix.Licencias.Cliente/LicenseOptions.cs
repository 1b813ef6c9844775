// Stand-in for the maker's licence client Dravonix.Licencias.Cliente, which is not available
// here: only the members ValsaRo's desktop calls. Its server always refuses, so nothing is ever
// licensed.
namespace Dravonix.Licencias.Cliente;

/// <summary>What the client reports about the product in each request.</summary>
public sealed class LicenseOptions
{
    public string SoftwareCode { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public int VersionMajor { get; init; }
}

/// <summary>Where the client keeps the licence's secrets (the key); the host decides how.</summary>
public interface ILicenseSecretStore
{
    string? Read(string name);

    /// <summary>A null or empty value removes the entry.</summary>
    void Write(string name, string? value);
}
