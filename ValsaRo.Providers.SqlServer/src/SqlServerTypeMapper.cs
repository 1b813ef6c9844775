/*
 * Converts column descriptions between SQL Server native type names and a canonical type set, in
 * both directions. ToCanonical reads introspected metadata, picks a canonical type with optional
 * length, precision and scale, and keeps the native type text rebuilt by FormatNative alongside.
 * ToNative goes the other way and yields type text for CREATE TABLE, handing decimals to
 * DecimalType and fractional-second types to Fraction. The mapping folds several native types into
 * one canonical type, and unrecognized names fall back to Text.
 */
using ValsaRo.Abstractions;
using System.Globalization;

namespace ValsaRo.Providers.SqlServer;

/// <summary>Bidirectional mapping between canonical column types and native types.</summary>
public sealed class SqlServerTypeMapper : ITypeMapper
{
    /// <summary>
    /// For example, nvarchar with length 50 gives String 50, while length -1 gives Text with no
    /// length. Float with precision 24 or less maps to Single, otherwise Double, and money becomes
    /// Decimal with precision 19 and scale 4.
    /// </summary>
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // Trimming and lowercasing let names such as "NVARCHAR " match the lowercase cases of the
        // switch.
        var type = native.NativeType.Trim().ToLowerInvariant();
        // The (max) types take no length. They become Text, or Binary with a null length.
        var max = native.Length == -1;
        
        (CanonicalType Type, int? Length, int? Precision, int? Scale) mapped = type switch
        {
            "bit" => (CanonicalType.Boolean, (int?)null, (int?)null, (int?)null),
            "tinyint" or "smallint" => (CanonicalType.Int16, null, null, null),
            "int" => (CanonicalType.Int32, null, null, null),
            "bigint" => (CanonicalType.Int64, null, null, null),
            "decimal" or "numeric" => (CanonicalType.Decimal, (int?)null, native.Precision, native.Scale),
            "money" => (CanonicalType.Decimal, null, 19, 4),
            "smallmoney" => (CanonicalType.Decimal, null, 10, 4),
            "real" => (CanonicalType.Single, null, null, null),
            "float" => ((native.Precision is > 0 and <= 24) ? CanonicalType.Single : CanonicalType.Double, null, null, null),
            "nchar" or "char" => (max ? CanonicalType.Text : CanonicalType.FixedString, max ? null : native.Length, null, null),
            "varchar" or "nvarchar" => (max ? CanonicalType.Text : CanonicalType.String, max ? null : native.Length, null, null),
            "ntext" or "text" => (CanonicalType.Text, null, null, null),
            "date" => (CanonicalType.Date, null, null, null),
            "time" => (CanonicalType.Time, null, null, native.Scale),
            "datetime" or "datetime2" or "smalldatetime" => (CanonicalType.DateTime, null, null, native.Scale),
            "datetimeoffset" => (CanonicalType.DateTimeOffset, null, null, native.Scale),
            "binary" or "varbinary" => (CanonicalType.Binary, max ? null : native.Length, null, null),
            "image" => (CanonicalType.Binary, null, null, null),
            "rowversion" or "timestamp" => (CanonicalType.Binary, 8, null, null),
            "uniqueidentifier" => (CanonicalType.Guid, null, null, null),
            "xml" => (CanonicalType.Xml, null, null, null),
            "json" => (CanonicalType.Json, null, null, null),
            _ => (CanonicalType.Text, null, null, null)
        };
        var (canonical, length, precision, scale) = mapped;

        // Name, nullability, identity, default and comment are passed through unchanged; only the
        // type fields come from the mapping.
        return new ColumnModel(native.Name, canonical, length, precision, scale, native.Nullable, native.IsIdentity,
            native.DefaultExpression, FormatNative(type, native), native.Comment);
    }

    /// <summary>
    /// Lengths outside the native limits become MAX. For example, String with length 5000, null or
    /// 0 gives NVARCHAR(MAX), and FixedString over 4000 also gives NVARCHAR(MAX) rather than NCHAR.
    /// Binary always renders as VARBINARY, so a rowversion read back as Binary 8 becomes
    /// VARBINARY(8).
    /// </summary>
    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // The invariant culture keeps lengths, precisions and scales formatted the same whatever
        // the current culture is.
        var invariant = CultureInfo.InvariantCulture;
        return c.Type switch
        {
            CanonicalType.Boolean => "BIT",
            CanonicalType.Int16 => "SMALLINT",
            CanonicalType.Int32 => "INT",
            CanonicalType.Int64 => "BIGINT",
            CanonicalType.Decimal => DecimalType(c),
            CanonicalType.Single => "REAL",
            CanonicalType.Double => "FLOAT",
            CanonicalType.String => c.Length is > 0 and <= 4000 ? string.Format(invariant, "NVARCHAR({0})", c.Length) : "NVARCHAR(MAX)",
            CanonicalType.FixedString => c.Length is > 0 and <= 4000 ? string.Format(invariant, "NCHAR({0})", c.Length) : "NVARCHAR(MAX)",
            CanonicalType.Text or CanonicalType.Json => "NVARCHAR(MAX)",
            CanonicalType.Xml => "XML",
            CanonicalType.Date => "DATE",
            CanonicalType.Time => string.Format(invariant, "TIME({0})", Fraction(c.Scale)),
            CanonicalType.DateTime => string.Format(invariant, "DATETIME2({0})", Fraction(c.Scale)),
            CanonicalType.DateTimeOffset => string.Format(invariant, "DATETIMEOFFSET({0})", Fraction(c.Scale)),
            CanonicalType.Binary => c.Length is > 0 and <= 8000 ? string.Format(invariant, "VARBINARY({0})", c.Length) : "VARBINARY(MAX)",
            CanonicalType.Guid => "UNIQUEIDENTIFIER",
            _ => "NVARCHAR(MAX)"
        };
    }

    private static string DecimalType(ColumnModel c)
    {
        // A missing precision defaults to 18, and scale can never exceed precision. For example,
        // precision null and scale 4 gives DECIMAL(18,4), and 50 and 60 give DECIMAL(38,38).
        var precision = Math.Clamp(c.Precision ?? 18, 1, 38);
        // Precision is clamped first, so it is already within 1 to 38 when used as the upper bound
        // for scale.
        var scale = Math.Clamp(c.Scale ?? 0, 0, precision);
        return string.Format(CultureInfo.InvariantCulture, "DECIMAL({0},{1})", precision, scale);
    }

    /// <summary>
    /// A missing scale becomes 7, the largest fractional-second precision SQL Server accepts. A
    /// scale of 9 is also cut to 7.
    /// </summary>
    private static int Fraction(int? scale) => Math.Clamp(scale ?? 7, 0, 7);

    /// <summary>Rebuilds native type text from introspected metadata.</summary>
    private static string FormatNative(string type, NativeColumnInfo n)
    {
        // For example, nvarchar with length 100 gives "nvarchar(100)", datetime2 with scale 3
        // gives "datetime2(3)", and datetime or int falls through as the bare lowercase name.
        var invariant = CultureInfo.InvariantCulture;
        return type switch
        {
            // A length of -1 stands for (max).
            "char" or "nchar" or "varchar" or "nvarchar" or "binary" or "varbinary" =>
                n.Length == -1 ? type + "(max)" : string.Format(invariant, "{0}({1})", type, n.Length),
            "decimal" or "numeric" => string.Format(invariant, "{0}({1},{2})", type, n.Precision, n.Scale),
            "time" or "datetime2" or "datetimeoffset" => string.Format(invariant, "{0}({1})", type, n.Scale),
            _ => type
        };
    }
}
