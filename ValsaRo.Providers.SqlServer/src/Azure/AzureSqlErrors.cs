using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace ValsaRo.Providers.SqlServer.Azure;

/// <summary>
/// What a failure against Azure SQL means on this provider's terms: which ones a
/// retry can cure, which ones are the platform refusing this client, and what to
/// ask of the DBA when the firewall is the cause.
/// </summary>
internal static partial class AzureSqlErrors
{
    /// <summary>Refused by the server firewall: the client IP has no rule yet.</summary>
    public const int Firewall = 40615;

    /// <summary>The database behind the server is not available.</summary>
    public const int NotAvailable = 40613;

    /// <summary>
    /// The numbers of a failure: the exception's own number plus the numbers of
    /// every error it carries, without repeats.
    /// </summary>
    public static IReadOnlyList<int> Numbers(SqlException ex) =>
        ex.Errors.Count == 0
            ? [ex.Number]
            : [.. ex.Errors.Cast<SqlError>().Select(e => e.Number).Prepend(ex.Number).Distinct()];

    /// <summary>Whether a retry can cure the failure: one of its numbers is a transient error of the platform.</summary>
    public static bool IsTransient(IReadOnlyList<int> numbers) => numbers.Any(AzureSqlConnection.TransientErrors.Contains);

    /// <summary>Whether the target answered that it is busy, the only case that argues for a smaller batch.</summary>
    public static bool IsThrottling(IReadOnlyList<int> numbers) => numbers.Any(AzureSqlConnection.ThrottlingErrors.Contains);

    /// <summary>
    /// Whether this is a sign-in failure rather than a dead connection: the
    /// kind a DBA has to fix, and which a retry only spends time reporting.
    /// </summary>
    /// <remarks>
    /// Either TDS-level errors (<c>18456</c>, <c>40532</c>…) or the ADAL/MSAL wrap
    /// the driver gives an Entra failure, which carries no server number at all.
    /// </remarks>
    public static bool IsAuthentication(Exception ex)
    {
        // Checks every number the exception carries, not just the top-level one.
        if (ex is SqlException sql && Numbers(sql).Any(static n => n is 18452 or 18456 or 33155 or 40532))
        {
            return true;
        }

        // Recurses through inner exceptions, because the driver can wrap an Entra failure more
        // than once.
        return ex.Message.Contains("AADSTS", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Active Directory", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("access token", StringComparison.OrdinalIgnoreCase)
            || ex.GetType().FullName?.Contains("Msal", StringComparison.Ordinal) == true
            || ex.InnerException is { } inner && IsAuthentication(inner);
    }

    /// <summary>
    /// The client IP the server named, straight from the message of error 40615
    /// ("…from that IP address 'x.x.x.x' …"). Other errors do not name one.
    /// </summary>
    public static string? FirewallIp(string message)
    {
        // The first pattern also accepts the characters of IPv6 addresses. The fallback finds only
        // IPv4 addresses.
        var match = IpAfterAddress().Match(message);
        if (!match.Success)
        {
            // Otherwise, any IPv4 address in the message.
            match = AnyIpv4().Match(message);
        }

        // In both patterns, group 1 is the address without its surrounding quotes.
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The next batch after a throttle: halved, but never below a thousand rows,
    /// below which the round trips dominate the copy rather than relieve it.
    /// </summary>
    public static int ReducedBatch(int current) => Math.Max(thousand, current / 2);

    /// <summary>
    /// How long to wait before retry number <paramref name="attempt"/> (1-based):
    /// two seconds doubling up to half a minute.
    /// </summary>
    public static TimeSpan Backoff(int attempt) =>
        TimeSpan.FromMilliseconds(Math.Min(thirtyThousand, baseMilliseconds * Math.Pow(2, Math.Max(0, attempt - 1))));

    /// <summary>
    /// The floor of ReducedBatch: 5000 becomes 2500, 1500 becomes 1000, and anything at or below
    /// 2001 becomes 1000.
    /// </summary>
    private const int thousand = 1_000;
    /// <summary>
    /// Backoff treats an attempt of 0 or below like 1, so it never waits less than two seconds.
    /// </summary>
    private const int baseMilliseconds = 2_000;
    private const int thirtyThousand = 30_000;

    [GeneratedRegex(@"IP address '([0-9A-Fa-f:.]+)'", RegexOptions.IgnoreCase)]
    private static partial Regex IpAfterAddress();

    [GeneratedRegex(@"\b((?:\d{1,3}\.){3}\d{1,3})\b")]
    private static partial Regex AnyIpv4();
}
