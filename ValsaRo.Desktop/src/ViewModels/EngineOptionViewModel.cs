using System;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

// Lo que el selector dibuja por cada motor: su descriptor, su logo integrado,
// su disponibilidad, y si va marcado en este estado.
public sealed partial class EngineOptionViewModel(EngineDescriptor descriptor, bool isAvailable) : LocalizedObject
{
    public string Name => Descriptor.Name;

    /// <summary>
    /// Available only when the caller says so and, for a Windows-only engine, the process runs on
    /// Windows. It is fixed at construction.
    /// </summary>
    public bool IsAvailable { get; } = isAvailable && (!descriptor.WindowsOnly || OperatingSystem.IsWindows());

    // El logo integrado del motor, si tiene; si no, su tile cae a su icono.
    public Bitmap? Logo { get; } = EngineLogos.Load(descriptor.Key);

    public bool HasLogo => Logo is not null;

    // El trazo del motor, para pintarlo a tamaño de glifo cuando no hay logo.
    public Geometry Icon { get; } = EngineLogos.Icon(descriptor.Key);

    // Su color, el mismo que su tarjeta del catálogo.
    public IBrush IconBrush => EngineLogos.IconBrush(descriptor.Key);

    /// <summary>
    /// The reason text appears only on tiles that can't be picked.
    /// </summary>
    public string Tooltip => IsAvailable ? Name : UnavailableMessage;

    /// <summary>
    /// The Windows message shows only when the platform is the cause. Any other unavailable engine
    /// gets the next-update text, including a Windows-only one marked unavailable on Windows.
    /// </summary>
    public string UnavailableMessage =>
        descriptor.WindowsOnly && !OperatingSystem.IsWindows()
            ? L.F("{0} solo funciona en Windows, porque usa el driver de Microsoft Access.", Name)
            : L.F("El conector de {0} llega en la próxima actualización.", Name);

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public EngineDescriptor Descriptor { get; } = descriptor;
}
