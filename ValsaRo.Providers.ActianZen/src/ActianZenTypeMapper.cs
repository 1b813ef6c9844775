/*
 * Converts column types between Actian Zen native names and the canonical column model, in both
 * directions. ToCanonical strips any parenthesised suffix, maps the upper-cased base name to a
 * canonical type with length, precision and scale, and falls back to Text for unrecognised names.
 * ToNative goes the other way and prefixes character types according to the unicode flag fixed at
 * construction. IsKnown reuses ToCanonical, so the two share one name table.
 */
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.ActianZen;

/// <summary>
/// Bidirectional type mapping for Actian Zen. The native name is matched in
/// upper case so <c>BIT</c>/<c>BFLOAT8</c> are recognised regardless of case. A missing or
/// non-positive length is treated as unknown. <c>native.Comment</c> is carried over so the
/// column comment survives an inspect round-trip.
/// </summary>
public sealed class ActianZenTypeMapper : ITypeMapper
{
    /// <summary>
    /// Set only by the constructor; ToNative reads it and ToCanonical ignores it.
    /// </summary>
    private readonly bool _unicode;

    /// <summary>When true, character types are emitted with the N prefix.</summary>
    public ActianZenTypeMapper(bool unicode) => _unicode = unicode;

    /// <inheritdoc />
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // Text inside the parentheses is never parsed. "varchar(50)" yields base name "VARCHAR",
        // and the length comes only from native.Length.
        var raw = native.NativeType.Trim().ToUpperInvariant();
        var parenthesis = raw.IndexOf('(', StringComparison.Ordinal);
        var baseName = (parenthesis >= 0 ? raw[..parenthesis] : raw).Trim();
        // A zero or negative length becomes null, so a VARCHAR with Length 0 maps to String with
        // unknown length.
        int? length = native.Length is > 0 ? native.Length : null;

        // Each arm yields (type, length, precision, scale). Unsigned types widen to a larger
        // signed type. UBIGINT has no 64-bit canonical match, so it becomes Decimal(20,0). For
        // DECIMAL, a missing precision gives 18 and a missing scale gives 0. Precision 50 clamps
        // to 38. TIME and the timestamp types pass the native scale through unchanged.
        var mapped = baseName switch
        {
            "BIT" or "LOGICAL" or "BOOLEAN" => (CanonicalType.Boolean, (int?)null, (int?)null, (int?)null),

            "TINYINT" or "UTINYINT" or "SMALLINT" or "SMALLIDENTITY" =>
                (CanonicalType.Int16, null, null, null),

            "INT" or "INTEGER" or "AUTOINC" or "IDENTITY" or "USMALLINT" =>
                (CanonicalType.Int32, null, null, null),

            "UINTEGER" or "BIGINT" or "BIGIDENTITY" =>
                (CanonicalType.Int64, null, null, null),

            "UBIGINT" => (CanonicalType.Decimal, null, 20, 0),

            "DECIMAL" or "NUMERIC" or "NUMERICSA" or "NUMERICSTS" =>
                (CanonicalType.Decimal, null, Math.Clamp(native.Precision ?? 18, 1, 38),
                    Math.Clamp(native.Scale ?? 0, 0, 38)),

            "CURRENCY" or "MONEY" => (CanonicalType.Decimal, null, 19, 4),

            "BFLOAT4" or "REAL" => (CanonicalType.Single, null, null, null),

            "BFLOAT8" or "DOUBLE" or "FLOAT" => (CanonicalType.Double, null, null, null),

            "NCHAR" or "CHAR" => (CanonicalType.FixedString, length, null, null),

            "LSTRING" or "VARCHAR" or "ZSTRING" or "WSTRING" or "NVARCHAR" or "WZSTRING" =>
                (CanonicalType.String, length, null, null),

            "LONGVARCHAR" or "NOTE" or "NLONGVARCHAR" => (CanonicalType.Text, null, null, null),

            "DATE" => (CanonicalType.Date, null, null, null),

            "TIME" => (CanonicalType.Time, null, null, native.Scale),

            "DATETIME" or "TIMESTAMP" or "TIMESTAMP2" =>
                (CanonicalType.DateTimeOffset, null, null, native.Scale),

            "VARBINARY" or "BINARY" => (CanonicalType.Binary, length, null, null),

            "LONGVARBINARY" or "BLOB" => (CanonicalType.Binary, null, null, null),

            "GUID" or "UNIQUEIDENTIFIER" => (CanonicalType.Guid, null, null, null),

            _ => ((CanonicalType, int?, int?, int?)?)null
        };

        (CanonicalType Type, int? Length, int? Precision, int? Scale) effective =
            mapped ?? (CanonicalType.Text, null, null, null);

        // The type name alone can mark identity. An AUTOINC column counts as identity even when
        // native.IsIdentity is false.
        var identity = native.IsIdentity
                       || baseName is "IDENTITY" or "SMALLIDENTITY" or "BIGIDENTITY" or "AUTOINC";

        return new ColumnModel(
            native.Name,
            effective.Type,
            effective.Length,
            effective.Precision,
            effective.Scale,
            native.Nullable,
            identity,
            native.DefaultExpression,
            native.NativeType,
            native.Comment);
    }

    /// <summary>
    /// Whether a native type name is recognised; unknown names return false.
    /// </summary>
    internal static bool IsKnown(string typeName) =>
        new ActianZenTypeMapper(unicode: false)
            .ToCanonical(new NativeColumnInfo("x", typeName, null, null, null, Nullable: true, IsIdentity: false, null, null)).Type
        != CanonicalType.Text ||
        typeName.ToUpperInvariant() is "LONGVARCHAR" or "NLONGVARCHAR" or "NOTE";

    /// <inheritdoc />
    public string ToNative(ColumnModel c)
    {
        // Identity columns use the identity type names, so ToCanonical reads them back as
        // identity.
        ArgumentNullException.ThrowIfNull(c);
        var ci = CultureInfo.InvariantCulture;
        // This prefix only touches the character types and the fallback. CHAR and VARCHAR become
        // NCHAR and NVARCHAR, which ToCanonical maps to the same canonical types.
        var prefix = _unicode ? "N" : string.Empty;

        // Decimal precision defaults to 18 and is clamped to 1..38, and scale is clamped to
        // 0..precision. For example, precision 10 with scale 12 emits DECIMAL(10,10). Strings with
        // a null, zero or over-4000 length become LONGVARCHAR; length 5000 with unicode gives
        // NLONGVARCHAR. Binary is always LONGVARBINARY, so a VARBINARY length is not emitted.
        // Unmatched canonical types also fall back to LONGVARCHAR.
        return c.Type switch
        {
            CanonicalType.Boolean => "BIT",
            CanonicalType.Int16 => c.IsIdentity ? "SMALLIDENTITY" : "SMALLINT",
            CanonicalType.Int32 => c.IsIdentity ? "IDENTITY" : "INTEGER",
            CanonicalType.Int64 => c.IsIdentity ? "BIGIDENTITY" : "BIGINT",
            CanonicalType.Decimal => string.Format(ci, "DECIMAL({0},{1})", Math.Clamp(c.Precision ?? 18, 1, 38),
                Math.Clamp(c.Scale ?? 0, 0, Math.Clamp(c.Precision ?? 18, 1, 38))),
            CanonicalType.Single => "REAL",
            CanonicalType.Double => "DOUBLE",
            CanonicalType.String => c.Length is > 0 and <= 4000
                ? string.Format(ci, "{0}VARCHAR({1})", prefix, c.Length)
                : prefix + "LONGVARCHAR",
            CanonicalType.FixedString => c.Length is > 0 and <= 4000
                ? string.Format(ci, "{0}CHAR({1})", prefix, c.Length)
                : prefix + "LONGVARCHAR",
            CanonicalType.Text => prefix + "LONGVARCHAR",
            CanonicalType.Json or CanonicalType.Xml => prefix + "LONGVARCHAR",
            CanonicalType.Date => "DATE",
            CanonicalType.Time => "TIME",
            CanonicalType.DateTime or CanonicalType.DateTimeOffset => "TIMESTAMP",
            CanonicalType.Binary => "LONGVARBINARY",
            CanonicalType.Guid => "UNIQUEIDENTIFIER",
            _ => prefix + "LONGVARCHAR"
        };
    }
}
