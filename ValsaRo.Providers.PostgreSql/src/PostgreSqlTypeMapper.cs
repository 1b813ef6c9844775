/*
 * Translates PostgreSQL column types into a provider-neutral ColumnModel and back into PostgreSQL
 * DDL type names, and picks the NpgsqlDbType used when values are written in binary. ToCanonical
 * normalizes the native type name, maps it with its length, precision and scale, and keeps a
 * formatted native spelling alongside. ToNative and DbType both switch on the canonical type and
 * fall back to TEXT for anything they do not map.
 */
using NpgsqlTypes;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.PostgreSql;

public sealed class PostgreSqlTypeMapper : ITypeMapper
{
    /// <summary>
    /// Tipos legibles por la ruta binaria del COPY: se leen tal cual.
    /// </summary>
    internal static readonly IReadOnlySet<string> NativelyReadable =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "int2", "int4", "int8",
            "numeric", "float4", "float8", "money",
            "bool",
            "varchar", "bpchar", "text", "name",
            "date", "time", "timestamp", "timestamptz",
            "bytea", "uuid", "json", "jsonb", "xml",
        };

    /// <summary>
    /// Unknown native types become Text with no length, precision or scale. A numeric with no
    /// declared precision becomes Decimal 38,10, while a declared one keeps its own scale, so
    /// numeric(12,2) gives Decimal 12,2. An unsized varchar becomes Text, but an unsized bpchar
    /// gets length 1.
    /// </summary>
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // Trimming and lowercasing lets input such as " INT4 " match both the switch arms below
        // and the patterns in FormatNative.
        var n = native.NativeType.Trim().ToLowerInvariant();

        (CanonicalType Type, int? Length, int? Precision, int? Scale) mapped = n switch
        {
            "bool" => (CanonicalType.Boolean, null, null, null),
            "int2" => (CanonicalType.Int16, null, null, null),
            "int4" => (CanonicalType.Int32, null, null, null),
            "int8" => (CanonicalType.Int64, null, null, null),
            "numeric" => (CanonicalType.Decimal, null, native.Precision ?? 38, native.Precision is null ? 10 : native.Scale),
            "money" => (CanonicalType.Decimal, null, 19, 2),
            "float4" => (CanonicalType.Single, null, null, null),
            "float8" => (CanonicalType.Double, null, null, null),
            "varchar" => (native.Length is null ? CanonicalType.Text : CanonicalType.String, native.Length, null, null),
            "bpchar" => (CanonicalType.FixedString, native.Length ?? 1, null, null),
            "date" => (CanonicalType.Date, null, null, null),
            "time" => (CanonicalType.Time, null, null, native.Scale),
            "timestamp" => (CanonicalType.DateTime, null, null, native.Scale),
            "timestamptz" => (CanonicalType.DateTimeOffset, null, null, native.Scale),
            "bytea" => (CanonicalType.Binary, null, null, null),
            "uuid" => (CanonicalType.Guid, null, null, null),
            "json" or "jsonb" => (CanonicalType.Json, null, null, null),
            "xml" => (CanonicalType.Xml, null, null, null),
            _ => (CanonicalType.Text, null, null, null),
        };
        var (type, length, precision, scale) = mapped;

        // The normalized name n, not the raw one, is passed to FormatNative, so the stored native
        // spelling is always lowercase.
        return new ColumnModel(native.Name, type, length, precision, scale, native.Nullable,
            native.IsIdentity, native.DefaultExpression, FormatNative(n, native), native.Comment);
    }

    /// <summary>
    /// Precision is clamped to 1..1000 and scale to 0..precision: Precision 2000 with Scale 1500
    /// gives NUMERIC(1000,1000), and Precision 10 with no Scale gives NUMERIC(10,0). A missing
    /// length, or one of zero or less, falls back to TEXT.
    /// </summary>
    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Each arm agrees with the NpgsqlDbType that DbType picks for the same column; for
        // example, a String with no length is declared TEXT and written as Text.
        return c.Type switch
        {
            CanonicalType.Boolean => "BOOLEAN",
            CanonicalType.Int16 => "SMALLINT",
            CanonicalType.Int32 => "INTEGER",
            CanonicalType.Int64 => "BIGINT",
            CanonicalType.Decimal => c.Precision is int p
                ? string.Format(inv, "NUMERIC({0},{1})", Math.Clamp(p, 1, 1000), Math.Clamp(c.Scale ?? 0, 0, Math.Clamp(p, 1, 1000)))
                : "NUMERIC",
            CanonicalType.Single => "REAL",
            CanonicalType.Double => "DOUBLE PRECISION",
            CanonicalType.String => c.Length is > 0 ? string.Format(inv, "VARCHAR({0})", c.Length) : "TEXT",
            CanonicalType.FixedString => c.Length is > 0 ? string.Format(inv, "CHAR({0})", c.Length) : "TEXT",
            CanonicalType.Text => "TEXT",
            CanonicalType.Json => "JSONB",
            CanonicalType.Xml => "XML",
            CanonicalType.Date => "DATE",
            CanonicalType.Time => string.Format(inv, "TIME({0})", Fraction(c.Scale)),
            CanonicalType.DateTime => string.Format(inv, "TIMESTAMP({0})", Fraction(c.Scale)),
            CanonicalType.DateTimeOffset => string.Format(inv, "TIMESTAMPTZ({0})", Fraction(c.Scale)),
            CanonicalType.Binary => "BYTEA",
            CanonicalType.Guid => "UUID",
            _ => "TEXT",
        };
    }

    /// <summary>
    /// NpgsqlDbType con el que la escritura binaria lleva la columna.
    /// </summary>
    internal static NpgsqlDbType DbType(ColumnModel c) => c.Type switch
    {
        CanonicalType.Boolean => NpgsqlDbType.Boolean,
        CanonicalType.Int16 => NpgsqlDbType.Smallint,
        CanonicalType.Int32 => NpgsqlDbType.Integer,
        CanonicalType.Int64 => NpgsqlDbType.Bigint,
        CanonicalType.Decimal => NpgsqlDbType.Numeric,
        CanonicalType.Single => NpgsqlDbType.Real,
        CanonicalType.Double => NpgsqlDbType.Double,
        CanonicalType.String => c.Length is > 0 ? NpgsqlDbType.Varchar : NpgsqlDbType.Text,
        CanonicalType.FixedString => c.Length is > 0 ? NpgsqlDbType.Char : NpgsqlDbType.Text,
        CanonicalType.Text => NpgsqlDbType.Text,
        CanonicalType.Json => NpgsqlDbType.Jsonb,
        CanonicalType.Xml => NpgsqlDbType.Xml,
        CanonicalType.Date => NpgsqlDbType.Date,
        CanonicalType.Time => NpgsqlDbType.Time,
        CanonicalType.DateTime => NpgsqlDbType.Timestamp,
        CanonicalType.DateTimeOffset => NpgsqlDbType.TimestampTz,
        CanonicalType.Binary => NpgsqlDbType.Bytea,
        CanonicalType.Guid => NpgsqlDbType.Uuid,
        // Cualquier otro tipo se guarda en TEXT (ToNative).
        _ => NpgsqlDbType.Text,
    };

    // Los decimales de TIME, TIMESTAMP y sus variantes, entre 0 y 6.
    private static int Fraction(int? scale) => Math.Clamp(scale ?? 6, 0, 6);

    /// <summary>
    /// Rebuilds the declared spelling: a sized varchar or bpchar becomes name(length), a numeric
    /// with precision becomes numeric(p,s) with scale defaulting to 0, and time types carry their
    /// scale. For example, varchar with Length 50 gives varchar(50). Anything else returns the bare
    /// name.
    /// </summary>
    private static string FormatNative(string type, NativeColumnInfo n)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return type switch
        {
            "varchar" or "bpchar" when n.Length is int l => string.Format(inv, "{0}({1})", type, l),
            "numeric" when n.Precision is int p => string.Format(inv, "numeric({0},{1})", p, n.Scale ?? 0),
            "time" or "timestamp" or "timestamptz" when n.Scale is int s => string.Format(inv, "{0}({1})", type, s),
            _ => type,
        };
    }
}
