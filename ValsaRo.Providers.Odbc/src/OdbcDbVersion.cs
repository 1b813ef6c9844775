using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;

namespace ValsaRo.Providers.Odbc;

/// <summary>Producto y versión del motor tal como los informa el driver (<c>SQL_DBMS_NAME</c>, <c>SQL_DBMS_VER</c>).</summary>
/// <param name="Summary">Nombre del producto y versión completa, p. ej. <c>Zen 15.00.0034</c>.</param>
/// <param name="Major">Primer número de la versión, o 0 si el driver no lo informa.</param>
/// <param name="Minor">Segundo número de la versión, o 0 si el driver no lo informa.</param>
public sealed record OdbcDbVersion(string Summary, int Major, int Minor)
{
    /// <summary>Lee el producto y la versión de una conexión abierta.</summary>
    public static OdbcDbVersion Of(OdbcConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // SQL_DBMS_VER has the form ##.##.####; a part that does not parse counts as 0.
        string raw = connection.ServerVersion;
        string[] parts = raw.Split('.');
        int Part(int i) => parts.Length > i && int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0;

        using DataTable info = connection.GetSchema(DbMetaDataCollectionNames.DataSourceInformation);
        string product = info.Rows.Count > 0 && info.Rows[0][DbMetaDataColumnNames.DataSourceProductName] is string name && name.Length > 0
            ? name
            : connection.Driver;

        return new OdbcDbVersion($"{product} {raw}".Trim(), Part(0), Part(1));
    }
}
