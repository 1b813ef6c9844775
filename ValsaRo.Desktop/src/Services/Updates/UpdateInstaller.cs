using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace ValsaRo.Desktop.Services.Updates;

/// <summary>Baja el instalador publicado, comprueba que es el que se publicó y lo lanza.</summary>
public static class UpdateInstaller
{
    /// <summary>
    /// Baja el paquete a la carpeta temporal y devuelve su ruta. Solo del sitio propio, y el
    /// archivo tiene que pesar lo publicado y dar su sha256; si no, se borra y se lanza la causa.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdatePackage package, string version,
        IProgress<double> progress, CancellationToken ct)
    {
        if (SiteFeed.TrustedUrl(package.Url) is not { } url)
            throw new InvalidOperationException(L.T("La dirección de la descarga no es del sitio de Dravonix."));

        var file = Path.Combine(Path.GetTempPath(), $"valsaro-{version}{Path.GetExtension(new Uri(url).AbsolutePath)}");
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync(ct);
                await using var output = File.Create(file);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    total += read;
                    if (total > package.Bytes)
                        throw new IOException(L.T("El archivo que llegó es más grande que el publicado; se descartó."));
                    sha.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress.Report(total * 100d / package.Bytes);
                }
                if (total < package.Bytes)
                    throw new IOException(L.T("La descarga quedó incompleta. Vuelve a intentarlo."));
            }

            if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(L.T("La huella del instalador no coincide con la publicada por Dravonix, así que no se instaló."));
            return file;
        }
        catch
        {
            // Nothing half-downloaded or unverified is left behind to be run later.
            File.Delete(file);
            throw;
        }
    }

    /// <summary>Abre el instalador con el programa que el sistema tiene para él.</summary>
    public static void Launch(string file)
    {
        using var process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }
}
