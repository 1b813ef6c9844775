using Microsoft.Extensions.Logging;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using Serilog;

namespace ValsaRo.Desktop.Services;

/// <summary>
/// Servicios que comparten las pantallas: los proveedores, el registro, las
/// conexiones guardadas, el historial y lo que se pide al sistema.
/// </summary>
public sealed class AppServices
{
    /// <summary>
    /// Required init members must all be set when this is created.
    /// </summary>
    public required IProviderRegistry Providers { get; init; }
    public required ILoggerFactory LoggerFactory { get; init; }
    public required UiLogHub Log { get; init; }
    public required ConnectionStore Connections { get; init; }
    public required HistoryStore History { get; init; }

    // Lo que las pantallas piden al sistema: guardar a fichero, copiar al
    // portapapeles, elegir rutas.
    public required IFileSaveService Files { get; init; }
    public required IClipboardService Clipboard { get; init; }
    public required IPathPicker Paths { get; init; }

    // El hilo de la interfaz, para volver a él desde los trabajos.
    public required IUiDispatcher Dispatcher { get; init; }

    /// <summary>
    /// Each call builds a new engine with its own logger; engines are not shared.
    /// </summary>
    public MigrationEngine CreateEngine() => new(Providers, LoggerFactory.CreateLogger<MigrationEngine>());
}
