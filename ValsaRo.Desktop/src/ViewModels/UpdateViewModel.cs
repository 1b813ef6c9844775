using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Desktop.Services;
using ValsaRo.Desktop.Services.Updates;
using ValsaRo.Desktop.Services.Licensing;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Actualizar ValsaRo: si la versión publicada es más nueva que la
/// instalada, lo cuenta y puede bajar e instalar el nuevo instalador.
/// </summary>
public sealed partial class UpdateViewModel(UpdateChecker? checker = null) : LocalizedObject
{
    /// <summary>
    /// Without an injected checker, a default one is built from the preferences, so the
    /// parameterless constructor still works.
    /// </summary>
    private readonly UpdateChecker _checker = checker ?? new UpdateChecker(UpdateOptions.FromPreferences(), null);

    /// <summary>
    /// Every property derived from the outcome is listed so bindings refresh when a new result is
    /// assigned.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(HasUpdate), nameof(BadgeText), nameof(LatestText), nameof(NotesUrl),
        nameof(HasNotes), nameof(IsRequired), nameof(CanSkip), nameof(CanInstall),
        nameof(CanOnlyDownload), nameof(PromptText))]
    private UpdateOutcome? _outcome;

    [ObservableProperty]
    private bool _showPrompt;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isDownloading;

    [ObservableProperty]
    private double _downloadProgress;

    /// <summary>
    /// Non-null only while a download runs; Later cancels through it.
    /// </summary>
    private CancellationTokenSource? _download;

    [ObservableProperty]
    private bool _isChecking;

    /// <summary>Versión del programa instalado.</summary>
    public Version Installed { get; } = AppLicense.InstalledVersion();

    /// <summary>
    /// Three components, for example 2.4.1; the revision is dropped.
    /// </summary>
    public string InstalledText => Installed.ToString(3);

    /// <summary>Lo contrario de <see cref="IsDownloading"/>.</summary>
    public bool IsIdle => !IsDownloading;

    /// <summary>Instalador de esta máquina dentro de lo publicado. Nulo si no se
    /// sabe esta plataforma o no hay nada para ella.</summary>
    private UpdatePackage? Package => Outcome?.Latest?.For(UpdatePlatform.Current);

    /// <summary>Hay versión nueva, esta plataforma puede descargar y hay un
    /// paquete con contenido para ella.</summary>
    public bool CanInstall =>
        HasUpdate && UpdatePlatform.CanDownload && Package is { Bytes: > 0 };

    /// <summary>No se puede ayudar a instalar: solo ofrecer la descarga.</summary>
    public bool CanOnlyDownload => HasUpdate && !CanInstall;

    /// <summary>Texto del menú: la versión nueva si la hay; si no,
    /// «Actualizaciones».</summary>
    public string NavText => HasUpdate
        ? L.F("Actualizar a la {0}", Outcome!.Version)
        : L.T("Actualizaciones");

    /// <summary>Lo que se le enseña en el cuadro, con la versión publicada y la
    /// instalada.</summary>
    public string PromptText
    {
        // The two texts differ only in whether the installer can be fetched and run from here.
        get
        {
            if (!HasUpdate) return string.Empty;

            return CanInstall
                ? L.F("Ya está publicada la versión {0} de ValsaRo y tienes la {1}. " +
                    "¿Quieres instalarla ahora? Se baja del sitio de Dravonix, se comprueba, " +
                    "ValsaRo se cierra mientras se instala y se vuelve a abrir al terminar.",
                    Outcome!.Version, InstalledText)
                : L.F("Ya está publicada la versión {0} de ValsaRo y tienes la {1}. " +
                    "Esta copia no se instaló con el instalador, así que hay que bajarla y " +
                    "ponerla a mano.",
                    Outcome!.Version, InstalledText);
        }
    }

    /// <summary>Versión que ya se dijo que no. En cuanto salga la siguiente se
    /// vuelve a preguntar.</summary>
    private static string? SkippedVersion => AppPreferences.Get("versionSaltada");

    /// <summary>Hay versión nueva y no se saltó, salvo que sea obligatoria.</summary>
    public bool HasUpdate => Outcome is { HasUpdate: true } o && (
        o.State == UpdateState.Required || o.Version != SkippedVersion);

    /// <summary>Hay que actualizar sí o sí.</summary>
    public bool IsRequired => Outcome?.State == UpdateState.Required;

    /// <summary>Salvo que sea obligatoria, a lo mejor no se quiere en este momento.</summary>
    public bool CanSkip => HasUpdate && !IsRequired;

    /// <summary>Letrero del botón del menú.</summary>
    public string BadgeText =>
        HasUpdate ? L.F("Versión {0} disponible", Outcome!.Version) : string.Empty;

    /// <summary>
    /// HasUpdate reads the skipped version from preferences, which raises no change event, so after
    /// skipping or checking these are raised by hand.
    /// </summary>
    private void NotifyState()
    {
        OnPropertyChanged(nameof(HasUpdate));
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(CanSkip));
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(CanOnlyDownload));
        OnPropertyChanged(nameof(NavText));
        OnPropertyChanged(nameof(PromptText));
    }

    // La versión publicada.
    public string LatestText => Outcome?.Latest?.Version ?? "—";

    public string NotesUrl => Outcome?.Latest?.Notes ?? string.Empty;
    public bool HasNotes => NotesUrl.Length > 0;

    // Dónde bajarla en esta plataforma; si no la hay, la página de descargas.
    public string DownloadUrl =>
        Outcome?.Latest?.For(UpdatePlatform.Current)?.Url is { Length: > 0 } u
            ? u
            : "https://www.migrator-downloads.example/Descargas";

    /// <summary>Búsqueda del arranque: solo si está activada.</summary>
    public async Task CheckQuietlyAsync()
    {
        // A quiet check at startup is turned off entirely by the preference.
        if (!CheckAtStartup) return;
        await RunAsync(loud: false);
    }

    [RelayCommand]
    private Task CheckAsync() => RunAsync(loud: true);

    [RelayCommand]
    private void Download() => Branding.Open(CanInstall ? "https://www.migrator-downloads.example/Descargas" : DownloadUrl);

    [RelayCommand]
    private void OfferInstall()
    {
        // Nothing to offer when there is no update or the version was skipped.
        if (!HasUpdate) return;
        PromptStatus = string.Empty;
        ShowPrompt = true;
    }

    [RelayCommand]
    private void Later()
    {
        // Mientras se baja, el botón es el cancelar; si no, es el "más tarde".
        if (IsDownloading) { _download?.Cancel(); return; }
        ShowPrompt = false;
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Also stops a second download while one is running, and captures the package before any
        // await.
        if (!CanInstall || IsDownloading || Package is not { } package) return;

        IsDownloading = true;
        DownloadProgress = 0;
        PromptStatus = L.T("Bajando el instalador…");
        // A new source for each download; the finally block disposes it.
        _download = new CancellationTokenSource();

        try
        {
            // A timeout here surfaces as OperationCanceledException and is reported as a cancelled
            // download.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            // Progress is a percentage; 42.7 shows as "43 %". Posted so bound properties are
            // always set on the UI thread.
            var progress = new Progress<double>(p => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                DownloadProgress = p;
                PromptStatus = L.F("Bajando el instalador… {0:0} %", p);
            }));

            var file = await UpdateInstaller.DownloadAsync(
                http, package, Outcome!.Version, progress, _download.Token);

            // A partir de aquí no hay vuelta atrás: se lanza el instalador y
            // ValsaRo se cierra.
            PromptStatus = L.T("Instalador comprobado. ValsaRo se cierra para actualizarse…");
            // Once launched there is no cancel path; the app only shuts down from here.
            UpdateInstaller.Launch(file);

            // Leaves the status text on screen for 600 ms before shutdown.
            await Task.Delay(600);
            // Under any other lifetime the app stays open.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life) life.Shutdown();
        }
        catch (OperationCanceledException) { PromptStatus = L.T("Descarga cancelada."); }
        catch (Exception e) when (e is HttpRequestException or IOException
            or InvalidOperationException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            // Network failures get a fixed message; other listed errors show their own message.
            PromptStatus = e is HttpRequestException
                ? L.T("No se pudo bajar el instalador. Revisa la conexión a internet y vuelve a intentarlo.")
                : e.Message;
        }
        finally
        {
            // Clearing the field stops Later from cancelling a disposed source.
            IsDownloading = false;
            _download?.Dispose();
            _download = null;
        }
    }

    [RelayCommand]
    private void OpenNotes()
    {
        if (HasNotes) Branding.Open(NotesUrl);
    }

    [RelayCommand]
    private void Skip()
    {
        var o = Outcome;
        // A required version can never be skipped.
        if (o is not { HasUpdate: true } || o.State == UpdateState.Required) return;

        // Stored as text and compared by equality, so any later version prompts again.
        AppPreferences.Set("versionSaltada", o.Version);
        Status = L.F("No se volverá a avisar de la versión {0}.", o.Version);
        ShowPrompt = false;
        NotifyState();
    }

    /// <summary><c>loud=true</c> está en el menú y vale para comprobar a pelo; si no,
    /// es el del arranque, que solo se queja cuando hay de verdad algo que hacer.</summary>
    private async Task RunAsync(bool loud)
    {
        // Ignores a second check while one is running.
        if (IsChecking) return;
        IsChecking = true;
        if (loud) Status = L.T("Buscando si hay una versión nueva…");

        try
        {
            var o = await _checker.CheckAsync(Installed);

            // Si se busca a mano, deja de saltarse la versión que se había dicho que no.
            if (loud && o.HasUpdate && o.Version == SkippedVersion)
                AppPreferences.Set("versionSaltada", string.Empty);

            Outcome = o;
            // A quiet check shows a message only when there is an update.
            Status = loud || o.HasUpdate ? o.Message : string.Empty;

            if (HasUpdate) { PromptStatus = string.Empty; ShowPrompt = true; }
        }
        catch (OperationCanceledException) { Status = string.Empty; }
        finally { IsChecking = false; NotifyState(); }
    }

    [ObservableProperty] private string _promptStatus = string.Empty;

    [ObservableProperty] private string _status = string.Empty;

    /// <summary>Si se busca al arrancar; se guarda en <c>buscarActualizaciones</c>.</summary>
    [ObservableProperty] private bool _checkAtStartup = AppPreferences.Get("buscarActualizaciones") != "no";

    partial void OnCheckAtStartupChanged(bool value)
        => AppPreferences.Set("buscarActualizaciones", value ? "si" : "no");
}
