namespace ValsaRo.Abstractions.Helpers;

using System.Data;
using System.Data.Common;

/// <summary>
/// Maps a canonical column to an ADO.NET <see cref="DbType"/> and applies it to a provider
/// parameter. Setting the type explicitly removes the per-row type inference the ADO.NET
/// providers otherwise run over every value (which dominates bulk-write CPU), and for PostgreSQL
/// it sends parameters as text so the server casts them to the column type (https://github.com/npgsql/npgsql/issues/4624).
/// </summary>
public static class ParameterTyping
{
    /// <summary>
    /// LOB columns return before any DbType is set. Decimals also get precision clamped to 1..63
    /// and scale clamped to 0..precision.
    /// </summary>
    public static void Configure(DbParameter parameter, ColumnModel column, bool booleanAsInt16 = false, bool dateTimeAsText = false)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        ArgumentNullException.ThrowIfNull(column);
        if (IsLargeObject(column))
            return; // leave LOB parameters with the provider's default inference

        parameter.DbType = DbTypeFor(column, booleanAsInt16, dateTimeAsText);
        if (column.Type == CanonicalType.Decimal)
        {
            // A missing precision becomes 18 and a missing scale becomes 0. For example, Precision
            // 80 with Scale 100 binds as 63 and 63.
            int precision = Math.Clamp(column.Precision ?? 18, 1, 63);
            parameter.Precision = (byte)precision;
            parameter.Scale = (byte)Math.Clamp(column.Scale ?? 0, 0, precision);
        }
    }

    /// <summary>True for large-object columns — bound as text over strings of arbitrary length,
    /// or as <c>NpgsqlDbType.Jsonb</c>. <see cref="Configure"/> skips these: setting an explicit
    /// DbType on a Npgsql server-prepared statement freezes its parameter type and Jsonb then fails
    /// with "42P08: could not determine data type of parameter". See https://github.com/npgsql/npgsql/issues/4624.</summary>
    public static bool IsLargeObject(ColumnModel column)
    {
        ArgumentNullException.ThrowIfNull(column);
        // A String, FixedString or Binary column whose Length is null, zero, negative or above
        // 4000 counts as a LOB. Length 4000 does not; 4001 does.
        return column.Type switch
        {
            CanonicalType.Text or CanonicalType.Json or CanonicalType.Xml => true,
            CanonicalType.String or CanonicalType.FixedString or CanonicalType.Binary => column.Length is not (> 0 and <= 4000),
            _ => false,
        };
    }

    /// <summary>
    /// Guid, Text, String, FixedString, Json and Xml all fall through to DbType.String. The two
    /// flags swap Boolean to Int16, and both date/time kinds to String.
    /// </summary>
    public static DbType DbTypeFor(ColumnModel column, bool booleanAsInt16 = false, bool dateTimeAsText = false)
    {
        ArgumentNullException.ThrowIfNull(column);
        return column.Type switch
        {
            CanonicalType.Boolean => booleanAsInt16 ? DbType.Int16 : DbType.Boolean,
            CanonicalType.Int16 => DbType.Int16,
            CanonicalType.Int32 => DbType.Int32,
            CanonicalType.Int64 => DbType.Int64,
            CanonicalType.Decimal => DbType.Decimal,
            CanonicalType.Single => DbType.Single,
            CanonicalType.Double => DbType.Double,
            CanonicalType.Date => DbType.Date,
            CanonicalType.Time => DbType.Time,
            CanonicalType.DateTime or CanonicalType.DateTimeOffset => dateTimeAsText ? DbType.String : DbType.DateTime,
            CanonicalType.Binary => DbType.Binary,
            _ => DbType.String,
        };
    }
}
