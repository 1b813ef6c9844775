// Stand-in for the maker's licence client Dravonix.Licencias.Cliente, which is not available
// here: only the members ValsaRo's desktop calls. States are built only inside this assembly, and
// it builds none that LicenseGuard lets through.
namespace Dravonix.Licencias.Cliente;

public enum LicenseStatus
{
    Unactivated,
    Trial,
    Active,
    ValidUnchecked,
    OfflineGraceExpired,
    TrialEnded,
    Revoked,
    UnrecoverableError,
}

/// <summary>A message by key, for the host to translate; <see cref="Fill"/> puts the argument in {0}.</summary>
public sealed record LicenseText(string Key, string? Argument = null)
{
    public string Fill(string template)
        => Argument is null ? template : string.Format(System.Globalization.CultureInfo.CurrentCulture, template, Argument);
}

/// <summary>The signed licence's dates.</summary>
public sealed record LicensePayload(DateTimeOffset? Emi, DateTimeOffset? Exp);

/// <summary>The licence of this machine as last resolved.</summary>
public sealed record LicenseState
{
    internal LicenseState(LicenseStatus status, LicenseText? text = null)
    {
        Status = status;
        Text = text;
    }

    /// <summary>No licence on this machine.</summary>
    public static LicenseState None { get; } = new(LicenseStatus.Unactivated);

    public LicenseStatus Status { get; }
    public DateTimeOffset? ExpiresUtc { get; }
    public LicensePayload? Payload { get; }
    public bool IsTrial { get; }
    public string Holder { get; } = string.Empty;
    public int MaxActivations { get; }
    public int ActiveDevices { get; }

    /// <summary>The last answer's message, by key; null when there is none.</summary>
    public LicenseText? Text { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>Whole days until expiry, or null without an expiry date.</summary>
    public int? DaysLeft(DateTimeOffset now)
        => ExpiresUtc is { } exp ? Math.Max(0, (int)Math.Ceiling((exp - now).TotalDays)) : null;
}

/// <summary>Whether a state lets the program work.</summary>
public static class LicenseGuard
{
    public static bool CanOpenSession(LicenseState state)
        => state.Status is LicenseStatus.Active or LicenseStatus.Trial or LicenseStatus.ValidUnchecked;

    /// <summary>Why the program is blocked, or null when it is not.</summary>
    public static LicenseText? Reason(LicenseState state) => state.Status switch
    {
        LicenseStatus.Unactivated => new LicenseText("LicReasonNotActivated"),
        LicenseStatus.OfflineGraceExpired => new LicenseText("LicReasonOverdue"),
        LicenseStatus.TrialEnded => new LicenseText("LicReasonExpired"),
        LicenseStatus.Revoked => new LicenseText("LicReasonRevoked"),
        LicenseStatus.UnrecoverableError => new LicenseText("LicReasonInvalid"),
        _ => null,
    };

    /// <summary>A trial with a week or less left.</summary>
    public static bool ShouldWarn(LicenseState state, DateTimeOffset now, LicenseOptions options)
        => state.Status == LicenseStatus.Trial && state.DaysLeft(now) is <= 7;
}
