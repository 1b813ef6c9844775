// Stand-in for the maker's licence client Dravonix.Licencias.Cliente, which is not available
// here: only the members ValsaRo's desktop calls. The store reads its real file and the
// fingerprint is this machine's, but there is no licence server: every request is refused and the
// state stays unlicensed.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// The options and the HTTP client are taken for the real client's shape; with no server there is
// nothing to send them to.
#pragma warning disable CS9113

namespace Dravonix.Licencias.Cliente;

/// <summary>The licence file (<c>licencia.json</c>); the key lives in the secret store.</summary>
public sealed class LicenseStore(string path, ILicenseSecretStore secrets)
{
    private sealed record Stored(string? Token);

    /// <summary>The stored key, or null when there is no licence file. Read errors are thrown.</summary>
    internal string? ReadKey()
    {
        if (!File.Exists(path)) return null;
        _ = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path))
            ?? throw new JsonException("El archivo de licencia está vacío.");
        return secrets.Read("clave") ?? string.Empty;
    }
}

/// <summary>Talks to the licence server. This stand-in has no server address, so it refuses every request.</summary>
public sealed class LicenseClient(LicenseOptions options, HttpClient? http)
{
    internal Task<LicenseText> RefuseAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new LicenseText("LicNoServer"));
    }
}

/// <summary>An identifier of this machine that survives reinstalls: a hash of its id and name.</summary>
public sealed class PortableMachineFingerprint
{
    public string Compute()
    {
        var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(id + "|" + Environment.MachineName + "|" + Environment.OSVersion.Platform));
        return string.Join('-', Enumerable.Range(0, 4).Select(i => Convert.ToHexString(hash, i * 2, 2)));
    }
}

/// <summary>Resolves this machine's licence and runs the requests to the server.</summary>
public sealed class LicenseManager(
    LicenseOptions options, LicenseStore store, LicenseClient client,
    PortableMachineFingerprint fingerprint, TimeProvider? clock)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public string Fingerprint { get; } = fingerprint.Compute();

    /// <summary>The stored key as of the last <see cref="Resolve"/>, or "" when there is none.</summary>
    public string Key { get; private set; } = string.Empty;

    public DateTimeOffset Now => _clock.GetUtcNow();

    /// <summary>
    /// No licence file is "not activated"; a stored one cannot be checked without the maker's
    /// signature key, so it counts as invalid. May throw IOException or JsonException.
    /// </summary>
    public LicenseState Resolve()
    {
        var key = store.ReadKey();
        Key = key ?? string.Empty;
        return key is null ? LicenseState.None : new LicenseState(LicenseStatus.UnrecoverableError);
    }

    public bool ShouldRevalidate(LicenseState state)
        => state.Status is LicenseStatus.ValidUnchecked or LicenseStatus.OfflineGraceExpired;

    public Task<LicenseState> RevalidateAsync(CancellationToken ct) => RefuseAsync(ct);

    public Task<LicenseState> StartTrialAsync(string email, string name, string company, CancellationToken ct)
        => RefuseAsync(ct);

    public Task<LicenseState> ActivateAsync(string key, string email, string name, string company, CancellationToken ct)
        => RefuseAsync(ct);

    public Task<LicenseState> ReleaseAsync(CancellationToken ct) => RefuseAsync(ct);

    /// <summary>The server's refusal, on top of the unchanged local state.</summary>
    private async Task<LicenseState> RefuseAsync(CancellationToken ct)
    {
        var refusal = await client.RefuseAsync(ct);
        return Resolve() with { Text = refusal };
    }
}
