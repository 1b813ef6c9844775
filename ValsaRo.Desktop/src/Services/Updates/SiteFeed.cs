using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValsaRo.Desktop.Services.Updates
{
    /// <summary>
    /// Lee el feed en JSON que publica el sitio en <c>GET /api/version/ORIONMIG</c> y lo deja
    /// como un <see cref="UpdateInfo"/>.
    ///
    /// No es la firma criptográfica de un manifiesto: es un contrato de formato. La confianza
    /// descansa en que toda URL se limita al host propio y en el sha256 de cada paquete, que
    /// viaja en el mismo feed.
    /// </summary>
    public static class SiteFeed
    {
        /// <summary>
        /// El único dominio del que se aceptan enlaces, junto con sus subdominios.
        /// </summary>
        public const string TrustedHost = "release-hub.example";

        private sealed record Feed(
            [property: JsonPropertyName("version")]   string Version,
            [property: JsonPropertyName("publicada")] string? Published,
            [property: JsonPropertyName("ficha")]     string? Page,
            [property: JsonPropertyName("paquetes")]  IReadOnlyList<FeedPackage>? Packages);

        private sealed record FeedPackage(
            [property: JsonPropertyName("so")]     string? Os,
            [property: JsonPropertyName("formato")] string? Format,
            [property: JsonPropertyName("bytes")] long Bytes,
            [property: JsonPropertyName("sha256")] string? Sha256,
            [property: JsonPropertyName("url")]   string? Url);

        /// <summary>Lee el documento. Null si no es JSON o la versión no se entiende: fallar así,
        /// en voz alta para quien mira el resultado y en silencio para el usuario, es a propósito.</summary>
        public static UpdateInfo? Parse(string json)
        {
            Feed? feed;
            try { feed = JsonSerializer.Deserialize<Feed>(json); }
            catch (JsonException) { return null; }
            // Version.TryParse needs two to four numeric parts: "1.4" passes, while "1" or
            // "1.4.2-beta" make the whole feed null.
            if (feed is null || !Version.TryParse(feed.Version, out Version? version))
                return null;

            var packages = new Dictionary<string, UpdatePackage>(StringComparer.Ordinal);
            foreach (FeedPackage p in feed.Packages ?? [])
            {
                string? key = KeyOf(p);
                // Only valid packages are stored, so the first valid package for each key wins and
                // later ones with that key are skipped.
                if (key is null || packages.ContainsKey(key)) continue;
                if (p.Bytes <= 0) continue;

                // 64 is the hex length of a SHA-256 digest. The value is stored lowercased.
                if (p.Sha256 is not { Length: 64 }) continue;
                if (TrustedUrl(p.Url) is not { } link) continue;

                packages[key] = new UpdatePackage(link, p.Sha256.ToLowerInvariant(), p.Bytes);
            }

            // The feed carries hashes only per package, so the top-level Sha256 stays empty. A
            // missing or off-host page also becomes empty.
            return new UpdateInfo(
                feed.Version,
                feed.Published ?? string.Empty,
                Sha256: string.Empty,
                Page: TrustedUrl(feed.Page) ?? string.Empty,
                Packages: packages);
        }

        /// <summary>
        /// Una URL de confianza: HTTP o HTTPS al dominio, o a un subdominio de él, devuelta
        /// siempre como HTTPS.
        ///
        /// El host no se comprueba por sufijo de texto —un simple <c>EndsWith</c> del dominio
        /// daría el paso también a un dominio ajeno que termine igual— sino entero, o como
        /// subdominio tras un punto.
        /// </summary>
        public static string? TrustedUrl(string? text)
        {
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? link)
                || (link.Scheme != Uri.UriSchemeHttps && link.Scheme != Uri.UriSchemeHttp))
                return null;

            string host = link.Host.ToLowerInvariant();
            // The host must equal the domain or have a dot right before it, so a host that merely
            // ends in the same letters is refused.
            if (host != TrustedHost && !host.EndsWith("." + TrustedHost, StringComparison.Ordinal))
                return null;

            // HTTPS también si el feed viene por http.
            var secured = new UriBuilder(link) { Scheme = Uri.UriSchemeHttps, Port = -1 };
            // Port -1 drops any port, so an http link on port 8080 comes back as https on the
            // default port.
            return secured.Uri.ToString();
        }

        /// <summary>
        /// Matching ignores case. Any other pair maps to null, and the package is dropped.
        /// </summary>
        private static string? KeyOf(FeedPackage p) =>
            ((p.Os ?? string.Empty).ToLowerInvariant(), (p.Format ?? string.Empty).ToLowerInvariant()) switch
            {
                ("windows", "msi")   => "windows-x64",
                ("linux", "deb")     => "linux-deb",
                ("linux", "rpm")     => "linux-rpm",
                ("android", "apk")   => "android",
                _ => null,
            };
    }
}
