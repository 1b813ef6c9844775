using System.Globalization;

using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Informix;

public sealed class InformixTypeMapper : ITypeMapper
{
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // The trimmed, upper-cased full name is stored as the column's native type and passed
        // whole to DateTimeType, because the DATETIME qualifier follows the bare name.
        var upperName = native.NativeType.Trim().ToUpperInvariant();
        // The bare name ends at the first '(' or space, so "DECIMAL(10,2)" matches DECIMAL and
        // "DATETIME YEAR TO SECOND" matches DATETIME.
        int bareEnd = upperName.IndexOfAny(['(', ' ']);
        var bare = bareEnd >= 0 ? upperName.Substring(0, bareEnd) : upperName;
        // A zero or negative length is treated as no length.
        var length = native.Length > 0 ? native.Length : null;
        var (type, l, p, s) = bare switch
        {
            "SMALLINT" => (CanonicalType.Int16, (int?)null, (int?)null, (int?)null),
            "INTEGER" or "SERIAL" => (CanonicalType.Int32, (int?)null, (int?)null, (int?)null),
            // Informix SERIAL8 is an 8-byte signed counter -> a 64-bit signed
            // identity. (SERIAL is 4-byte and handled as Int32.)
            "SERIAL8" or "BIGINT" or "INT8" or "BIGSERIAL" => (CanonicalType.Int64, (int?)null, (int?)null, (int?)null),
            // DECIMAL/MONEY with a scale is an exact decimal; without a scale
            // (floating-point DECIMAL(p)) it falls back to Double.
            "DECIMAL" or "MONEY" => native.Scale is null
                ? (CanonicalType.Double, (int?)null, (int?)null, (int?)null)
                : (CanonicalType.Decimal, (int?)null, native.Precision, native.Scale),
            // SMALLFLOAT = IEEE real (4-byte) -> Single
            "SMALLFLOAT" => (CanonicalType.Single, (int?)null, (int?)null, (int?)null),
            "FLOAT" => (CanonicalType.Double, (int?)null, (int?)null, (int?)null),
            // CHAR/NCHAR keep their length
            "CHAR" or "NCHAR" => (CanonicalType.FixedString, length, (int?)null, (int?)null),
            // VARCHAR/NVARCHAR/LVARCHAR -> String with their length
            "NVARCHAR" or "LVARCHAR" or "VARCHAR" => (CanonicalType.String, length, (int?)null, (int?)null),
            "TEXT" or "CLOB" => (CanonicalType.Text, (int?)null, (int?)null, (int?)null),
            "BLOB" or "BYTE" => (CanonicalType.Binary, (int?)null, (int?)null, (int?)null),
            "BOOLEAN" => (CanonicalType.Boolean, (int?)null, (int?)null, (int?)null),
            // DATE has no time-of-day; Informix DATETIME is its own
            // qualifier grammar, parsed by DateTimeType.
            "DATE" => (CanonicalType.Date, (int?)null, (int?)null, (int?)null),
            "DATETIME" => DateTimeType(upperName),
            "INTERVAL" => (CanonicalType.String, 40, (int?)null, (int?)null),
            "JSON" or "BSON" => (CanonicalType.Json, (int?)null, (int?)null, (int?)null),
            _ => (CanonicalType.Text, (int?)null, (int?)null, (int?)null),
        };
        return new ColumnModel(
            native.Name, type, l, p, s,
            native.Nullable, native.IsIdentity,
            native.DefaultExpression, upperName, native.Comment);
    }

    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var inv = CultureInfo.InvariantCulture;
        // String lengths 1-255 give VARCHAR and 256-32739 give LVARCHAR. Any other length,
        // including null, gives TEXT. A Guid is written as CHAR(36), which reads back as FixedString with
        // length 36.
        return c.Type switch
        {
            CanonicalType.Boolean => "BOOLEAN",
            CanonicalType.Int16 => "SMALLINT",
            CanonicalType.Int32 => "INTEGER",
            CanonicalType.Int64 => "BIGINT",
            CanonicalType.Decimal => DecimalType(c),
            // SMALLFLOAT (4-byte IEEE) lets a Single round-trip restore to Single.
            CanonicalType.Single => "SMALLFLOAT",
            CanonicalType.Double => "FLOAT",
            CanonicalType.String => c.Length is > 0 and <= 255 ? string.Format(inv, "VARCHAR({0})", c.Length) :
                c.Length is > 255 and <= 32739 ? string.Format(inv, "LVARCHAR({0})", c.Length) : "TEXT",
            CanonicalType.FixedString => c.Length is > 0 and <= 32767 ?
                    string.Format(inv, "CHAR({0})", c.Length) : "TEXT",
            CanonicalType.Text or CanonicalType.Json or CanonicalType.Xml => "TEXT",
            // DATE has no time-of-day part, so it round-trips as Date and not
            // as a zero-time midnight DateTime.
            CanonicalType.Date => "DATE",
            // The fractional-digit count (0-5, Informix's limit — the
            // maximum precision is DATETIME YEAR TO FRACTION(5)) round-trips
            // both ways.
            CanonicalType.Time =>
                FractionDigits(c) == 0 ? "DATETIME HOUR TO SECOND" : string.Format(inv, "DATETIME HOUR TO FRACTION({0})", FractionDigits(c)),
            CanonicalType.DateTime or CanonicalType.DateTimeOffset =>
                FractionDigits(c) == 0 ? "DATETIME YEAR TO SECOND" : string.Format(inv, "DATETIME YEAR TO FRACTION({0})", FractionDigits(c)),
            CanonicalType.Binary => "BYTE",
            CanonicalType.Guid => "CHAR(36)",
            _ => "TEXT",
        };
    }

    public static int FractionDigits(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // A null scale means 5 digits. Other values are held to 0-5, so Scale 7 gives 5 and -1
        // gives 0.
        return Math.Clamp(c.Scale ?? 5, 0, 5);
    }

    // DSCHEMA DATETIME forms: "YEAR TO DAY" is a date (no overlap with
    // FRACTION); the time grammar carries FRACTION(n) (or a lone FRACTION
    // meaning the default, 3) after HOUR/SECOND/MINUTE; any other DATETIME
    // form (DAY TO SECOND, …) is kept as text.
    private static (CanonicalType Type, int? Length, int? Precision, int? Scale) DateTimeType(string full)
    {
        bool hasYear = full.StartsWith("DATETIME YEAR", StringComparison.Ordinal);
        bool hasHour = full.StartsWith("DATETIME HOUR", StringComparison.Ordinal);
        // "YEAR TO DAY" has no time part, so it maps to Date and ToNative writes it back as DATE.
        if (hasYear && full.EndsWith("TO DAY", StringComparison.Ordinal))
        {
            return (CanonicalType.Date, null, null, null);
        }
        // The single character right after "FRACTION(" is read as the digit count, so "DATETIME
        // HOUR TO FRACTION(3)" gives 3. A bare trailing FRACTION gives 3, and no FRACTION at all
        // gives 0.
        int? fraction = full.Contains("FRACTION(", StringComparison.Ordinal)
            ? full[full.IndexOf("FRACTION(", StringComparison.Ordinal) + 9] - '0'
            : full.EndsWith("FRACTION", StringComparison.Ordinal) ? 3 : 0;
        bool hasTime = full.EndsWith("SECOND", StringComparison.Ordinal)
                       || full.Contains("FRACTION", StringComparison.Ordinal)
                       || full.EndsWith("MINUTE", StringComparison.Ordinal);
        // The YEAR test comes first, so a form starting with YEAR is a DateTime, even one ending
        // in MINUTE.
        if (hasYear && hasTime)
        {
            return (CanonicalType.DateTime, null, null, fraction);
        }
        if (hasHour && hasTime)
        {
            return (CanonicalType.Time, null, null, fraction);
        }
        // Other ranges, such as DAY TO SECOND or YEAR TO MONTH, become String(40), the same as
        // INTERVAL.
        return (CanonicalType.String, 40, null, null);
    }

    private static string DecimalType(ColumnModel c)
    {
        // Precision defaults to 18 and is held to 1-32. Scale defaults to 0 and never exceeds
        // precision, so Precision 40 with Scale 35 gives DECIMAL(32,32).
        int p = Math.Clamp(c.Precision ?? 18, 1, 32);
        int s = Math.Clamp(c.Scale ?? 0, 0, p);
        return string.Format(CultureInfo.InvariantCulture, "DECIMAL({0},{1})", p, s);
    }
}
