using System.Net;
using System.Net.Http;
using Serilog;

namespace ValsaRo.Desktop.Services.Updates;

/// <summary>
/// Pregunta al feed del sitio qué versión hay publicada y la compara con la instalada. Nunca
/// lanza por la red: sin feed, sin respuesta o con una respuesta que no se entiende, el resultado
/// es <see cref="UpdateState.Unavailable"/> con su mensaje, y el detalle queda en el log.
/// </summary>
public sealed class UpdateChecker(UpdateOptions options, HttpClient? http)
{
    /// <summary>Uno para todas las comprobaciones que no traen el suyo.</summary>
    private static readonly HttpClient Shared = new();

    private readonly HttpClient _http = http ?? Shared;

    public async Task<UpdateOutcome> CheckAsync(Version installed)
    {
        if (options.FeedUrl is not { } feed)
            return Unavailable(installed, L.T("La comprobación de versiones todavía no está configurada en esta copia."));

        string json;
        try
        {
            // The timeout is ours, so a cancellation here is always the timeout, never the user.
            using var timeout = new CancellationTokenSource(options.Timeout);
            using var response = await _http.GetAsync(feed, timeout.Token);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return Unavailable(installed, L.T("Todavía no hay ninguna versión publicada para comprobar."));
            response.EnsureSuccessStatusCode();
            json = await response.Content.ReadAsStringAsync(timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            Log.Warning(ex, "No se pudo consultar el feed de versiones {Feed}", feed);
            return Unavailable(installed, L.T("No se pudo preguntar por las actualizaciones. Puede ser que este equipo no salga a internet."));
        }

        // SiteFeed already refused a version it cannot parse, so Version.Parse cannot fail here.
        if (SiteFeed.Parse(json) is not { } latest)
            return Unavailable(installed, L.T("El sitio contestó, pero no se entendió qué versión hay publicada."));

        return Version.Parse(latest.Version) > installed
            ? new UpdateOutcome(UpdateState.Available, installed, latest, L.F("Hay una versión más nueva: la {0}.", latest.Version))
            : new UpdateOutcome(UpdateState.UpToDate, installed, latest, L.F("Ya tienes la última versión ({0}).", installed.ToString(3)));
    }

    private static UpdateOutcome Unavailable(Version installed, string message)
        => new(UpdateState.Unavailable, installed, null, message);
}
