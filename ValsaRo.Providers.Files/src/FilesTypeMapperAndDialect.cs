/*
 * Translates column types between the Spanish type names used for CSV and Excel columns and the
 * canonical types, and quotes identifiers for those sources. ToCanonical maps by the base name
 * before any parenthesis and falls back to Text. ToNative goes the other way, writing precision
 * and scale for decimals and a length for sized strings. The two are not exact inverses:
 * FixedString with a length is written as "texto(n)", which reads back as String.
 */
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>
/// El mapa de tipos del proveedor de <dfn>archivos</dfn> (CSV y Excel): traduce los nombres de
/// tipo en español a los tipos canónicos y de vuelta; lo que no reconoce es texto.
/// </summary>
public sealed class FilesTypeMapper : ITypeMapper
{
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // The lowered, trimmed name, parentheses included, is what the resulting ColumnModel keeps
        // as its native type.
        var t = native.NativeType.Trim().ToLowerInvariant();
        // Only the text before '(' selects the type, and the numbers inside are ignored. Length,
        // precision and scale come from the native column's own fields. For example,
        // "Decimal(10,2)" with no Precision set maps to Decimal with precision 18 and scale 0.
        var paren = t.IndexOf('(', StringComparison.Ordinal);
        (CanonicalType Type, int? Length, int? Precision, int? Scale) mapped = (paren >= 0 ? t[..paren] : t).Trim() switch
        {
            "lógico" => (CanonicalType.Boolean, null, null, null),
            "entero corto" => (CanonicalType.Int16, null, null, null),
            "entero" => (CanonicalType.Int32, null, null, null),
            "entero largo" => (CanonicalType.Int64, null, null, null),
            "decimal" => (CanonicalType.Decimal, null, native.Precision ?? 18, native.Scale ?? 0),
            "real simple" => (CanonicalType.Single, null, null, null),
            "real" => (CanonicalType.Double, null, null, null),
            "texto" when native.Length is > 0 => (CanonicalType.String, native.Length, null, null),
            "texto" => (CanonicalType.Text, null, null, null),
            "fecha" => (CanonicalType.Date, null, null, null),
            "fecha y hora" => (CanonicalType.DateTime, null, null, 7),
            "fecha y hora con zona" => (CanonicalType.DateTimeOffset, null, null, 7),
            "hora" => (CanonicalType.Time, null, null, 7),
            "binario" => (CanonicalType.Binary, null, null, null),
            "guid" => (CanonicalType.Guid, null, null, null),
            _ => (CanonicalType.Text, null, null, null)
        };
        var (type, len, prec, scale) = mapped;
        return new ColumnModel(native.Name, type, len, prec, scale, native.Nullable,
            native.IsIdentity, native.DefaultExpression, t, native.Comment);
    }

    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var ci = CultureInfo.InvariantCulture;
        // The `when` length check covers both String and FixedString. Without a positive length,
        // either one falls through to plain "texto", as Text does.
        return c.Type switch
        {
            CanonicalType.Boolean => "lógico",
            CanonicalType.Int16 => "entero corto",
            CanonicalType.Int32 => "entero",
            CanonicalType.Int64 => "entero largo",
            CanonicalType.Decimal => string.Format(ci, "decimal({0},{1})", c.Precision ?? 18, c.Scale ?? 0),
            CanonicalType.Single => "real simple",
            CanonicalType.Double => "real",
            CanonicalType.String or CanonicalType.FixedString when c.Length is > 0 => string.Format(ci, "texto({0})", c.Length),
            CanonicalType.Date => "fecha",
            CanonicalType.DateTime => "fecha y hora",
            CanonicalType.DateTimeOffset => "fecha y hora con zona",
            CanonicalType.Time => "hora",
            CanonicalType.Binary => "binario",
            CanonicalType.Guid => "guid",
            _ => "texto"
        };
    }
}

/// <summary>El dialecto: nombres entre comillas dobles, de hasta 255 caracteres.</summary>
public sealed class FilesDialect : IDialect
{
    public int MaxIdentifierLength => 255;

    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Embedded double quotes are doubled, so a"b becomes "a""b".
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
