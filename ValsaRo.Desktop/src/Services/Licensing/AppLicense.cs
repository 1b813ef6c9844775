using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Dravonix.Licencias.Cliente;
using ValsaRo.Core;

namespace ValsaRo.Desktop.Services.Licensing;

/// <summary>
/// Glue entre el cliente de licenciamiento (<see cref="Dravonix.Licencias.Cliente"/>)
/// y esta aplicación: el código del producto en el catálogo, la versión que se informa en cada solicitud y
/// el almacenamiento de la licencia bajo el directorio de datos del usuario.
/// </summary>
public static class AppLicense
{
    /// <summary>Código de producto, tal como aparece en el catálogo del servidor.</summary>
    public const string SoftwareCode = "ORIONMIG";

    /// <summary>
    /// Gestor envolviendo el estado de este usuario/equipo: <c>licencia.json</c> bajo el directorio
    /// de datos, los secretos protegidos en un archivo aparte, el cliente del servidor y la huella
    /// del equipo.
    /// </summary>
    public static LicenseManager CreateManager()
        => new(Options,
            new LicenseStore(Path.Combine(AppPaths.DataDirectory, "licencia.json"), new ProtectedSecretStore()),
            new LicenseClient(Options, null),
            new PortableMachineFingerprint(),
            null);

    /// <summary>
    /// Versión de la aplicación: el primer valor (sin el <c>+metadatos</c>) del atributo
    /// <see cref="AssemblyInformationalVersionAttribute"/>; si no, la del ensamblado.
    /// </summary>
    public static Version InstalledVersion()
        => Version.TryParse(typeof(AppLicense).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?.Split('+')[0], out var v) ? v : typeof(AppLicense).Assembly.GetName().Version ?? new(1, 0, 0);

    /// <summary>
    /// Texto listo para mostrar al usuario, traducido según la clave del mensaje;
    /// una clave desconocida se devuelve tal cual.
    /// </summary>
    public static string Text(LicenseText text)
    {
        // The translated template, not the key, is what Fill receives, so an unknown key is itself
        // used as the template for Fill.
        ArgumentNullException.ThrowIfNull(text);
        var s = text.Key switch
        {
            "LicReasonNotActivated" => L.T("Este equipo todavía no tiene licencia. Pide abajo la prueba gratuita de 30 días o activa la clave de la licencia que compraste."),
            "LicReasonOverdue" => L.T("Hace demasiado tiempo que no se revalida la licencia. Conéctate a internet y pulsa \"Revalidar ahora\"."),
            "LicReasonExpired" => L.T("La licencia venció. Para seguir migrando, compra la licencia perpetua y activa la clave."),
            "LicReasonRevoked" => L.T("La licencia está revocada o suspendida. Contacta a Dravonix Software Consulting."),
            "LicReasonInvalid" => L.T("La licencia de este equipo no es válida. Vuelve a activarla con tu clave."),
            "LicNoServer" => L.T("No hay dirección de servidor de licencias configurada en esta copia del programa."),
            "LicNoContact" => L.T("No se pudo contactar con el servidor de licencias: {0}"),
            "LicNoAnswer" => L.T("El servidor de licencias no contestó a tiempo."),
            "LicTooMany" => L.T("Demasiados intentos. Espera un minuto antes de volver a probar."),
            "LicUnreadable" => L.T("El servidor de licencias contestó algo que no se entiende."),
            "LicHttpStatus" => L.T("El servidor de licencias respondió {0}."),
            _ => text.Key,
        };
        return text.Fill(s);
    }

    /// <summary>Opciones del cliente (código y versión).</summary>
    public static LicenseOptions Options { get; } = new()
    {
        SoftwareCode = SoftwareCode,
        Version = InstalledVersion().ToString(3),
        VersionMajor = InstalledVersion().Major,
    };

    /// <summary>
    /// Almacén de secretos protegidos con <see cref="CredentialProtector"/>: los secretos de la
    /// licencia no viven en claro en disco.
    /// </summary>
    private sealed class ProtectedSecretStore : ILicenseSecretStore
    {
        /// <summary>
        /// Resolved once, when the type is first used; later changes to the data directory do not
        /// move this file.
        /// </summary>
        private static readonly string FilePath = Path.Combine(AppPaths.DataDirectory, "licencia-secretos.json");
        private readonly CredentialProtector _protector = new(AppPaths.DataDirectory);

        /// <summary>
        /// Returns null when the name has no entry; a stored value is always the protected form and
        /// is unprotected here.
        /// </summary>
        public string? Read(string name)
            => Load().TryGetValue(name, out var sealedValue) ? _protector.Unprotect(sealedValue) : null;

        public void Write(string name, string? value)
        {
            // Each write reloads the whole file and rewrites it, so every other secret survives
            // the change to one name.
            var file = Load();
            // A null or empty value removes the entry instead of storing an empty secret, so a
            // later Read gives null.
            if (string.IsNullOrEmpty(value))
                file.Remove(name);
            else
                file[name] = _protector.Protect(value);
            // Makes the first write on a fresh profile succeed; it does nothing if the directory
            // already exists.
            Directory.CreateDirectory(AppPaths.DataDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(file));
        }

        private static Dictionary<string, string> Load()
        {
            // A missing, unreadable or malformed file counts as empty. The next Write then
            // replaces it, keeping only the secret written then.
            try
            {
                // A file holding the JSON literal null deserializes to null and is turned into an
                // empty dictionary.
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                return new();
            }
        }
    }
}
