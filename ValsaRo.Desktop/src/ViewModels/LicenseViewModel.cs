/*
 * Shows the licence state in an Avalonia view and runs licence actions through a LicenseManager.
 * The constructor reads the stored state once. After that, every change goes through the State
 * property, whose change notification also raises all the display properties derived from it.
 * Commands check the form fields and then call RunAsync. RunAsync allows one operation at a time
 * through IsBusy, replaces State with the manager's result and writes a localised Status message.
 * The key properties read the manager rather than State, so RunAsync raises them again after every
 * operation, even one that failed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Desktop.Services;
using ValsaRo.Desktop.Services.Licensing;
using Dravonix.Licencias.Cliente;
using Serilog;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Estado y acciones de la licencia, vistos por el usuario. La validación la hacen
/// LicenseManager y LicenseGuard; aquí solo se compone lo que se muestra.
/// </summary>
public sealed partial class LicenseViewModel : LocalizedObject
{
    /// <summary>
    /// Fixed Spanish (El Salvador) culture, so day counts and the dd/MM/yyyy expiry are formatted
    /// the same way whatever the interface language is.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-SV");
    private readonly LicenseManager _manager;

    /// <param name="manager">Inyectable para pruebas; si no se da, lo crea AppLicense.</param>
    public LicenseViewModel(LicenseManager? manager = null)
    {
        // Resolve turns read and parse failures into LicenseState.None, so a missing or damaged
        // licence file does not stop the view from being built.
        _manager = manager ?? AppLicense.CreateManager();
        State = Resolve();
    }

    // ─── Estado y lo que la app puede usar ─────────────────────────────────
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Changing visibility refreshes the masked or plain key and the Show/Hide button label
    /// together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShownKey), nameof(ShowKeyLabel))]
    private bool _isKeyVisible;

    /// <summary>
    /// Every property computed from State is listed here, so assigning State is enough to refresh
    /// the whole view; a new derived property must be added to this list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusBrush), nameof(CanUse), nameof(Holder),
        nameof(Expiry), nameof(Devices), nameof(NeedsTrial), nameof(IsTrial), nameof(IsPerpetual),
        nameof(TrialDaysText), nameof(TrialDayText), nameof(TrialProgress), nameof(HasWarning),
        nameof(WarnText), nameof(ActiveKey), nameof(HasKey), nameof(ShownKey),
        nameof(BlockedReason), nameof(IsBlocked), nameof(IsNotActivated), nameof(IsBlockedError),
        nameof(SidebarTitle), nameof(SidebarDetail))]
    private LicenseState _state = LicenseState.None;
    [ObservableProperty] private string _status = string.Empty;

    // Datos que usa el usuario para activar o pedir el trial, propios de esta ventana.
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _company = string.Empty;
    [ObservableProperty] private string _key = string.Empty;

    /// <summary>
    /// IsBlocked and IsBlockedError separate the Unactivated case from every other status that
    /// LicenseGuard refuses.
    /// </summary>
    public bool CanUse => LicenseGuard.CanOpenSession(State);
    public bool IsBlocked => !CanUse;
    public bool IsNotActivated => State.Status == LicenseStatus.Unactivated;
    public bool IsBlockedError => IsBlocked && !IsNotActivated;
    public string BlockedReason => LicenseGuard.Reason(State) is { } reason ? AppLicense.Text(reason) : string.Empty;
    /// <summary>
    /// An unrecoverable error offers the trial too, the same as a machine that was never activated.
    /// </summary>
    public bool NeedsTrial => State.Status is LicenseStatus.Unactivated or LicenseStatus.UnrecoverableError;
    public bool IsTrial => State.Status == LicenseStatus.Trial;
    /// <summary>
    /// Only Active counts as perpetual here, although SidebarTitle also calls a ValidUnchecked
    /// licence with no expiry perpetual.
    /// </summary>
    public bool IsPerpetual => State.Status == LicenseStatus.Active && State.ExpiresUtc is null;
    public string Fingerprint => _manager.Fingerprint;
    public string ActiveKey => _manager.Key;
    public bool HasKey => ActiveKey.Length > 0;
    public string ShownKey => HasKey ? (IsKeyVisible ? ActiveKey : Mask(ActiveKey)) : string.Empty;
    public string ShowKeyLabel => IsKeyVisible ? L.T("Ocultar") : L.T("Mostrar");

    // ─── Plazos ─────────────────────────────────────────────────────────────
    private int? Days => State.DaysLeft(_manager.Now);

    /// <summary>
    /// A null day count is shown as 0 days.
    /// </summary>
    public string TrialDaysText =>
        Days == 1 ? L.T("Queda 1 día de prueba") : string.Format(Es, L.T("Quedan {0} días de prueba"), Days ?? 0);

    /// <summary>
    /// Plan length in whole days from Emi to Exp, rounded and never below 1; Exp 30.4 days after
    /// Emi gives 30.
    /// </summary>
    private int? PlanDays => State.Payload is { Emi: { } from, Exp: { } to }
        ? Math.Max(1, (int)Math.Round((to - from).TotalDays))
        : null;

    /// <summary>
    /// Day number counted from 1 and clamped to the plan: 2.5 days after Emi gives floor(2.5)+1 =
    /// 3; a time before Emi gives 1, and a time after the end gives the total.
    /// </summary>
    private int? CurrentDay => State.Payload is { Emi: { } from } && PlanDays is { } total
        ? Math.Clamp((int)Math.Floor((_manager.Now - from).TotalDays) + 1, 1, total)
        : null;

    public string TrialDayText => PlanDays is { } total && CurrentDay is { } current
        ? string.Format(Es, L.T("Día {0} de {1}"), current, total)
        : string.Empty;

    /// <summary>
    /// Percentage through the plan: day 3 of 30 gives 10.0; it is 0 when either value is unknown.
    /// </summary>
    public double TrialProgress => PlanDays is { } total && CurrentDay is { } current
        ? Math.Clamp(current * 100d / total, 0, 100)
        : 0;

    /// <summary>
    /// The first Trial arm applies only when a day count exists; the bare Trial arm covers a null
    /// count. TrialEnded uses the stored trial flag to tell an ended trial from an expired licence.
    /// </summary>
    public string StatusText => State.Status switch
    {
        LicenseStatus.Active => State.ExpiresUtc is null ? L.T("Licencia perpetua activa") : L.T("Licencia activa"),
        LicenseStatus.Trial when Days is { } days => days == 1
            ? L.T("Prueba gratuita · queda 1 día")
            : string.Format(Es, L.T("Prueba gratuita · quedan {0} días"), days),
        LicenseStatus.Trial  => L.T("Prueba gratuita"),
        LicenseStatus.ValidUnchecked => L.T("Activa · conviene conectar para revalidar"),
        LicenseStatus.OfflineGraceExpired => L.T("Sin revalidar · conéctate para seguir usándola"),
        LicenseStatus.TrialEnded => IsTrialStored ? L.T("La prueba gratuita terminó") : L.T("Licencia vencida"),
        LicenseStatus.Revoked => L.T("Licencia revocada o suspendida"),
        LicenseStatus.UnrecoverableError => L.T("La licencia de este equipo no es válida"),
        _ => L.T("Sin licencia")
    };

    private bool IsTrialStored => State.IsTrial;

    /// <summary>
    /// A new brush is parsed on every read. Trial shares the ValidUnchecked brush once HasWarning
    /// is true.
    /// </summary>
    public IBrush StatusBrush => State.Status switch
    {
        LicenseStatus.Active => Brush("#16A34A"),
        LicenseStatus.Trial  => HasWarning ? Brush("#D97706") : Brush("#16A34A"),
        LicenseStatus.ValidUnchecked => Brush("#D97706"),
        _ => Brush("#DC2626")
    };

    public string Holder => State.Holder;

    /// <summary>
    /// With no expiry, the perpetual text appears only when a payload exists; with no payload at
    /// all, the field is empty.
    /// </summary>
    public string Expiry => State.ExpiresUtc is { } exp
        ? exp.ToLocalTime().ToString("dd/MM/yyyy", Es)
        : State.Payload is not null ? L.T("No vence (perpetua)") : string.Empty;

    /// <summary>
    /// A MaxActivations of zero or less hides the device count.
    /// </summary>
    public string Devices => State.MaxActivations > 0
        ? string.Format(Es, L.T("{0} de {1}"), State.ActiveDevices, State.MaxActivations)
        : string.Empty;

    /// <summary>Queda poco tiempo y conviene avisarlo.</summary>
    public bool HasWarning => LicenseGuard.ShouldWarn(State, _manager.Now, AppLicense.Options);
    /// <summary>
    /// Both the warning and a known day count are needed; otherwise the text is empty.
    /// </summary>
    public string WarnText => HasWarning && Days is { } d
        ? (d == 1 ? L.T("Prueba: 1 día") : string.Format(Es, L.T("Prueba: {0} días"), d))
        : string.Empty;

    // ─── Lo que muestra la barra lateral ────────────────────────────────────
    public string SidebarTitle => State.Status switch
    {
        LicenseStatus.Active or LicenseStatus.ValidUnchecked =>
            State.ExpiresUtc is null ? L.T("Licencia perpetua") : L.T("Licencia activa"),
        LicenseStatus.Trial => L.T("Versión de prueba"),
        LicenseStatus.Unactivated => L.T("Sin licencia"),
        _ => L.T("Licencia no válida")
    };

    /// <summary>
    /// Active and ValidUnchecked show the holder, or a generic text when the holder is empty.
    /// </summary>
    public string SidebarDetail => State.Status switch
    {
        LicenseStatus.Trial  => TrialDaysText,
        LicenseStatus.Active or LicenseStatus.ValidUnchecked =>
            string.IsNullOrEmpty(Holder) ? L.T("Activa en este equipo") : Holder,
        LicenseStatus.Unactivated => L.T("Empieza la prueba de 30 días"),
        _ => L.T("Pulsa aquí para activar tu licencia")
    };

    // ─── Acciones ───────────────────────────────────────────────────────────
    [RelayCommand]
    private void ToggleKey() => IsKeyVisible = !IsKeyVisible;

    [RelayCommand]
    private void Buy() => Branding.Open("https://www.vendor.example/Productos/migrator");

    /// <summary>
    /// Vuelve a leer la licencia y, si hace falta, revalida en segundo plano sin mostrar mensajes.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Silent revalidation leaves Status untouched. If another operation is running, RunAsync
        // returns at once and the revalidation is skipped.
        State = Resolve();
        if (_manager.ShouldRevalidate(State))
        {
            await RunAsync(token => _manager.RevalidateAsync(token), quiet: true);
        }
    }

    [RelayCommand]
    private async Task StartTrialAsync()
    {
        // Company is optional; all three values are trimmed before they reach the manager.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Name))
        {
            Status = L.T("Para empezar la prueba hacen falta el correo y el nombre.");
            return;
        }

        await RunAsync(token => _manager.StartTrialAsync(Email.Trim(), Name.Trim(), Company.Trim(), token));
        // This runs after success or failure alike, so the key is unmasked only if the manager now
        // holds one, such as a newly issued trial key.
        IsKeyVisible = HasKey;
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // The key is checked before the holder data, so only one message shows at a time.
        if (string.IsNullOrWhiteSpace(Key))
        {
            Status = L.T("Escribe la clave que recibiste por correo al comprar.");
            return;
        }
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Name))
        {
            Status = L.T("Para activar hacen falta el correo y el nombre del titular.");
            return;
        }

        await RunAsync(token => _manager.ActivateAsync(Key.Trim(), Email.Trim(), Name.Trim(), Company.Trim(), token));
    }

    [RelayCommand]
    private Task RevalidateAsync()
    {
        // With no stored key, a message is set and the manager is never called.
        if (!HasKey)
        {
            Status = L.T("No hay una licencia que revalidar en este equipo. Pide la prueba gratuita o activa la clave que compraste.");
            return Task.CompletedTask;
        }

        return RunAsync(token => _manager.RevalidateAsync(token));
    }

    /// <summary>
    /// Release has no precondition; any rejection comes back as a state or an exception through
    /// RunAsync.
    /// </summary>
    [RelayCommand]
    private Task ReleaseAsync() => RunAsync(token => _manager.ReleaseAsync(token));

    // ─── Internos ───────────────────────────────────────────────────────────
    private LicenseState Resolve()
    {
        try
        {
            return _manager.Resolve();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "No se pudo leer la licencia local");
            return LicenseState.None;
        }
    }

    private async Task RunAsync(Func<CancellationToken, Task<LicenseState>> operation, bool quiet = false)
    {
        // A call made while another is in progress is dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        if (!quiet)
        {
            Status = string.Empty;
        }

        try
        {
            // Operations get no cancellation token from here, so they run until the manager
            // finishes or throws.
            State = await operation(CancellationToken.None);
            // Message order: a localised State.Text first, then a non-empty State.Message, then a
            // generic confirmation when the licence is usable, and otherwise StatusText followed
            // by a period.
            var text = State.Text is not null
                ? AppLicense.Text(State.Text)
                : State.Message.Length > 0 ? State.Message : CanUse ? L.T("Licencia comprobada.") : StatusText + ".";
            if (!quiet)
            {
                Status = text;
            }
        }
        catch (Exception ex)
        {
            // On failure, State keeps its previous value. The error is logged even in quiet mode,
            // but only a non-quiet call shows it to the user.
            if (!quiet)
            {
                Status = L.F("No se pudo completar la operación: {0} ({1})", ex.Message, ex.GetType().Name);
            }

            Log.Warning(ex, "Operación de licencia fallida");
        }
        finally
        {
            // The key properties are raised here as well because a failed operation never assigns
            // State.
            IsBusy = false;
            OnPropertyChanged(nameof(ActiveKey));
            OnPropertyChanged(nameof(HasKey));
            OnPropertyChanged(nameof(ShownKey));
        }
    }

    private static IBrush Brush(string color) => SolidColorBrush.Parse(color);

    private static string Mask(string key)
    {
        // Keeps only the first and last dash-separated groups: "ABCD-1234-EFGH" becomes
        // "ABCD-••••-EFGH", and "A-BB-CCC-D" becomes "A-••-•••-D". A key with fewer than three
        // groups is masked in full.
        var parts = key.Split('-');
        if (parts.Length < 3)
        {
            return new string('•', key.Length);
        }

        for (var i = 1; i < parts.Length - 1; i++)
        {
            parts[i] = new string('•', parts[i].Length);
        }

        return string.Join('-', parts);
    }
}
