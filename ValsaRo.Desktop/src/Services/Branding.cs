/*
 * Holds fixed product identity strings and opens a URL with the system shell. Failures to open the
 * URL are logged rather than thrown.
 */
using System.Diagnostics;
using Serilog;

namespace ValsaRo.Desktop.Services;

/// <summary>Identidad del producto y enlaces comerciales.</summary>
public static class Branding
{
    public const string Product = "ValsaRo";
    public const string Company = "Contoso Data Group";
    public const string Website = "https://www.contoso.example/";
    public const string StoreUrl = "https://www.contoso.example/Productos/valsaro";
    public const string DownloadsUrl = "https://www.contoso.example/Descargas";
    public const string SupportMail = "soporte@contoso.example";
    public const string SalesMail = "ventas@contoso.example";

    /// <summary>
    /// Only Win32Exception and InvalidOperationException are caught and logged as warnings. Any
    /// other exception propagates to the caller.
    /// </summary>
    public static void Open(string url)
    {
        try
        {
            // The Process object is disposed right away; the launched program keeps running.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Sin navegador o ruta bloqueada: solo se registra.
            Log.Warning(ex, "No se pudo abrir {Url}", url);
        }
    }
}
