using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Access;

/// <summary>
/// Tipos de Access (ACE vía ODBC) en ambos sentidos. Al leer se interpreta el texto que arma
/// <c>AccessSchemaReader.Describe</c> (<c>VARCHAR(50)</c>, <c>DECIMAL(18,2)</c>, <c>COUNTER</c>…); al
/// crear tablas se emite el DDL de ACE.
/// </summary>
internal sealed class AccessTypeMapper : ITypeMapper
{
    /// <summary>Texto y binario con longitud solo llegan a 255 en Access; más largos son LONGCHAR/LONGBINARY.</summary>
    private const int MaxShortLength = 255;

    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        var text = native.NativeType.Trim().ToUpperInvariant();
        var open = text.IndexOf('(', StringComparison.Ordinal);
        var name = (open >= 0 ? text[..open] : text).Trim();
        // The numbers in parentheses win over the native fields: "DECIMAL(10,2)" gives 10 and 2,
        // "VARCHAR(50)" gives 50. Missing numbers fall back to Length, Precision and Scale.
        var args = open >= 0
            ? text[(open + 1)..].TrimEnd(')').Split(',', StringSplitOptions.TrimEntries)
            : [];
        int? Arg(int i, int? fallback) =>
            args.Length > i && int.TryParse(args[i], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        int? length = Arg(0, native.Length) is > 0 and var l ? l : null;

        (CanonicalType Type, int? Length, int? Precision, int? Scale) mapped = name switch
        {
            "BIT" or "YESNO" or "LOGICAL" or "BOOLEAN" => (CanonicalType.Boolean, null, null, null),
            // BYTE is unsigned (0..255), so it needs Int16.
            "BYTE" or "TINYINT" or "SMALLINT" or "SHORT" => (CanonicalType.Int16, null, null, null),
            "INTEGER" or "LONG" or "INT" or "COUNTER" or "AUTOINCREMENT" => (CanonicalType.Int32, null, null, null),
            "BIGINT" => (CanonicalType.Int64, null, null, null),
            "REAL" or "SINGLE" => (CanonicalType.Single, null, null, null),
            "DOUBLE" or "FLOAT" => (CanonicalType.Double, null, null, null),
            "CURRENCY" or "MONEY" => (CanonicalType.Decimal, null, 19, 4),
            "DECIMAL" or "NUMERIC" => (CanonicalType.Decimal, null,
                Math.Clamp(Arg(0, native.Precision) ?? 18, 1, 28), Math.Clamp(Arg(1, native.Scale) ?? 0, 0, 28)),
            "CHAR" => (CanonicalType.FixedString, length, null, null),
            "VARCHAR" or "TEXT" => (CanonicalType.String, length, null, null),
            "LONGCHAR" or "MEMO" or "LONGTEXT" => (CanonicalType.Text, null, null, null),
            "DATETIME" or "DATE" or "TIME" => (CanonicalType.DateTime, null, null, null),
            "GUID" => (CanonicalType.Guid, null, null, null),
            "BINARY" or "VARBINARY" => (CanonicalType.Binary, length, null, null),
            "LONGBINARY" or "OLEOBJECT" or "IMAGE" => (CanonicalType.Binary, null, null, null),
            _ => (CanonicalType.Text, null, null, null),
        };

        // The reader always passes IsIdentity = false: an AutoNumber column shows up as COUNTER.
        var identity = native.IsIdentity || name is "COUNTER" or "AUTOINCREMENT";
        return new ColumnModel(native.Name, mapped.Type, mapped.Length, mapped.Precision, mapped.Scale,
            native.Nullable, identity, native.DefaultExpression, native.NativeType, native.Comment);
    }

    /// <summary>
    /// An Int16 or Int32 identity is exactly "COUNTER" (the schema writer compares against it). A
    /// nullable Boolean becomes SMALLINT because a YESNO column cannot hold NULL; the bulk writer
    /// sends it as 1/0. Int64 becomes DECIMAL(19,0), which the bulk writer also uses for long values,
    /// also as an identity: a 32-bit COUNTER can't hold it, and the columns that reference the key
    /// must have its type.
    /// </summary>
    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var ci = CultureInfo.InvariantCulture;
        if (c.IsIdentity && c.Type is CanonicalType.Int16 or CanonicalType.Int32)
            return "COUNTER";

        return c.Type switch
        {
            CanonicalType.Boolean => c.Nullable ? "SMALLINT" : "BIT",
            CanonicalType.Int16 => "SMALLINT",
            CanonicalType.Int32 => "INTEGER",
            CanonicalType.Int64 => "DECIMAL(19,0)",
            CanonicalType.Decimal => string.Format(ci, "DECIMAL({0},{1})", Math.Clamp(c.Precision ?? 18, 1, 28),
                Math.Clamp(c.Scale ?? 0, 0, Math.Clamp(c.Precision ?? 18, 1, 28))),
            CanonicalType.Single => "REAL",
            CanonicalType.Double => "DOUBLE",
            CanonicalType.String => c.Length is > 0 and <= MaxShortLength ? string.Format(ci, "VARCHAR({0})", c.Length) : "LONGCHAR",
            CanonicalType.FixedString => c.Length is > 0 and <= MaxShortLength ? string.Format(ci, "CHAR({0})", c.Length) : "LONGCHAR",
            CanonicalType.Date or CanonicalType.Time or CanonicalType.DateTime or CanonicalType.DateTimeOffset => "DATETIME",
            CanonicalType.Binary => c.Length is > 0 and <= MaxShortLength ? string.Format(ci, "VARBINARY({0})", c.Length) : "LONGBINARY",
            CanonicalType.Guid => "GUID",
            // Text, Json and Xml.
            _ => "LONGCHAR",
        };
    }
}
