using System;

namespace ValsaRo.Desktop.Services.Updates
{
    /// <summary>
    /// A dónde mira el escritorio para saber si hay versión nueva.
    ///
    /// El feed lo da el sitio en <see cref="DefaultFeed"/>, y guarda junto a cada paquete su
    /// sha256. La firma criptográfica del manifiesto propio queda como camino alternativo:
    /// la confianza hoy es integridad por sha256 más host propio.
    /// </summary>
    public sealed record UpdateOptions(
        // Si las dos son null, no hay dónde mirar y IsConfigured es falso.
        Uri? ManifestUrl,
        string PublicKeyPem,
        TimeSpan Timeout,
        Uri? FeedUrl = null)
    {
        /// <summary>
        /// El feed público. Lo publica el sitio en <c>GET /api/version/ORIONMIG</c>, y deja en
        /// cada paquete el <c>sha256</c> con el que se comprueba antes de ejecutarlo.
        /// </summary>
        public const string DefaultFeed = "https://www.release-hub.example/api/version/ORIONMIG";

        /// <summary>
        /// El manifiesto de texto, el camino con firma criptográfica.
        /// </summary>
        public const string DefaultManifest = "https://www.release-hub.example/valsaro/version.txt";

        /// <summary>
        /// La llave pública que firma ese mismo manifiesto. Se escribe aquí en claro a propósito:
        /// es pública.
        ///
        /// Con el feed de JSON, la seguridad la lleva el sha256 de cada producto.
        /// </summary>
        public const string DefaultPublicKey = "-----BEGIN PUBLIC KEY-----\n"
            + "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEF2JmNvJcgmul9jQ7BkCI/KFXmtGW\n"
            + "UCE4J7rdVrz0SC5pUxm3OIS8UrriOo3OxLwdKp1akY2ixDId9UN58jwi1w==\n"
            + "-----END PUBLIC KEY-----";

        /// <summary>
        /// Each URL goes through TryCreate, so a constant that failed to parse would leave that
        /// source null instead of throwing during type initialisation. Both constants parse, and
        /// the feed alone already makes IsConfigured true. The manifest path also needs a non-empty
        /// PublicKeyPem, which DefaultPublicKey provides. Timeout is 8 seconds.
        /// </summary>
        public static UpdateOptions Default { get; } = new(
            ManifestUrl: Uri.TryCreate(DefaultManifest, UriKind.Absolute, out Uri? defaultManifest)
                ? defaultManifest : null,
            PublicKeyPem: DefaultPublicKey,
            Timeout: TimeSpan.FromSeconds(8),
            FeedUrl: Uri.TryCreate(DefaultFeed, UriKind.Absolute, out Uri? defaultFeed)
                ? defaultFeed : null);

        /// <summary>
        /// La preferencia que apunta el feed a uno de este mismo equipo, para probar sin el sitio.
        /// </summary>
        public const string FeedPreference = "feedActualizaciones";

        /// <summary>
        /// <see cref="Default"/>, salvo que la preferencia <see cref="FeedPreference"/> lleve la
        /// dirección de un feed en este equipo (127.0.0.1 o localhost); cualquier otra se ignora.
        /// </summary>
        public static UpdateOptions FromPreferences()
            => AppPreferences.Get(FeedPreference) is { } text
               && Uri.TryCreate(text, UriKind.Absolute, out Uri? feed) && feed.IsLoopback
                ? Default with { FeedUrl = feed }
                : Default;

        /// <summary>
        /// Si hay ya un destino donde mirar. El feed del sitio basta por sí solo; el manifiesto
        /// necesita además la llave PEM.
        /// </summary>
        public bool IsConfigured => FeedUrl is not null || (ManifestUrl is not null && PublicKeyPem.Length > 0);
    }
}
