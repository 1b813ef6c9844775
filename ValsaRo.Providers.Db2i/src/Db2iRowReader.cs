using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Text;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Providers.Db2Common;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Db2i;

/// <summary>
/// Reads a table's columns as .NET values, normalizing what the IBM i driver returns.
/// </summary>
/// <remarks>
/// Each column gets a <see cref="ColumnPlan"/>: character data declared <c>FOR BIT DATA</c> is decoded with the
/// configured CCSID, padded character values can be trimmed, <c>0001-01-01</c> dates can be read as NULL and packed or
/// zoned decimals can be read as hex and decoded here, all as set in <see cref="Db2iOptions"/>.
/// </remarks>
internal sealed class Db2iRowReader(ConnectionSettings settings, Db2Dialect dialect) : IRowReader
{
    static readonly DateTime EmptyDate = new(1, 1, 1);

    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);

        var options = Db2iOptions.From(settings);
        var plan = t.Columns.Select(c => ColumnPlan.For(c, options)).ToArray();
        // The encoding is looked up only when at least one column decodes bit data, so tables
        // without such columns never touch the CCSID.
        var encoding = plan.Any(p => p.Decode) ? Ccsid.GetEncoding(options.Ccsid) : null;

        var connection = await OdbcSupport.OpenAsync(Db2iConnectionFactory.BuildConnectionString(settings), ct);

        try
        {
            var command = connection.CreateCommand();

            command.CommandText = BuildSelect(t, plan, where);
            // Zero means no command timeout, so long reads of large tables are not cut off.
            command.CommandTimeout = 0;

            // CloseConnection hands the connection to the reader, so disposing the returned reader
            // also closes the connection.
            var inner = await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct);

            // Reported field types follow the transform: decoded bit data reads as string, and raw
            // decimals as decimal even though the query returns hex text.
            return new RowTransformingDataReader(inner,
                (i, value) => Transform(plan[i], value, encoding, options),
                (i, type) => plan[i].Decode ? typeof(string) : plan[i].RawDecimal ? typeof(decimal) : type);
        }
        catch
        {
            // Until the reader is returned, nothing else owns the connection, so a failed command
            // must close it here.
            await connection.DisposeAsync();

            throw;
        }
    }

    /// <summary>
    /// Builds the read statement, wrapping each column in the one conversion it needs.
    /// </summary>
    internal string BuildSelect(TableModel t, IReadOnlyList<ColumnPlan> plan, string? where)
    {
        var columns = string.Join(", ", t.Columns.Select(ColumnExpression));
        var sql = $"SELECT {columns} FROM {dialect.QuoteIdentifier(t.Schema)}.{dialect.QuoteIdentifier(t.Name)}";

        if (!string.IsNullOrWhiteSpace(where))
        {
            sql += " WHERE " + where;
        }

        return sql + " FOR READ ONLY";

        string ColumnExpression(ColumnModel c, int i)
        {
            var name = dialect.QuoteIdentifier(c.Name);

            if (plan[i].RawDecimal)
            {
                // HEX returns the stored bytes as text for Transform to decode, and the alias
                // keeps the original column name.
                return $"HEX({name}) AS {name}";
            }

            // These types are converted on the server into forms the driver returns, each aliased
            // back to its column name.
            return Db2iTypeMapper.BaseType(c.SourceNativeType.ToUpperInvariant()) switch
            {
                "DECFLOAT" => $"CAST({name} AS DOUBLE) AS {name}",
                "XML" => $"XMLSERIALIZE({name} AS CLOB(1G)) AS {name}",
                "DATALINK" => $"DLURLCOMPLETE({name}) AS {name}",
                _ => name
            };
        }
    }

    /// <summary>
    /// Converts one column's value from the driver's representation to the destination's.
    /// </summary>
    internal static object Transform(ColumnPlan plan, object value, Encoding? encoding, Db2iOptions options)
    {
        if (plan.RawDecimal)
        {
            var hex = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            var bytes = Db2Decimal.FromHex(hex);

            if (bytes is null)
            {
                // Hex that yields no bytes becomes NULL rather than failing the row.
                return DBNull.Value;
            }

            // NUMERIC columns are zoned and DECIMAL columns packed; Scale places the decimal
            // point, so packed hex 12345C with scale 2 reads as 123.45.
            var decoded = plan.Zoned
                ? Db2Decimal.TryDecodeZoned(bytes, plan.Scale, out var z)
                : Db2Decimal.TryDecodePacked(bytes, plan.Scale, out z);

            return decoded ? z : DBNull.Value;
        }

        // Decoding runs before trimming so that bit data decoded to a string is trimmed too.
        if (plan.Decode && value is byte[] buffer && encoding is not null)
        {
            value = encoding.GetString(buffer);
        }

        if (plan.Trim && value is string text)
        {
            // Only trailing blanks are removed; leading spaces are data.
            return text.TrimEnd(' ');
        }

        // Only the date part is compared, so 0001-01-01 with any time of day also becomes NULL.
        if (plan.ZeroDate && value is DateTime date && date.Date == EmptyDate)
        {
            return DBNull.Value;
        }

        return value;
    }

    /// <summary>
    /// What a column needs reading and decoding, decided once per column rather than once per value.
    /// </summary>
    internal sealed record ColumnPlan(
        bool Decode,
        bool Trim,
        bool ZeroDate,
        bool RawDecimal,
        bool Zoned,
        int Scale)
    {
        public static ColumnPlan For(ColumnModel c, Db2iOptions options)
        {
            var upper = c.SourceNativeType.ToUpperInvariant();
            var baseType = Db2iTypeMapper.BaseType(upper);

            var bitData = upper.Contains("FOR BIT DATA", StringComparison.Ordinal);
            var blob = c.Type is CanonicalType.FixedString or CanonicalType.String or CanonicalType.Text;

            return new ColumnPlan(
                Decode: bitData && options.Convert65535 && blob,
                Trim: options.TrimChar && c.Type == CanonicalType.FixedString,
                ZeroDate: options.ZeroDateAsNull && c.Type is CanonicalType.Date or CanonicalType.DateTime,
                RawDecimal: options.RawDecimal && (baseType is "DECIMAL" or "NUMERIC") && c.Type == CanonicalType.Decimal,
                Zoned: baseType == "NUMERIC",
                Scale: c.Scale ?? 0);
        }
    }
}
