/*
 * Translates column types between a provider-neutral canonical model and Sybase ASE type names, in
 * both directions. ToCanonical normalises the native type name, matches it to a canonical type
 * with fixed or derived length, precision and scale, and copies the other column details across.
 * ToNative picks a native type text from the canonical type. The only shared state is the Unicode
 * flag set at construction, which ToNative alone reads.
 */
using System;
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sybase;

/// <summary>
/// Bidirectional mapper between <see cref="CanonicalType"/> and Sybase ASE data types.
/// </summary>
public sealed class SybaseTypeMapper : ITypeMapper
{
    /// <summary>
    /// When true, ToNative prefixes the string and text types with "uni", so String length 50
    /// becomes univarchar(50). Binary, Guid and the numeric types ignore it.
    /// </summary>
    private readonly bool unicode;

    /// <param name="unicode">Use uni-prefixed (Unicode) types where the target supports them.</param>
    public SybaseTypeMapper(bool unicode) => this.unicode = unicode;

    /// <inheritdoc />
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        // Rejects a null column before its NativeType is read.
        ArgumentNullException.ThrowIfNull(native);
        // Lower-casing makes the match case-insensitive. This trimmed, lower-cased text is also
        // what the returned model keeps as its native type.
        var raw = native.NativeType.Trim().ToLowerInvariant();
        var paren = raw.IndexOf('(');
        // Drops any parenthesised suffix, so "numeric(10,2)" matches as "numeric". Precision and
        // scale then come from native.Precision and native.Scale, not from the text.
        var t = (paren >= 0 ? raw[..paren] : raw).Trim();
        // Zero, negative or null lengths become null. For example, varchar with length 0 maps to
        // String with no length, which ToNative writes back as text. The switch below takes the
        // first matching arm, so float with length 4 becomes Single before the general float arm.
        // Any unrecognised name falls back to Text.
        var len = native.Length is > 0 ? native.Length : null;

        (CanonicalType Type, int? Length, int? Precision, int? Scale) mapped = t switch
        {
            "bit" => (CanonicalType.Boolean, null, null, null),
            "tinyint" or "smallint" => (CanonicalType.Int16, null, null, null),
            "int" or "integer" or "unsigned smallint" => (CanonicalType.Int32, null, null, null),
            "bigint" or "unsigned int" => (CanonicalType.Int64, null, null, null),
            "unsigned bigint" => (CanonicalType.Decimal, null, 20, 0),
            "numeric" or "decimal" or "numericn" or "decimaln" =>
                (CanonicalType.Decimal, null, Math.Clamp(native.Precision ?? 18, 1, 38), native.Scale ?? 0),
            "moneyn" or "money" => (CanonicalType.Decimal, null, 19, 4),
            "smallmoney" => (CanonicalType.Decimal, null, 10, 4),
            "real" => (CanonicalType.Single, null, null, null),
            "float" when native.Length == 4 => (CanonicalType.Single, null, null, null),
            "float" or "floatn" or "double precision" => (CanonicalType.Double, null, null, null),
            "unichar" or "nchar" or "char" => (CanonicalType.FixedString, len, null, null),
            "varchar" or "sysname" or "nvarchar" or "univarchar" or "longsysname" =>
                (CanonicalType.String, len, null, null),
            "unitext" or "text" => (CanonicalType.Text, null, null, null),
            "binary" or "varbinary" => (CanonicalType.Binary, len, null, null),
            "timestamp" => (CanonicalType.Binary, 8, null, null),
            "image" => (CanonicalType.Binary, null, null, null),
            "daten" or "date" => (CanonicalType.Date, null, null, null),
            "timen" or "time" => (CanonicalType.Time, null, null, 3),
            "bigtime" => (CanonicalType.Time, null, null, 6),
            "smalldatetime" => (CanonicalType.DateTime, null, null, 0),
            "datetime" or "datetimn" => (CanonicalType.DateTime, null, null, 3),
            "bigdatetime" => (CanonicalType.DateTime, null, null, 6),
            _ => (CanonicalType.Text, null, null, null),
        };
        // Name, nullability, identity, default expression and comment pass through unchanged. Only
        // type, length, precision and scale come from the mapping.
        return new ColumnModel(native.Name, mapped.Type, mapped.Length, mapped.Precision, mapped.Scale, native.Nullable,
            native.IsIdentity, native.DefaultExpression, raw, native.Comment);
    }

    /// <inheritdoc />
    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Formats the numbers inside the type text with the invariant culture rather than the
        // current thread's culture.
        var ci = CultureInfo.InvariantCulture;
        // Elsewhere in the switch, a Time or DateTime scale above 3 selects the big variant: scale
        // 6 gives bigdatetime, while scale 3 or null gives datetime. DateTimeOffset always maps to
        // bigdatetime, which ToCanonical reads back as DateTime with scale 6.
        var u = unicode ? "uni" : string.Empty;
        // A nullable Boolean becomes tinyint, which maps back as Int16, so it does not round-trip.
        // Decimal scale is clamped to the clamped precision: precision 50 with scale 40 gives
        // numeric(38,38). String and Binary lengths outside 1..1000, and FixedString lengths outside
        // 1..255, including null, fall back to text or image.
        return c.Type switch
        {
            CanonicalType.Boolean => c.Nullable ? "tinyint" : "bit",
            CanonicalType.Int16 => "smallint",
            CanonicalType.Int32 => "int",
            CanonicalType.Int64 => "bigint",
            CanonicalType.Decimal => string.Format(ci, "numeric({0},{1})",
                Math.Clamp(c.Precision ?? 18, 1, 38), Math.Clamp(c.Scale ?? 0, 0, Math.Clamp(c.Precision ?? 18, 1, 38))),
            CanonicalType.Single => "real",
            CanonicalType.Double => "double precision",
            CanonicalType.String => c.Length is > 0 and <= 1000 ? string.Format(ci, "{0}varchar({1})", u, c.Length) : u + "text",
            CanonicalType.FixedString => c.Length is > 0 and <= 255 ? string.Format(ci, "{0}char({1})", u, c.Length) : u + "text",
            CanonicalType.Text or CanonicalType.Json or CanonicalType.Xml => u + "text",
            CanonicalType.Date => "date",
            CanonicalType.Time => c.Scale is > 3 ? "bigtime" : "time",
            CanonicalType.DateTime => c.Scale is > 3 ? "bigdatetime" : "datetime",
            CanonicalType.DateTimeOffset => "bigdatetime",
            CanonicalType.Binary => c.Length is > 0 and <= 1000 ? string.Format(ci, "varbinary({0})", c.Length) : "image",
            CanonicalType.Guid => "char(36)",
            _ => u + "text",
        };
    }
}
