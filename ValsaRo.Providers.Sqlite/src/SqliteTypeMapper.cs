/*
 * Translates between SQLite declared column types and the canonical column model, in both
 * directions. ToCanonical normalizes the declared type, matches its base name against a table of
 * known spellings and hands anything unrecognized to ByAffinity's substring rules. Length,
 * precision and scale come from the NativeColumnInfo fields, never from the text inside the
 * parentheses. ToNative emits one fixed spelling per canonical type, and every spelling it emits
 * appears in ToCanonical's table.
 */
using System;
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sqlite;

/// <summary>
/// SQLite no tiene tipos de verdad: la afinidad de la columna es lo que manda
/// (documentación oficial, §3.1), así que el mapeo se hace sobre el TIPO
/// DECLARADO —donde habitan DATE/GUID/JSON/DECIMAL— y, cuando éste no dice
/// nada útil, sobre la afinidad.
/// </summary>
public sealed class SqliteTypeMapper : ITypeMapper
{
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native);
        // Trimming and upper-casing make the match case-insensitive; this full text, parentheses
        // included, is kept as SourceNativeType.
        var declared = native.NativeType.Trim().ToUpperInvariant();
        var paren = declared.IndexOf('(', StringComparison.Ordinal);
        // Everything from the first '(' is dropped and the rest trimmed again, so "VARCHAR (50)"
        // matches as "VARCHAR" and "DECIMAL(10, 2)" as "DECIMAL".
        var baseType = (paren >= 0 ? declared[..paren] : declared).Trim();
        // A zero or negative length counts as unknown; only the CHAR, VARCHAR and BLOB families
        // below use it.
        int? length = native.Length is > 0 ? native.Length : null;

        // For DECIMAL, no precision and no scale gives (38, 10), while precision 12 with no scale
        // gives (12, 0). VARCHAR becomes String only with a known length, otherwise Text. DateTime
        // keeps a given scale or takes 7, while Time and DateTimeOffset always take 7.
        var (type, columnLength, precision, scale) = baseType switch
        {
            "BOOLEAN" or "BOOL" or "BIT" => (CanonicalType.Boolean, default(int?), default(int?), default(int?)),
            "TINYINT" or "INT2" or "SMALLINT" => (CanonicalType.Int16, default, default, default),
            "INT4" or "INT" or "MEDIUMINT" => (CanonicalType.Int32, default, default, default),
            "INTEGER" or "INT8" or "BIGINT" or "UNSIGNED BIG INT" => (CanonicalType.Int64, default, default, default),
            "DECIMAL" or "NUMERIC" or "MONEY" => (CanonicalType.Decimal, null, native.Precision ?? 38,
                native.Scale ?? (native.Precision is null ? 10 : 0)),
            "REAL" or "DOUBLE" or "FLOAT8" or "DOUBLE PRECISION" or "FLOAT" => (CanonicalType.Double, default, default, default),
            "FLOAT4" => (CanonicalType.Single, default, default, default),
            "CHAR" or "CHARACTER" or "NATIVE CHARACTER" or "NCHAR" => (CanonicalType.FixedString, length, default, default),
            "VARCHAR" or "NVARCHAR" or "VARCHAR2" or "NVARCHAR2" or "VARYING CHARACTER" =>
                (length is not null ? CanonicalType.String : CanonicalType.Text, length, default, default),
            "TEXT" or "CLOB" or "NTEXT" => (CanonicalType.Text, default, default, default),
            "BLOB" or "VARBINARY" or "BINARY" or "IMAGE" => (CanonicalType.Binary, length, default, default),
            "DATE" => (CanonicalType.Date, default, default, default),
            "DATETIME" or "TIMESTAMP" or "DATETIME2" => (CanonicalType.DateTime, default, default, native.Scale ?? 7),
            "TIME" => (CanonicalType.Time, default, default, 7),
            "DATETIMEOFFSET" => (CanonicalType.DateTimeOffset, default, default, 7),
            "UUID" or "GUID" or "UNIQUEIDENTIFIER" => (CanonicalType.Guid, default, default, default),
            "JSON" => (CanonicalType.Json, default, default, default),
            "XML" => (CanonicalType.Xml, default, default, default),
            _ => ByAffinity(baseType),
        };

        // Nullability, identity, default and comment pass through untouched; only type, length,
        // precision and scale are derived above.
        return new ColumnModel(
            Name: native.Name,
            Type: type,
            Length: columnLength,
            Precision: precision,
            Scale: scale,
            Nullable: native.Nullable,
            IsIdentity: native.IsIdentity,
            DefaultExpression: native.DefaultExpression,
            SourceNativeType: declared,
            Comment: native.Comment);
    }

    public string ToNative(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Invariant culture keeps the numbers written into the type text free of culture-specific
        // formatting.
        var inv = CultureInfo.InvariantCulture;
        // Decimal precision defaults to 18 and is clamped to 1..38, and scale defaults to 0 and is
        // clamped to 0..38, so precision 50 without a scale yields DECIMAL(38,0). String and
        // FixedString without a positive length fall back to TEXT, as does any type not listed.
        return c.Type switch
        {
            CanonicalType.Boolean => "BOOLEAN",
            CanonicalType.Int16 => "SMALLINT",
            CanonicalType.Int32 => "INT",
            CanonicalType.Int64 => "BIGINT",
            CanonicalType.Decimal => string.Format(inv, "DECIMAL({0},{1})",
                Math.Clamp(c.Precision ?? 18, 1, 38), Math.Clamp(c.Scale ?? 0, 0, 38)),
            CanonicalType.Single => "FLOAT4",
            CanonicalType.Double => "DOUBLE",
            CanonicalType.String => c.Length > 0
                ? string.Format(inv, "VARCHAR({0})", c.Length)
                : "TEXT",
            CanonicalType.FixedString => c.Length > 0
                ? string.Format(inv, "CHAR({0})", c.Length)
                : "TEXT",
            CanonicalType.Text => "TEXT",
            CanonicalType.Json or CanonicalType.Xml => "TEXT",  // sin tipo de verdad: como texto
            CanonicalType.Date => "DATE",
            CanonicalType.Time => "TIME",
            CanonicalType.DateTime => "DATETIME",
            CanonicalType.DateTimeOffset => "DATETIMEOFFSET",
            CanonicalType.Binary => "BLOB",
            CanonicalType.Guid => "UUID",
            _ => "TEXT",
        };
    }

    /// <summary>
    /// Reglas de afinidad por subcadena de la documentación oficial, en orden.
    /// </summary>
    internal static (CanonicalType Type, int? Length, int? Precision, int? Scale)
        ByAffinity(string type)
    {
        // The checks run in this order and the first match wins: "FLOATING POINT" contains "INT",
        // so it becomes Int64 despite also containing "FLOA".
        if (type.Contains("INT", StringComparison.Ordinal))
        {
            return (CanonicalType.Int64, default, default, default);
        }
        // The ordinal tests are case-sensitive; they match because ToCanonical always passes an
        // upper-cased name.
        if (type.Contains("CHAR", StringComparison.Ordinal)
            || type.Contains("CLOB", StringComparison.Ordinal)
            || type.Contains("TEXT", StringComparison.Ordinal))
        {
            return (CanonicalType.Text, default, default, default);
        }
        if (type.Contains("BLOB", StringComparison.Ordinal))
        {
            return (CanonicalType.Binary, default, default, default);
        }
        if (type.Contains("REAL", StringComparison.Ordinal)
            || type.Contains("FLOA", StringComparison.Ordinal)
            || type.Contains("DOUB", StringComparison.Ordinal))
        {
            return (CanonicalType.Double, default, default, default);
        }
        // A name containing none of the substrings, such as "NUMBER", ends up as Text.
        return (CanonicalType.Text, default, default, default);
    }
}
