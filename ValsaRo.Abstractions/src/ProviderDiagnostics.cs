/*
 * Routes provider log messages to one settable global sink; when no sink is set, messages are
 * dropped.
 */
namespace ValsaRo.Abstractions;

public static class ProviderDiagnostics
{
    public static Action<ProviderLogLevel, string>? Sink { get; set; }

    public static void Info(string message) => Sink?.Invoke(ProviderLogLevel.Information, message);

    public static void Warn(string message) => Sink?.Invoke(ProviderLogLevel.Warning, message);
}
