using System.Globalization;
using Oracle.ManagedDataAccess.Client;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Oracle;

/// <summary>
/// Arma la cadena de conexión desde los campos del formulario y abre las conexiones con el
/// driver administrado (sin cliente de Oracle instalado).
/// </summary>
internal static class OracleConnectionFactory
{
    public static string BuildConnectionString(ConnectionSettings s)
    {
        // A raw ConnectionString wins outright, and the other fields are then neither read nor
        // checked.
        if (s.Get(ConnectionSettings.ConnectionStringKey) is { } raw) return raw;

        string host = s.Require("host", "Servidor");
        // NumberStyles.None accepts digits only, so "+1521" throws FormatException.
        int port = int.Parse(s.Get("port") ?? "1521", NumberStyles.None, CultureInfo.InvariantCulture);
        string service = s.Require("service", "Servicio o SID");
        // Only "sid" picks a SID; anything else is a service name.
        string connectData = string.Equals(s.Get("connectBy"), "sid", StringComparison.OrdinalIgnoreCase)
            ? $"(SID={service})"
            : $"(SERVICE_NAME={service})";

        var builder = new OracleConnectionStringBuilder
        {
            DataSource = $"(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={host})(PORT={port}))(CONNECT_DATA={connectData}))",
            UserID = s.Require("user", "Usuario"),
            Password = s.Get("password") ?? string.Empty,
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// The owner read by default: the schema field, otherwise the connection user, in the form
    /// the data dictionary stores it (SCOTT for scott).
    /// </summary>
    public static string Schema(ConnectionSettings s) =>
        OracleNames.Normalize(s.Get("schema") ?? s.Get("user")
            ?? new OracleConnectionStringBuilder(BuildConnectionString(s)).UserID ?? string.Empty);

    public static async Task<OracleConnection> OpenAsync(ConnectionSettings s, CancellationToken ct)
    {
        var connection = new OracleConnection(BuildConnectionString(s));
        try
        {
            // On any failure, cancellation included, the connection is disposed before the
            // rethrow. On success the caller owns it.
            await connection.OpenAsync(ct);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>The leading number of the server version: "19.3.0.0.0" gives 19, and 0 when unreadable.</summary>
    public static int MajorVersion(OracleConnection connection)
    {
        string version = connection.ServerVersion ?? string.Empty;
        int dot = version.IndexOf('.', StringComparison.Ordinal);
        return int.TryParse(dot >= 0 ? version[..dot] : version, NumberStyles.None, CultureInfo.InvariantCulture, out int major) ? major : 0;
    }

    /// <summary>Explicación práctica de los errores más comunes; vacío cuando no hay nada que agregar.</summary>
    public static string Hint(OracleException ex) => ex.Number switch
    {
        1017 => "Usuario o contraseña incorrectos.",
        28000 => "La cuenta está bloqueada: pida al DBA que la desbloquee (ALTER USER … ACCOUNT UNLOCK).",
        12541 => "No hay un listener en ese servidor y puerto: verifique el servidor, el puerto (1521 por omisión) y que el listener esté activo.",
        12514 => "El listener no conoce ese nombre de servicio: verifíquelo, o pruebe identificando la base por SID.",
        12505 => "El listener no conoce ese SID: verifíquelo, o pruebe identificando la base por nombre de servicio.",
        12170 or 12535 => "El servidor no respondió a tiempo: verifique el servidor, el puerto y que un firewall no bloquee la conexión.",
        1031 or 1950 => "El usuario no tiene los permisos necesarios (crear tablas o usuarios, o cuota en el tablespace).",
        1400 => "Oracle guarda el texto vacío como NULL: use «Espacio» en «Textos vacíos en columnas NOT NULL», o permita NULL en esa columna.",
        12899 => "Un valor es más largo que la columna: amplíe la columna en el mapeo.",
        _ => string.Empty,
    };
}
