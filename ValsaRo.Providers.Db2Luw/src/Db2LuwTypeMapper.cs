/*
 * Translates column types in both directions between DB2 LUW declarations and the canonical
 * ColumnModel. ToCanonical reduces the native type text to a constructor name plus a FOR BIT DATA
 * flag. It takes length, precision and scale from the column metadata. ToNative chooses a DB2
 * declaration from canonical type, length and scale, and DecimalType clamps decimal sizes. The
 * mapping is lossy: a Boolean is written as SMALLINT and read back as Int16, and DECFLOAT reads as
 * Double. A round trip therefore does not always restore the source type.
 */
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Db2Luw;

/// <summary>
/// DB2 LUW type mapper. FOR BIT DATA columns map to binary, booleans are
/// written as SMALLINT, text lengths use CODEUNITS32 and TIMESTAMP keeps a
/// fractional precision of up to 12 digits.
/// </summary>
public sealed class Db2LuwTypeMapper : ITypeMapper
{
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);

        // The trimmed, uppercased text is also what the returned model keeps as its native type.
        var type = native.NativeType.Trim().ToUpperInvariant();
        var forBitData = type.Contains("FOR BIT DATA", StringComparison.Ordinal);
        // Zero or negative lengths become null. Lengths come from metadata, never from digits
        // inside the type text.
        var length = native.Length is > 0 ? native.Length : null;
        var paren = type.IndexOf('(', StringComparison.Ordinal);
        // The constructor is the text before '(' or, without parentheses, the text with " FOR BIT
        // DATA" removed. For example, "VARCHAR(20) FOR BIT DATA" gives "VARCHAR" and "CHAR FOR BIT
        // DATA" gives "CHAR", and both become Binary.
        var constructor = (paren >= 0 ? type[..paren] : type.Replace(" FOR BIT DATA", string.Empty, StringComparison.Ordinal)).Trim();

        // Unrecognised types fall back to Text. When unknown, DECIMAL scale defaults to 0 and
        // TIMESTAMP scale to 6, while TIME always gets 0.
        var (canonical, mappedLength, precision, scale) = constructor switch
        {
            "SMALLINT" => (CanonicalType.Int16, (int?)null, (int?)null, (int?)null),
            "INTEGER" => (CanonicalType.Int32, null, null, (int?)null),
            "BIGINT" => (CanonicalType.Int64, null, null, (int?)null),
            "DECIMAL" or "NUMERIC" => (CanonicalType.Decimal, null, native.Precision, native.Scale ?? 0),
            "DECFLOAT" => (CanonicalType.Double, null, null, (int?)null),
            "REAL" => (CanonicalType.Single, null, null, (int?)null),
            "DOUBLE" or "FLOAT" => (CanonicalType.Double, null, null, (int?)null),
            "CHAR" or "CHARACTER" => (forBitData ? CanonicalType.Binary : CanonicalType.FixedString, length, null, (int?)null),
            "VARCHAR" => (forBitData ? CanonicalType.Binary : CanonicalType.String, length, null, (int?)null),
            "LONG VARCHAR" => (forBitData ? CanonicalType.Binary : CanonicalType.Text, null, null, (int?)null),
            "GRAPHIC" => (CanonicalType.FixedString, length, null, (int?)null),
            "VARGRAPHIC" => (CanonicalType.String, length, null, (int?)null),
            "DBCLOB" or "CLOB" or "LONG VARGRAPHIC" => (CanonicalType.Text, null, null, (int?)null),
            "BINARY" or "VARBINARY" => (CanonicalType.Binary, length, null, (int?)null),
            "BLOB" => (CanonicalType.Binary, null, null, (int?)null),
            "DATE" => (CanonicalType.Date, null, null, (int?)null),
            "TIME" => (CanonicalType.Time, null, null, 0),
            "TIMESTAMP" => (CanonicalType.DateTime, null, null, native.Scale ?? 6),
            "BOOLEAN" => (CanonicalType.Boolean, null, null, (int?)null),
            "XML" => (CanonicalType.Xml, null, null, (int?)null),
            _ => (CanonicalType.Text, null, null, (int?)null),
        };

        return new ColumnModel(
            native.Name,
            canonical,
            mappedLength,
            precision,
            scale,
            native.Nullable,
            native.IsIdentity,
            native.DefaultExpression,
            type,
            native.Comment);
    }

    /// <summary>
    /// Any length outside a branch's range falls through to a large-object type, null or zero
    /// included. An unsized String therefore becomes CLOB(500M CODEUNITS32).
    /// </summary>
    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var inv = CultureInfo.InvariantCulture;

        // A FixedString of length 100 passes the CHAR limit of 63 and becomes VARCHAR(100
        // CODEUNITS32), while length 9000 becomes a CLOB. DateTimeOffset gets the same TIMESTAMP
        // as DateTime. Scale null gives TIMESTAMP(6) and 15 gives TIMESTAMP(12).
        return c.Type switch
        {
            CanonicalType.Boolean => "SMALLINT",
            CanonicalType.Int16 => "SMALLINT",
            CanonicalType.Int32 => "INTEGER",
            CanonicalType.Int64 => "BIGINT",
            CanonicalType.Decimal => DecimalType(c),
            CanonicalType.Single => "REAL",
            CanonicalType.Double => "DOUBLE",
            CanonicalType.String => c.Length is > 0 and <= 8168
                ? string.Format(inv, "VARCHAR({0} CODEUNITS32)", c.Length)
                : "CLOB(500M CODEUNITS32)",
            CanonicalType.FixedString => c.Length is > 0 and <= 63
                ? string.Format(inv, "CHAR({0} CODEUNITS32)", c.Length)
                : c.Length is > 0 and <= 8168
                    ? string.Format(inv, "VARCHAR({0} CODEUNITS32)", c.Length)
                    : "CLOB(500M CODEUNITS32)",
            CanonicalType.Text or CanonicalType.Json or CanonicalType.Xml => "CLOB(500M CODEUNITS32)",
            CanonicalType.Date => "DATE",
            CanonicalType.Time => "TIME",
            CanonicalType.DateTime or CanonicalType.DateTimeOffset =>
                string.Format(inv, "TIMESTAMP({0})", Math.Clamp(c.Scale ?? 6, 0, 12)),
            CanonicalType.Binary => c.Length is > 0 and <= 32672
                ? string.Format(inv, "VARBINARY({0})", c.Length)
                : "BLOB(1G)",
            CanonicalType.Guid => "CHAR(36)",
            _ => "CLOB(500M CODEUNITS32)",
        };
    }

    /// <summary>
    /// Precision defaults to 18 and is clamped to 1..31 first, so the scale clamp uses the final
    /// precision. Precision 40 with scale 35 gives DECIMAL(31,31), and null precision with scale 4
    /// gives DECIMAL(18,4).
    /// </summary>
    private static string DecimalType(ColumnModel c)
    {
        var precision = Math.Clamp(c.Precision ?? 18, 1, 31);
        var scale = Math.Clamp(c.Scale ?? 0, 0, precision);
        return string.Format(CultureInfo.InvariantCulture, "DECIMAL({0},{1})", precision, scale);
    }
}
