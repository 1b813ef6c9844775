using System;
using Microsoft.Extensions.Logging;

namespace ValsaRo.Desktop.Services
{
    /// <summary>Un proveedor de ILogger que reenvía cada mensaje a un evento. Lo usa la
    /// pantalla de migración para mostrar el progreso en tiempo real sin atarse a Serilog.</summary>
    public sealed class UiLogHub : ILoggerProvider
    {
        public event Action<LogLevel, string>? Message;

        /// <summary>
        /// The category is ignored, so every logger feeds the same event.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => new HubLogger(this);

        public void Dispose() { }

        private sealed class HubLogger : ILogger
        {
            private readonly UiLogHub _hub;
            public HubLogger(UiLogHub hub) => _hub = hub;

            // Sin pila de ámbitos: en el escritorio no hay petición que etiquetar.
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Trace and Debug never reach the event.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                                     Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;
                // With no subscribers, ?.Invoke skips evaluating its arguments, so the formatter
                // never runs. Handlers run synchronously on the thread that logs.
                _hub.Message?.Invoke(logLevel, formatter(state, exception));
            }
        }
    }
}
