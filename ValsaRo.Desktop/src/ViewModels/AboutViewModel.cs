using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Desktop.Services;
using Serilog;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Cuadro Acerca de: qué es ValsaRo, de qué versión y sistema operativo, qué motores soporta
/// y un aviso sobre las marcas de los motores.
/// </summary>
public sealed partial class AboutViewModel : LocalizedObject
{
    /// <summary>Sitio web del fabricante.</summary>
    public const string Website = "https://www.contoso.example/";

    /// <summary>Página de descargas, donde se publican las versiones de ValsaRo.</summary>
    public const string DownloadsPage = Website + "Descargas";

    private readonly AppServices _services;
    private readonly Action _close;
    private readonly Action _checkUpdates;
    private readonly Action _openLicense;
    private readonly string _licenseText;
    private List<SystemRow>? _systemInfo;

    /// <summary>Mensaje que se muestra tras copiar la información del sistema.</summary>
    [ObservableProperty]
    private string? _copiedMessage;

    /// <summary>Construye el cuadro a partir de los servicios de la aplicación.</summary>
    public AboutViewModel(AppServices services, Action close, Action checkUpdates, Action openLicense, string licenseText)
    {
        _services = services;
        _close = close;
        _checkUpdates = checkUpdates;
        _openLicense = openLicense;
        _licenseText = licenseText;

        // Purposes and Features are translated once, here. Unlike the getter-based lines, they
        // keep the language in use when the dialog was created.
        Purposes =
        [
            L.T("Pasar una base de datos completa de un motor a otro: tablas, columnas, llaves, índices y datos."),
            L.T("Traer sistemas heredados de AS/400, FoxPro, Access o Sybase a SQL Server o PostgreSQL sin perder tildes, eñes ni decimales."),
            L.T("Revisar y ajustar cada tipo de dato antes de migrar, con reglas globales, por columna y filtros."),
            L.T("Comprobar al final que el destino tiene las mismas filas que el origen (conteos y checksum fila por fila)."),
            L.T("Guardar la migración como proyecto para repetirla con un clic."),
        ];

        Features =
        [
            new FeatureGroup(L.T("Conexiones"), L.T("16 motores, prueba de conexión, detección de drivers y conexiones guardadas con la contraseña cifrada.")),
            new FeatureGroup(L.T("Esquema y mapeo"), L.T("Conversión automática de tipos, editor por columna, reglas globales, filtro WHERE por tabla y vista previa del DDL.")),
            new FeatureGroup(L.T("Migración"), L.T("Copia masiva por lotes y en paralelo, con avance por tabla, velocidad, tiempo restante, pausa y cancelación.")),
            new FeatureGroup(L.T("Validación"), L.T("Conteos y checksum por tabla, filas rechazadas con su motivo y sugerencia, y reintento de una sola tabla.")),
            new FeatureGroup(L.T("Reportes y proyectos"), L.T("Reporte HTML, filas rechazadas en CSV, script DDL y proyectos .omproj.")),
            new FeatureGroup(L.T("Interfaz"), L.T("En español e inglés, cinco temas de color, menú lateral plegable, Windows y Linux.")),
        ];
    }

    /// <summary>Versión del producto (dígitos de la versión informacional, sin el sufijo de build).</summary>
    public static string Version
    {
        get
        {
            var informational = typeof(AboutViewModel).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            return informational?.Split('+')[0] //sin el sufijo "+<hash>" del control de código
                ?? typeof(AboutViewModel).Assembly.GetName().Version?.ToString(3) //sin revisión
                ?? "1.0";
        }
    }

    /// <summary>Línea "Versión x · .NET y".</summary>
    public string VersionLine => L.F("Versión {0} · .NET {1}", Version, Environment.Version.Major);

    /// <summary>Línea de derechos de autor.</summary>
    public string Copyright => $"© {DateTime.Now.Year} Contoso Labs";

    /// <summary>Título del aviso de marcas.</summary>
    public string TrademarkTitle => Strings.Get("About_TrademarkTitle");

    /// <summary>Aviso de marcas de los fabricantes de los motores de base de datos.</summary>
    public string TrademarkNotice => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        Strings.Get("About_TrademarkNotice"),
        string.Join(", ", EngineCatalog.TrademarkNames));

    /// <summary>Para qué sirve ValsaRo.</summary>
    public IReadOnlyList<string> Purposes { get; }

    /// <summary>Capacidades por área.</summary>
    public IReadOnlyList<FeatureGroup> Features { get; }

    /// <summary>Resumen de los motores soportados.</summary>
    public string Engines => "SQL Server · MySQL · MariaDB · PostgreSQL · SQLite · Firebird · Oracle · DB2 for i (AS/400) · DB2 LUW · Sybase ASE · Informix · Actian Zen · Access · FoxPro/DBF · CSV/Excel · ClickHouse";

    /// <summary>Datos de la instalación que la persona puede copiar para un soporte.</summary>
    public IReadOnlyList<SystemRow> SystemInfo => _systemInfo ??= BuildSystemInfo();

    [RelayCommand]
    private void Close() => _close();

    [RelayCommand]
    private void OpenWebsite() => Open(Website);

    [RelayCommand]
    private void CheckUpdates() => _checkUpdates();

    [RelayCommand]
    private void OpenLicense() => _openLicense();

    [RelayCommand]
    private void Buy() => Open(Website + "Productos/valsaro");

    /// <summary>
    /// The toolkit drops the "Async" suffix, so this command is exposed as CopySystemInfoCommand.
    /// </summary>
    [RelayCommand]
    private async Task CopySystemInfoAsync()
    {
        // The product name and version head the text, then one "Label: value" line per row. For
        // example, "ValsaRo 2.3.1" is followed by "Versión: 2.3.1".
        var sb = new StringBuilder("ValsaRo " + Version + Environment.NewLine);
        foreach (var row in SystemInfo)
            sb.Append(row.Label).Append(": ").AppendLine(row.Value);
        // The confirmation is set only after the clipboard write finishes. If that write throws,
        // no message appears.
        await _services.Clipboard.SetTextAsync(sb.ToString());
        CopiedMessage = L.T("Información copiada al portapapeles.");
    }

    /// <summary>
    /// This runs once, on the first read of SystemInfo, and the rows are cached. A later change of
    /// theme, licence text or language is not reflected until a new view model is built.
    /// </summary>
    private List<SystemRow> BuildSystemInfo()
    {
        var all = _services.Providers.All;
        // This counts only the providers usable on the running OS. For example, 12 of 16
        // registered gives "12 de 16 disponibles en este sistema".
        var usable = all.Count(ProviderRegistry.IsSupportedOnCurrentPlatform);
        return
        [
            new SystemRow(L.T("Versión"), Version),
            new SystemRow(L.T("Sistema operativo"), RuntimeInformation.OSDescription),
            new SystemRow(L.T("Arquitectura"), RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()),
            new SystemRow(".NET", RuntimeInformation.FrameworkDescription),
            new SystemRow(L.T("Interfaz"), "Avalonia " + (typeof(Avalonia.Application).Assembly.GetName().Version?.ToString(3) ?? "?")),
            new SystemRow(L.T("Conectores"), L.F("{0} de {1} disponibles en este sistema", usable, all.Count)),
            new SystemRow(L.T("Licencia"), _licenseText),
            new SystemRow(L.T("Tema"), L.T(Skins.Current.Name)),
            new SystemRow(L.T("Datos"), AppPaths.DataDirectory),
            new SystemRow("Logs", AppPaths.LogsDirectory),
        ];
    }

    private static void Open(string url)
    {
        // Only failures to launch the browser are logged and swallowed, so the dialog stays open.
        // Any other exception still propagates.
        try
        {
            // UseShellExecute must be true so the URL opens in the default browser instead of
            // being started as a program. The returned Process may be null, and it is disposed
            // straight away because nothing waits on it.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Warning(ex, "No se pudo abrir {Url}", url);
        }
    }
}

/// <summary>Un área de capacidad del producto.</summary>
public sealed record FeatureGroup(string Title, string Description);

/// <summary>Una fila nombre/valor del cuadro de información del sistema.</summary>
public sealed record SystemRow(string Label, string Value);
