/*
 * Converts column types in both directions between the canonical model and DB2 for IBM i
 * declarations. ToCanonical trims and uppercases the native declaration, cuts it to its base name
 * with BaseType, and picks the canonical type, length, precision and scale from a switch. ToNative
 * goes the other way and uses DecimalType for decimals. The two constructor options are fixed for
 * the instance: one affects only reading FOR BIT DATA columns, the other only writing text.
 * Db2iSchemaWriter reads TextCcsid to decide whether to fit text columns to the row, and shares
 * its MaxVarchar and MaxRowBytes limits with ToNative.
 */
using System;
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Db2i;

/// <summary>
/// Traduce tipos entre el modelo canónico y DB2 for IBM i.
/// </summary>
public sealed class Db2iTypeMapper : ITypeMapper
{
    /// <summary>
    /// When true, CHAR and VARCHAR declared FOR BIT DATA read back as FixedString and String
    /// instead of Binary.
    /// </summary>
    private readonly bool _convert65535;
    /// <summary>
    /// When set, ToNative declares String, FixedString, Text, Json and Xml as VARCHAR, CHAR or CLOB
    /// with this CCSID. When null, they take the NVARCHAR, NCHAR or NCLOB forms.
    /// </summary>
    private readonly int? _textCcsid;

    public Db2iTypeMapper(bool convert65535 = true, int? textCcsid = null)
    { _convert65535 = convert65535; _textCcsid = textCcsid; }

    /// <summary>CCSID al que se fuerza el texto, o <see langword="null"/> si se deja como viene.</summary>
    public int? TextCcsid => _textCcsid;

    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // Normalizing here lets the ordinal checks and switch below match regardless of case or
        // surrounding spaces. The normalized text is also passed into the returned model.
        var origin = native.NativeType.Trim().ToUpperInvariant();
        // For example, "VARCHAR(50) FOR BIT DATA" gives "VARCHAR" and "DECIMAL(10,2)" gives
        // "DECIMAL".
        var baseName = BaseType(origin);
        var bit = origin.Contains("FOR BIT DATA", StringComparison.Ordinal);
        // A zero or negative length becomes null. A VARCHAR reported with Length 0 therefore maps
        // to a String with no length, which ToNative later writes as a CLOB form.
        var len = native.Length is > 0 ? native.Length : null;

        // Any base name not listed maps to Text. SMALLINT maps to Int16, so a Boolean written as
        // SMALLINT reads back as Int16.
        var (type, length, precision, scale) = baseName switch
        {
            "SMALLINT" => (CanonicalType.Int16, (int?)null, (int?)null, (int?)null),
            "INTEGER" or "INT" => (CanonicalType.Int32, null, null, null),
            "BIGINT" => (CanonicalType.Int64, null, null, null),
            "DECIMAL" or "NUMERIC" => (CanonicalType.Decimal, null, native.Precision, native.Scale ?? 0),
            "DECFLOAT" => (CanonicalType.Double, null, null, null),
            "REAL" => (CanonicalType.Single, null, null, null),
            "DOUBLE" or "FLOAT" => (CanonicalType.Double, null, null, null),
            // FOR BIT DATA sólo se trata como binario si no se convierte el CCSID 65535.
            "CHAR" or "CHARACTER" when bit && !_convert65535 => (CanonicalType.Binary, len, null, null),
            "CHAR" or "CHARACTER" => (CanonicalType.FixedString, len, null, null),
            "VARCHAR" when bit && !_convert65535 => (CanonicalType.Binary, len, null, null),
            "VARCHAR" => (CanonicalType.String, len, null, null),
            "GRAPHIC" or "NCHAR" => (CanonicalType.FixedString, len, null, null),
            "NVARCHAR" or "VARG" or "VARGRAPHIC" => (CanonicalType.String, len, null, null),
            "DBCLOB" or "CLOB" or "NCLOB" => (CanonicalType.Text, null, null, null),
            "BINARY" or "VARBIN" or "VARBINARY" => (CanonicalType.Binary, len, null, null),
            "BLOB" => (CanonicalType.Binary, null, null, null),
            "ROWID" => (CanonicalType.Binary, 40, null, null),
            "DATE" => (CanonicalType.Date, null, null, null),
            "TIME" => (CanonicalType.Time, null, null, 0),
            "TIMESTMP" or "TIMESTAMP" => (CanonicalType.DateTime, null, null, native.Scale ?? 6),
            "BOOLEAN" => (CanonicalType.Boolean, null, null, null),
            "XML" => (CanonicalType.Xml, null, null, null),
            _ => (CanonicalType.Text, null, null, null),
        };
        return new ColumnModel(native.Name, type, length, precision, scale, native.Nullable,
            native.IsIdentity, native.DefaultExpression, origin, native.Comment);
    }

    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var inv = CultureInfo.InvariantCulture;
        // Con CCSID forzado, todo el texto se declara con ese CCSID.
        if (_textCcsid is int ccsid && c.Type is CanonicalType.String or CanonicalType.FixedString
            or CanonicalType.Text or CanonicalType.Json or CanonicalType.Xml)
        {
            // Lengths outside the range fall through to CLOB(500M). For example, a String with
            // Length 40000 exceeds MaxVarchar (32740). Json and Xml always take this default.
            return c.Type switch
            {
                CanonicalType.String when c.Length is > 0 and <= Db2iSchemaWriter.MaxVarchar
                    => string.Format(inv, "VARCHAR({0}) CCSID {1}", c.Length, ccsid),
                CanonicalType.FixedString when c.Length is > 0 and <= Db2iSchemaWriter.MaxRowBytes
                    => string.Format(inv, "CHAR({0}) CCSID {1}", c.Length, ccsid),
                _ => string.Format(inv, "CLOB(500M) CCSID {0}", ccsid),
            };
        }
        // Boolean and Int16 both become SMALLINT, so the type does not survive a round trip
        // through ToCanonical. String and FixedString without an in-range length become
        // NCLOB(500M).
        return c.Type switch
        {
            CanonicalType.Boolean => "SMALLINT",
            CanonicalType.Int16 => "SMALLINT",
            CanonicalType.Int32 => "INTEGER",
            CanonicalType.Int64 => "BIGINT",
            CanonicalType.Decimal => DecimalType(c, 63),
            CanonicalType.Single => "REAL",
            CanonicalType.Double => "DOUBLE",
            CanonicalType.String => c.Length is > 0 and <= 16_369
                ? string.Format(inv, "NVARCHAR({0})", c.Length) : "NCLOB(500M)",
            CanonicalType.FixedString => c.Length is > 0 and <= 16_383
                ? string.Format(inv, "NCHAR({0})", c.Length) : "NCLOB(500M)",
            CanonicalType.Text or CanonicalType.Json or CanonicalType.Xml => "NCLOB(500M)",
            CanonicalType.Date => "DATE",
            CanonicalType.Time => "TIME",
            CanonicalType.DateTime or CanonicalType.DateTimeOffset => "TIMESTAMP",
            CanonicalType.Binary => c.Length is > 0 and <= 32_739
                ? string.Format(inv, "VARBINARY({0})", c.Length) : "BLOB(1G)",
            CanonicalType.Guid => "CHAR(36)",
            _ => "NCLOB(500M)",
        };
    }

    // El tipo de la base sin longitud ni precisión.
    internal static string BaseType(string declaration)
    {
        // The cut is at the first '(' or space. With neither present, as in "DATE", the whole
        // declaration is the base name.
        int cut = declaration.IndexOfAny(new[] { '(', ' ' });
        return cut < 0 ? declaration : declaration[..cut];
    }

    internal static string DecimalType(ColumnModel c, int maxPrecision)
    {
        // A missing precision defaults to 18 and a missing scale to 0, giving DECIMAL(18,0). Scale
        // is clamped to the clamped precision, so Precision 70 and Scale 80 with maxPrecision 63
        // give DECIMAL(63,63).
        int p = Math.Clamp(c.Precision ?? 18, 1, maxPrecision), s = Math.Clamp(c.Scale ?? 0, 0, p);
        return FormattableString.Invariant($"DECIMAL({p},{s})");
    }
}
