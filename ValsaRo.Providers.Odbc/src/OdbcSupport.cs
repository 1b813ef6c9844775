using System.Data.Odbc;
using System.Globalization;
using System.Net.Sockets;

namespace ValsaRo.Providers.Odbc;

/// <summary>
/// Soporte compartido para los proveedores sobre ODBC (Foxpro, Access, Informix): apertura
/// de conexión, lectura de SQLSTATE e información para diagnosticar fallos de conexión.
/// </summary>
public static class OdbcSupport
{

     /// <summary>
     /// Abre una conexión ODBC con la cadena indicada, traduciendo la ausencia del administrador
     /// de drivers (<c>odbc32.dll</c>), habitual en Linux/macOS, en un mensaje orientado a la acción.
     /// El llamador envuelve este método en su propio contexto al reportar el error.
     /// </summary>
     public static async Task<OdbcConnection> OpenAsync(string connectionString, CancellationToken ct)
     {
          ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

          OdbcConnection? connection = null;
          try
          {
               connection = new OdbcConnection(connectionString);
               await connection.OpenAsync(ct);
               return connection;
          }
          catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException or EntryPointNotFoundException)
          {
               // The connection is null when the constructor itself threw. Otherwise it is
               // disposed here because the caller only receives it on success.
               if (connection is not null) await connection.DisposeAsync();
               throw new InvalidOperationException(
                    "No se encontró el administrador de drivers ODBC. En Linux instale unixODBC " +
                    "(Debian/Ubuntu: sudo apt install unixodbc; RHEL/Fedora: sudo dnf install unixODBC).", ex);
          }
          catch
          {
               // Any other failure, including cancellation, releases the connection and rethrows
               // with the original stack.
               if (connection is not null) await connection.DisposeAsync();
               throw;
          }
     }

     /// <summary>
     /// SQLSTATE del primer error devuelto por el driver (<c>IM002</c> o <c>IM003</c> indican
     /// driver no instalado). Vacío si el error no trae SQLSTATE.
     /// </summary>
     public static string SqlState(OdbcException ex)
     {
          ArgumentNullException.ThrowIfNull(ex);
          // Returns empty both when there are no errors and when the first error's SQLSTATE is
          // null.
          return ex.Errors.Count > 0 ? ex.Errors[0].SQLState ?? string.Empty : string.Empty;
     }

     /// <summary>
     /// Indica si el error ODBC corresponde a un error nativo concreto del motor. El filtro es
     /// por número exacto y no por SQLSTATE: drivers como Informix CLI reportan el mismo
     /// SQLSTATE (<c>S1000</c>) para todos sus errores nativos, de modo que un SQLSTATE distinto
     /// nunca basta para discriminarlos.
     /// </summary>
     public static bool HasNativeError(OdbcException ex, int nativeError)
     {
          ArgumentNullException.ThrowIfNull(ex);
          // Scans every reported error, not just the first.
          return ex.Errors.Cast<OdbcError>().Any(err => err.NativeError == nativeError);
     }

     /// <summary>
     /// Indica si el error corresponde a la ausencia del driver ODBC en el sistema. unixODBC
     /// informa un driver que no puede cargar con <c>01000</c> y el texto «Can't open lib».
     /// </summary>
     public static bool IsDriverMissing(OdbcException ex)
     {
          var sqlState = SqlState(ex);
          return sqlState == "IM002" || sqlState == "IM003"
               || (sqlState == "01000" && ex.Message.Contains("Can't open lib", StringComparison.OrdinalIgnoreCase));
     }

     /// <summary>
     /// Descripción completa de la excepción ODBC, recorriendo todos los errores que informa el
     /// driver (son varios y de nivel progresivamente inferior) y eliminando los duplicados.
     /// </summary>
     public static string Describe(OdbcException ex)
     {
          ArgumentNullException.ThrowIfNull(ex);
          if (ex.Errors.Count == 0) return ex.Message;

          var sb = new System.Text.StringBuilder();
          var vistos = new HashSet<string>(StringComparer.Ordinal);
          foreach (OdbcError err in ex.Errors)
          {
               // Deduplication uses the combined text, so the same message under different
               // SQLSTATEs appears twice.
               var texto = $"[{err.SQLState}] {err.Message}".Trim();
               if (!vistos.Add(texto)) continue;
               sb.Append(sb.Length == 0 ? string.Empty : " ").Append(texto);
          }
          return sb.ToString();
     }

     /// <summary>
     /// Comprueba si se alcanza TCP en <c>host:port</c>, con tiempo límite. Sirve para distinguir
     /// la indisponibilidad de la red del rechazo propio del motor al autenticar. Devuelve
     /// <c>null</c> si la conexión prospera y un mensaje orientado a la acción en caso contrario.
     /// </summary>
     public static async Task<string?> CheckTcpAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
     {
          ArgumentException.ThrowIfNullOrWhiteSpace(host);

          using var tcp = new TcpClient();
          using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
          // The linked token fires on either the timeout or the caller's cancellation. A zero
          // timeout cancels at once.
          cts.CancelAfter(timeout);
          try
          {
               await tcp.ConnectAsync(host, port, cts.Token);
               return null;
          }
          catch (OperationCanceledException) when (!ct.IsCancellationRequested)
          {
               // The seconds are rounded to whole units, so a 0.4 s timeout prints "0 s".
               return string.Create(CultureInfo.InvariantCulture, $"El servidor {host} no respondió en el puerto {port} en {timeout.TotalSeconds:0} s. Revise la red, la VPN o el firewall.");
          }
          catch (SocketException ex)
          {
               // Refused connections and name-resolution failures come back as a message rather
               // than an exception. Other exception types still propagate.
               return string.Create(CultureInfo.InvariantCulture, $"No se pudo alcanzar {host}:{port} ({ex.SocketErrorCode}). Revise el nombre del servidor, la red o el firewall.");
          }
     }
}
