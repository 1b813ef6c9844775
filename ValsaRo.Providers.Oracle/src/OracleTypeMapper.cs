/*
 * Translates column types between Oracle type names and the CanonicalType set in both directions,
 * and picks the managed-driver bind type used when writing values. ToCanonical normalises the
 * native name, reduces it to a base name with BaseName and switches on that. It hands NUMBER to
 * Number and reads timestamp and interval fraction digits through FractionDigits. ToNative goes
 * the other way, with DecimalType clamping precision and scale, and ParameterType takes a column
 * plus a target type string to choose an OracleDbType. Boolean is written as NUMBER(1), but
 * NUMBER(1) reads back as Int16 or Decimal, never Boolean, so a round trip does not restore it.
 */
using System;
using System.Globalization;
using ValsaRo.Abstractions;
namespace ValsaRo.Providers.Oracle;
/// <summary>Maps Oracle column types to canonical types and back. INTEGER/INT/SMALLINT canonicalise to a 38-digit decimal.</summary>
public sealed class OracleTypeMapper : ITypeMapper
{
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // Trimming and upper-casing make matching case-insensitive, so "varchar2(50 char)" lands
        // on the VARCHAR2 arm; its length comes from native.Length, not from the text.
        string full = native.NativeType.Trim().ToUpperInvariant();
        string baseType = BaseName(full);
        // A zero, negative or missing length becomes null. Only the string, fixed-string and sized
        // RAW arms carry it forward, and ToNative turns a null length for those types into CLOB or
        // BLOB.
        int? length = native.Length is > 0 ? native.Length : null;
        // Guarded arms must stay above their unguarded twins. TIMESTAMP with "TIME ZONE" anywhere,
        // LOCAL TIME ZONE included, maps to DateTimeOffset. RAW of exactly 16 bytes maps to Guid.
        // INTERVAL DAY TO SECOND is a duration, read as a TimeSpan: Time, with at most the 7
        // fraction digits a TimeSpan holds. Unknown names fall back to Text.
        var (type, columnLength, precision, scale) = baseType switch
        {
            "NUMBER" => Number(native.Precision, native.Scale),
            "INTEGER" or "INT" or "SMALLINT" => (CanonicalType.Decimal, (int?)null, (int?)38, (int?)0),
            "FLOAT" => (CanonicalType.Double, (int?)null, (int?)null, (int?)null),
            "BINARY_FLOAT" => (CanonicalType.Single, (int?)null, (int?)null, (int?)null),
            "BINARY_DOUBLE" => (CanonicalType.Double, (int?)null, (int?)null, (int?)null),
            "BOOLEAN" => (CanonicalType.Boolean, (int?)null, (int?)null, (int?)null),
            "VARCHAR" or "VARCHAR2" or "NVARCHAR2" => (CanonicalType.String, length, (int?)null, (int?)null),
            "NCHAR" or "CHAR" => (CanonicalType.FixedString, length, (int?)null, (int?)null),
            "NCLOB" or "CLOB" or "LONG" => (CanonicalType.Text, (int?)null, (int?)null, (int?)null),
            "DATE" => (CanonicalType.DateTime, (int?)null, (int?)null, (int?)0),
            "TIMESTAMP" when full.Contains("TIME ZONE", StringComparison.Ordinal) => (CanonicalType.DateTimeOffset, (int?)null, (int?)null, (int?)FractionDigits(full)),
            "TIMESTAMP" => (CanonicalType.DateTime, (int?)null, (int?)null, (int?)FractionDigits(full)),
            "INTERVAL DAY" => (CanonicalType.Time, (int?)null, (int?)null, (int?)Math.Min(FractionDigits(full), 7)),
            "INTERVAL YEAR" => (CanonicalType.String, (int?)30, (int?)null, (int?)null),
            "RAW" when native.Length == 16 => (CanonicalType.Guid, (int?)null, (int?)null, (int?)null),
            "RAW" => (CanonicalType.Binary, length, (int?)null, (int?)null),
            "LONG RAW" or "BLOB" => (CanonicalType.Binary, (int?)null, (int?)null, (int?)null),
            "ROWID" => (CanonicalType.String, (int?)18, (int?)null, (int?)null),
            "UROWID" => (CanonicalType.String, (int?)4000, (int?)null, (int?)null),
            "XMLTYPE" => (CanonicalType.Xml, (int?)null, (int?)null, (int?)null),
            "JSON" => (CanonicalType.Json, (int?)null, (int?)null, (int?)null),
            _ => (CanonicalType.Text, (int?)null, (int?)null, (int?)null)
        };
        // The normalised upper-case type text, not the raw input, is passed on beside the
        // canonical type; name, nullability, identity, default and comment pass through unchanged.
        return new ColumnModel(native.Name, type, columnLength, precision, scale, native.Nullable, native.IsIdentity, native.DefaultExpression, full, native.Comment);
    }

    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Invariant formatting keeps the digits in sizes such as VARCHAR2(100 CHAR) free of
        // culture-specific characters.
        var invariant = CultureInfo.InvariantCulture;
        // DATE read in becomes DateTime with scale 0, so it is written back as TIMESTAMP(0), not
        // DATE. A missing timestamp or interval scale means 6, clamped to 0..9. Strings over 4000
        // or with no length become CLOB, and CHAR is used only up to 2000.
        return c.Type switch
        {
            CanonicalType.Boolean => "NUMBER(1)",
            CanonicalType.Int16 => "NUMBER(5)",
            CanonicalType.Int32 => "NUMBER(10)",
            CanonicalType.Int64 => "NUMBER(19)",
            CanonicalType.Decimal => DecimalType(c.Precision, c.Scale),
            CanonicalType.Single => "BINARY_FLOAT",
            CanonicalType.Double => "BINARY_DOUBLE",
            CanonicalType.String => c.Length is > 0 and <= 4000 ? string.Format(invariant, "VARCHAR2({0} CHAR)", c.Length) : "CLOB",
            CanonicalType.FixedString => c.Length switch
            {
                > 0 and <= 2000 => string.Format(invariant, "CHAR({0} CHAR)", c.Length),
                > 2000 and <= 4000 => string.Format(invariant, "VARCHAR2({0} CHAR)", c.Length),
                _ => "CLOB"
            },
            CanonicalType.Date => "DATE",
            CanonicalType.DateTime => string.Format(invariant, "TIMESTAMP({0})", Math.Clamp(c.Scale ?? 6, 0, 9)),
            CanonicalType.DateTimeOffset => string.Format(invariant, "TIMESTAMP({0}) WITH TIME ZONE", Math.Clamp(c.Scale ?? 6, 0, 9)),
            CanonicalType.Time => string.Format(invariant, "INTERVAL DAY(9) TO SECOND({0})", Math.Clamp(c.Scale ?? 6, 0, 9)),
            CanonicalType.Binary => c.Length is > 0 and <= 2000 ? string.Format(invariant, "RAW({0})", c.Length) : "BLOB",
            CanonicalType.Guid => "RAW(16)",
            _ => "CLOB" // Text, Json, Xml, and anything unknown
        };
    }

    /// <summary>Bind-parameter type for writing a column's values.</summary>
    internal static global::Oracle.ManagedDataAccess.Client.OracleDbType ParameterType(ColumnModel c, string nativeTarget)
    {
        // Upper-casing lets a target such as "raw(16)" or "clob" match the checks below.
        string target = nativeTarget.ToUpperInvariant();
        // Boolean binds as Int16 to suit the NUMBER(1) column ToNative writes for it. Text-like
        // types bind as Clob only when the target is exactly CLOB; a sized VARCHAR2 target, or any
        // other text, binds as Varchar2.
        return c.Type switch
        {
            CanonicalType.Boolean or CanonicalType.Int16 => global::Oracle.ManagedDataAccess.Client.OracleDbType.Int16,
            CanonicalType.Int32 => global::Oracle.ManagedDataAccess.Client.OracleDbType.Int32,
            CanonicalType.Int64 => global::Oracle.ManagedDataAccess.Client.OracleDbType.Int64,
            CanonicalType.Decimal => global::Oracle.ManagedDataAccess.Client.OracleDbType.Decimal,
            CanonicalType.Single => global::Oracle.ManagedDataAccess.Client.OracleDbType.BinaryFloat,
            CanonicalType.Double => global::Oracle.ManagedDataAccess.Client.OracleDbType.BinaryDouble,
            CanonicalType.Date => global::Oracle.ManagedDataAccess.Client.OracleDbType.Date,
            CanonicalType.DateTime => global::Oracle.ManagedDataAccess.Client.OracleDbType.TimeStamp,
            CanonicalType.DateTimeOffset => global::Oracle.ManagedDataAccess.Client.OracleDbType.TimeStampTZ,
            CanonicalType.Time => global::Oracle.ManagedDataAccess.Client.OracleDbType.IntervalDS,
            CanonicalType.Guid => global::Oracle.ManagedDataAccess.Client.OracleDbType.Raw,
            CanonicalType.Binary => target.StartsWith("RAW", StringComparison.Ordinal) ? global::Oracle.ManagedDataAccess.Client.OracleDbType.Raw : global::Oracle.ManagedDataAccess.Client.OracleDbType.Blob,
            _ => target == "CLOB" ? global::Oracle.ManagedDataAccess.Client.OracleDbType.Clob : global::Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2
        };
    }

    /// <summary>
    /// With no precision the result is a 38-digit decimal: whole when the scale is 0, otherwise
    /// with 10 fraction digits, which covers a missing scale too.
    /// </summary>
    private static (CanonicalType, int?, int?, int?) Number(int? precision, int? scale)
    {
        if (precision is null)
        {
            // For example, a bare NUMBER with no precision or scale becomes Decimal(38,10), which
            // ToNative writes back as NUMBER(38,10).
            return scale == 0 ? (CanonicalType.Decimal, (int?)null, (int?)38, (int?)0) : (CanonicalType.Decimal, (int?)null, (int?)38, (int?)10);
        }
        // Whole numbers get the smallest integer type that holds the declared digits: NUMBER(9)
        // becomes Int32, NUMBER(10) becomes Int64, and NUMBER(19) becomes Decimal(19,0).
        if (scale is null or 0)
        {
            return precision switch
            {
                <= 4 => (CanonicalType.Int16, (int?)null, (int?)null, (int?)null),
                <= 9 => (CanonicalType.Int32, (int?)null, (int?)null, (int?)null),
                <= 18 => (CanonicalType.Int64, (int?)null, (int?)null, (int?)null),
                _ => (CanonicalType.Decimal, (int?)null, precision, (int?)0)
            };
        }
        // A negative scale rounds to whole numbers, so it is treated as 0 and its digits are added to
        // the precision: NUMBER(10,-2) holds up to 12 digits and becomes Decimal(12,0).
        int s = Math.Max(scale.Value, 0);
        // A scale larger than the precision raises the precision to match: NUMBER(5,7) gives s = 7
        // and p = max(5, 7) = 7, so the result is Decimal(7,7).
        int p = Math.Max(precision.Value - Math.Min(scale.Value, 0), s);
        // Only the precision is capped at 38; the scale is returned as computed.
        return (CanonicalType.Decimal, (int?)null, Math.Min(p, 38), (int?)s);
    }

    private static string DecimalType(int? precision, int? scale)
    {
        // A missing precision means 38, and values outside 1..38 are pulled into range. The scale
        // then defaults to 0 and cannot exceed the precision, so precision 5 with scale 7 becomes
        // NUMBER(5,5).
        int p = Math.Clamp(precision ?? 38, 1, 38);
        int s = Math.Clamp(scale ?? 0, 0, p);
        return string.Format(CultureInfo.InvariantCulture, "NUMBER({0},{1})", p, s);
    }

    private static string BaseName(string full)
    {
        // INTERVAL and TIMESTAMP names can be written without parentheses, as in "TIMESTAMP WITH
        // TIME ZONE", where the parenthesis split below would keep the whole text and miss their
        // switch arms, so they are matched by prefix first.
        if (full.StartsWith("INTERVAL DAY", StringComparison.Ordinal))
        {
            return "INTERVAL DAY";
        }
        if (full.StartsWith("INTERVAL YEAR", StringComparison.Ordinal))
        {
            return "INTERVAL YEAR";
        }
        if (full.StartsWith("TIMESTAMP", StringComparison.Ordinal))
        {
            return "TIMESTAMP";
        }
        // Other names are cut at the first parenthesis: "VARCHAR2(20 CHAR)" gives "VARCHAR2",
        // while "LONG RAW" stays whole.
        int paren = full.IndexOf('(', StringComparison.Ordinal);
        return (paren >= 0 ? full[..paren] : full).Trim();
    }

    /// <summary>
    /// Reads the integer inside the last parenthesis pair and returns 6 when there is no pair or
    /// its content does not parse.
    /// </summary>
    internal static int FractionDigits(string full)
    {
        int close = full.LastIndexOf(')');
        // Because the last pair wins, "TIMESTAMP(3) WITH LOCAL TIME ZONE" yields 3, and "INTERVAL
        // DAY(2) TO SECOND(9)" yields 9, the seconds digits, which ToCanonical then caps at 7.
        int open = close > 0 ? full.LastIndexOf('(', close) : -1;
        // NumberStyles.None rejects signs and spaces, so "( 3)" or "(-1)" falls back to 6.
        return open >= 0 && int.TryParse(full.AsSpan(open + 1, close - open - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int digits) ? digits : 6;
    }
}
