/*
 * Converts column types between Firebird catalog names and a canonical type set, in both
 * directions. ToCanonical normalises the native type name, selects a canonical type with its
 * length, precision and scale, and copies the remaining column metadata into a ColumnModel.
 * ToNative turns a canonical column back into a Firebird DDL type string. The two directions do
 * not round-trip exactly: INT128 reads as Decimal(38,0) but is written as NUMERIC(18,0), and
 * DateTimeOffset is written as TIMESTAMP.
 */
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Firebird;

/// <summary>Maps Firebird catalog types (including INT128) to canonical types.</summary>
public sealed class FirebirdTypeMapper : ITypeMapper
{
    /// <inheritdoc />
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // The type name is trimmed and upper-cased so that matching ignores case, and this
        // normalised form is stored as SourceNativeType.
        var nt = native.NativeType.Trim().ToUpperInvariant();
        var paren = nt.IndexOf('(', StringComparison.Ordinal);
        // Only the text before the first parenthesis is kept, so "VARCHAR(50) CHARACTER SET
        // OCTETS" matches "VARCHAR". Names without parentheses must match an arm exactly, and
        // anything unrecognised becomes Text.
        var baseName = (paren >= 0 ? nt[..paren] : nt).Trim();
        // A length of zero or less is treated as unknown. Only the CHAR and VARCHAR arms use this
        // value.
        int? length = native.Length is > 0 ? native.Length : null;
        // The whole normalised name is searched, including the part after the parenthesis, so
        // "CHAR(16) CHARACTER SET OCTETS" becomes Binary with length 16 rather than FixedString.
        // The flag is read only by the CHAR and VARCHAR arms.
        var isOctets = nt.Contains("OCTETS", StringComparison.Ordinal);
        // NUMERIC or DECIMAL without catalog precision defaults to (18,0). Every time and
        // timestamp arm reports a scale of 4. DECFLOAT is mapped to Double.
        var (ct, len, prec, scale) = baseName switch
        {
            "BOOLEAN" => (CanonicalType.Boolean, (int?)null, (int?)null, (int?)null),
            "SMALLINT" => (CanonicalType.Int16, (int?)null, (int?)null, (int?)null),
            "INTEGER" => (CanonicalType.Int32, (int?)null, (int?)null, (int?)null),
            "BIGINT" => (CanonicalType.Int64, (int?)null, (int?)null, (int?)null),
            "INT128" => (CanonicalType.Decimal, (int?)null, 38, 0),
            "NUMERIC" or "DECIMAL" => (CanonicalType.Decimal, (int?)null, native.Precision ?? 18, native.Scale ?? 0),
            "FLOAT" => (CanonicalType.Single, (int?)null, (int?)null, (int?)null),
            "DECFLOAT" or "DOUBLE PRECISION" => (CanonicalType.Double, (int?)null, (int?)null, (int?)null),
            "CHAR" => isOctets ? (CanonicalType.Binary, length, (int?)null, (int?)null) : (CanonicalType.FixedString, length, (int?)null, (int?)null),
            "VARCHAR" => isOctets ? (CanonicalType.Binary, length, (int?)null, (int?)null) : (CanonicalType.String, length, (int?)null, (int?)null),
            "BLOB SUB_TYPE TEXT" => (CanonicalType.Text, (int?)null, (int?)null, (int?)null),
            "BLOB" or "BLOB SUB_TYPE BINARY" => (CanonicalType.Binary, (int?)null, (int?)null, (int?)null),
            "DATE" => (CanonicalType.Date, (int?)null, (int?)null, (int?)null),
            "TIME" => (CanonicalType.Time, (int?)null, (int?)null, 4),
            "TIMESTAMP" => (CanonicalType.DateTime, (int?)null, (int?)null, 4),
            "TIME WITH TIME ZONE" => (CanonicalType.Time, (int?)null, (int?)null, 4),
            "TIMESTAMP WITH TIME ZONE" => (CanonicalType.DateTimeOffset, (int?)null, (int?)null, 4),
            _ => (CanonicalType.Text, (int?)null, (int?)null, (int?)null)
        };

        // Length, precision and scale come from the switch, not from the native info, so a native
        // precision on a non-decimal type is dropped. Nullability, identity, default and comment
        // pass through unchanged.
        return new ColumnModel(
            native.Name,
            ct,
            len,
            prec,
            scale,
            native.Nullable,
            IsIdentity: native.IsIdentity,
            DefaultExpression: native.DefaultExpression,
            SourceNativeType: nt,
            Comment: native.Comment);
    }

    /// <inheritdoc />
    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Decimal precision is clamped to 1..18, and scale is clamped to 0..that precision. For
        // example, Decimal(38,0) gives NUMERIC(18,0), and precision 10 with scale 12 gives
        // NUMERIC(10,10). Strings of length 1..8191 become VARCHAR or CHAR, and any other length
        // becomes a UTF8 text blob. Binary values up to 32765 become VARCHAR OCTETS, which reads
        // back as Binary. Guid reads back as FixedString, not Guid.
        return c.Type switch
        {
            CanonicalType.Boolean => "BOOLEAN",
            CanonicalType.Int16 => "SMALLINT",
            CanonicalType.Int32 => "INTEGER",
            CanonicalType.Int64 => "BIGINT",
            CanonicalType.Decimal => string.Format(
                CultureInfo.InvariantCulture,
                "NUMERIC({0},{1})",
                Math.Clamp(c.Precision ?? 18, 1, 18),
                Math.Clamp(c.Scale ?? 0, 0, Math.Clamp(c.Precision ?? 18, 1, 18))),
            CanonicalType.Single => "FLOAT",
            CanonicalType.Double => "DOUBLE PRECISION",
            CanonicalType.String => c.Length is > 0 and <= 8191
                ? string.Format(CultureInfo.InvariantCulture, "VARCHAR({0}) CHARACTER SET UTF8", c.Length)
                : "BLOB SUB_TYPE TEXT CHARACTER SET UTF8",
            CanonicalType.FixedString => c.Length is > 0 and <= 8191
                ? string.Format(CultureInfo.InvariantCulture, "CHAR({0}) CHARACTER SET UTF8", c.Length)
                : "BLOB SUB_TYPE TEXT CHARACTER SET UTF8",
            CanonicalType.Text or CanonicalType.Json or CanonicalType.Xml =>
                "BLOB SUB_TYPE TEXT CHARACTER SET UTF8",
            CanonicalType.Date => "DATE",
            CanonicalType.Time => "TIME",
            CanonicalType.DateTime or CanonicalType.DateTimeOffset => "TIMESTAMP",
            CanonicalType.Binary => c.Length is > 0 and <= 32765
                ? string.Format(CultureInfo.InvariantCulture, "VARCHAR({0}) CHARACTER SET OCTETS", c.Length)
                : "BLOB SUB_TYPE BINARY",
            CanonicalType.Guid => "CHAR(36) CHARACTER SET ASCII",
            _ => "BLOB SUB_TYPE TEXT CHARACTER SET UTF8"
        };
    }
}
