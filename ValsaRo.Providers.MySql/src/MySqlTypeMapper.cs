/*
 * Converts MySQL column type text to a provider-neutral column model and back. ToCanonical trims
 * and lowercases the native type, takes the word before any parenthesis or space as the base type,
 * and picks a canonical type with optional length, precision and scale. ToNative works from the
 * canonical type alone and clamps sizes into MySQL ranges. The two directions are not exact
 * inverses: TINYINT becomes Int16 and comes back as SMALLINT.
 */
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.MySql;

public sealed class MySqlTypeMapper : ITypeMapper
{
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);

        var normalized = native.NativeType.Trim().ToLowerInvariant();
        // For "decimal(10,2)" the base type is "decimal"; for "int unsigned" it is "int".
        var separatorIndex = normalized.IndexOfAny(['(', ' ']);
        var baseType = separatorIndex >= 0 ? normalized[..separatorIndex] : normalized;
        // This matches anywhere in the string. Unsigned integers are widened one step so their
        // range fits: unsigned int becomes Int64 and unsigned bigint becomes Decimal(20,0). The
        // tinyint(1) case only becomes Boolean when it is signed.
        var unsigned = normalized.Contains("unsigned", StringComparison.Ordinal);
        // Lengths of zero or less, and int.MaxValue, become null, so those types carry no length.
        var length = native.Length is > 0 and < int.MaxValue ? native.Length : null;

        (CanonicalType Type, int? Length, int? Precision, int? Scale) mapping = baseType switch
        {
            "tinyint" when normalized.StartsWith("tinyint(1)", StringComparison.Ordinal) && !unsigned => (CanonicalType.Boolean, null, null, null),
            "tinyint" => (CanonicalType.Int16, null, null, null),
            "boolean" or "bool" => (CanonicalType.Boolean, null, null, null),
            "smallint" => (unsigned ? CanonicalType.Int32 : CanonicalType.Int16, null, null, null),
            "mediumint" => (CanonicalType.Int32, null, null, null),
            "integer" or "int" => (unsigned ? CanonicalType.Int64 : CanonicalType.Int32, null, null, null),
            "bigint" => (unsigned ? CanonicalType.Decimal : CanonicalType.Int64, null, unsigned ? 20 : null, unsigned ? 0 : null),
            "decimal" or "numeric" or "dec" or "fixed" => (CanonicalType.Decimal, null, native.Precision, native.Scale),
            "float" => (CanonicalType.Single, null, null, null),
            "real" or "double" => (CanonicalType.Double, null, null, null),
            "bit" => (native.Precision is null or 1 ? CanonicalType.Boolean : CanonicalType.Int64, null, null, null),
            "char" => (CanonicalType.FixedString, length, null, null),
            "varchar" => (CanonicalType.String, length, null, null),
            "tinytext" => (CanonicalType.String, 255, null, null),
            "text" or "longtext" or "mediumtext" => (CanonicalType.Text, null, null, null),
            "enum" or "set" => (CanonicalType.String, length, null, null),
            "varbinary" or "binary" => (CanonicalType.Binary, length, null, null),
            "tinyblob" => (CanonicalType.Binary, 255, null, null),
            "blob" or "longblob" or "mediumblob" => (CanonicalType.Binary, null, null, null),
            "date" => (CanonicalType.Date, null, null, null),
            "datetime" or "timestamp" => (CanonicalType.DateTime, null, null, native.Scale ?? 0),
            "time" => (CanonicalType.Time, null, null, native.Scale ?? 0),
            "year" => (CanonicalType.Int16, null, null, null),
            "json" => (CanonicalType.Json, null, null, null),
            _ => (CanonicalType.Text, null, null, null)
        };

        // The normalized native text, not the original text, is kept on the model.
        return new ColumnModel(
            native.Name,
            mapping.Type,
            mapping.Length,
            mapping.Precision,
            mapping.Scale,
            native.Nullable,
            native.IsIdentity,
            native.DefaultExpression,
            normalized,
            native.Comment);
    }

    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);

        // The invariant culture keeps the digits inside the type text free of culture-specific
        // formatting.
        var culture = CultureInfo.InvariantCulture;
        // A String becomes VARCHAR(n) when its length is 1 to 4000. A null or larger length
        // becomes LONGTEXT. A FixedString uses CHAR only up to 255. Binary uses VARBINARY up to
        // 8000, and a Guid is stored as 36 characters.
        return c.Type switch
        {
            CanonicalType.Boolean => "TINYINT(1)",
            CanonicalType.Int16 => "SMALLINT",
            CanonicalType.Int32 => "INT",
            CanonicalType.Int64 => "BIGINT",
            CanonicalType.Decimal => DecimalType(c),
            CanonicalType.Single => "FLOAT",
            CanonicalType.Double => "DOUBLE",
            CanonicalType.String => c.Length is > 0 and <= 4000 ? string.Create(culture, $"VARCHAR({c.Length})") : "LONGTEXT",
            CanonicalType.FixedString => c.Length is > 0 and <= 255 ? string.Create(culture, $"CHAR({c.Length})") : c.Length is > 0 and <= 4000 ? string.Create(culture, $"VARCHAR({c.Length})") : "LONGTEXT",
            CanonicalType.Text or CanonicalType.Xml => "LONGTEXT",
            CanonicalType.Json => "JSON",
            CanonicalType.Date => "DATE",
            CanonicalType.Time => string.Create(culture, $"TIME({Fraction(c.Scale)})"),
            CanonicalType.DateTime or CanonicalType.DateTimeOffset => string.Create(culture, $"DATETIME({Fraction(c.Scale)})"),
            CanonicalType.Binary => c.Length is > 0 and <= 8000 ? string.Create(culture, $"VARBINARY({c.Length})") : "LONGBLOB",
            CanonicalType.Guid => "CHAR(36)",
            _ => "LONGTEXT"
        };
    }

    private static string DecimalType(ColumnModel c)
    {
        // Precision defaults to 18 and is clamped to 1..65. Scale is clamped to 0..min(30,
        // precision). For example, precision 70 and scale 40 give DECIMAL(65,30), and precision 5
        // with scale 10 gives DECIMAL(5,5).
        var precision = Math.Clamp(c.Precision ?? 18, 1, 65);
        var scale = Math.Clamp(c.Scale ?? 0, 0, Math.Min(30, precision));
        return FormattableString.Invariant($"DECIMAL({precision},{scale})");
    }

    /// <summary>
    /// Fractional-second digits default to 6 when the scale is null and are clamped to 0..6, so a
    /// scale of 9 yields 6.
    /// </summary>
    private static int Fraction(int? scale) => Math.Clamp(scale ?? 6, 0, 6);
}
