using System;

namespace ValsaRo.Desktop.Services.Updates
{
    /// <summary>Qué ha ocurrido: el servicio caído, nada nuevo, una actualización, una obligatoria o una ya en marcha.</summary>
    public enum UpdateState { Unavailable, UpToDate, Available, Required, InProgress }

    /// <summary>El resultado de comprobar. Los detalles siguen en el log del proceso.</summary>
    public sealed record UpdateOutcome(
        UpdateState State,
        Version? Installed,
        UpdateInfo? Latest,
        string Message)
    {
        /// <summary>
        /// Required and InProgress count as having an update too, so callers that test only
        /// HasUpdate treat these states alike.
        /// </summary>
        public bool HasUpdate => State is UpdateState.Available or UpdateState.Required or UpdateState.InProgress;

        /// <summary>La versión de la oferta, o vacío si no la hay.</summary>
        public string Version => Latest?.Version ?? string.Empty;
    }
}
