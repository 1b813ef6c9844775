using System;

namespace ValsaRo.Core;

/// <summary>Error esperado y describible para el usuario (conexión, esquema, conflicto…).</summary>
public sealed class MigrationException : Exception
{
    public MigrationException(string message) : base(message) { }

    public MigrationException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// Parameterless form still carries a generic message, so the exception never reaches the user
    /// with empty text.
    /// </summary>
    public MigrationException() : base("Error de migración.") { }
}
