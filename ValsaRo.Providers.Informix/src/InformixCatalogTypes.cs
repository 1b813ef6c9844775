using System.Globalization;

namespace ValsaRo.Providers.Informix;

/// <summary>
/// Interpreta <c>syscolumns.coltype</c>/<c>collength</c>: el byte bajo de coltype es el código del tipo y
/// el bit 0x100 marca NOT NULL. El texto que arma <see cref="Describe"/> es el que reconoce
/// <see cref="InformixTypeMapper"/>.
/// </summary>
internal static class InformixCatalogTypes
{
    private const int NotNullFlag = 0x100;

    /// <summary>DATETIME and INTERVAL qualifier codes: YEAR 0, MONTH 2, DAY 4, HOUR 6, MINUTE 8, SECOND 10, FRACTION(n) 10+n.</summary>
    private static string Qualifier(int code) => code switch
    {
        0 => "YEAR",
        2 => "MONTH",
        4 => "DAY",
        6 => "HOUR",
        8 => "MINUTE",
        10 => "SECOND",
        > 10 and <= 15 => string.Create(CultureInfo.InvariantCulture, $"FRACTION({code - 10})"),
        _ => "FRACTION",
    };

    /// <summary>
    /// The type as Informix writes it: CHAR(20), VARCHAR(50), DECIMAL(10,2), DECIMAL(16) for a
    /// floating decimal, DATETIME YEAR TO FRACTION(3), INTERVAL DAY TO SECOND, SERIAL8… Opaque and
    /// built-in extended types (40, 41) take their sysxtdtypes name, e.g. LVARCHAR(2048), BLOB, BSON.
    /// </summary>
    public static string Describe(int coltype, int collength, string? extendedName)
    {
        var ci = CultureInfo.InvariantCulture;
        // DECIMAL and MONEY: precision in the high byte, scale in the low byte (255 = floating).
        string Numeric(string name) => (collength & 0xFF) == 0xFF
            ? string.Format(ci, "{0}({1})", name, collength >> 8)
            : string.Format(ci, "{0}({1},{2})", name, collength >> 8, collength & 0xFF);
        // DATETIME and INTERVAL: start qualifier in bits 4-7, end qualifier in bits 0-3.
        string Range(string name) => $"{name} {Qualifier((collength >> 4) & 0xF)} TO {Qualifier(collength & 0xF)}";

        return (coltype & 0xFF) switch
        {
            0 => string.Format(ci, "CHAR({0})", collength),
            1 => "SMALLINT",
            2 => "INTEGER",
            3 => "FLOAT",
            4 => "SMALLFLOAT",
            5 => Numeric("DECIMAL"),
            6 => "SERIAL",
            7 => "DATE",
            8 => Numeric("MONEY"),
            10 => Range("DATETIME"),
            11 => "BYTE",
            12 => "TEXT",
            // VARCHAR and NVARCHAR keep the maximum size in the low byte.
            13 => string.Format(ci, "VARCHAR({0})", collength & 0xFF),
            14 => Range("INTERVAL"),
            15 => string.Format(ci, "NCHAR({0})", collength),
            16 => string.Format(ci, "NVARCHAR({0})", collength & 0xFF),
            17 => "INT8",
            18 => "SERIAL8",
            19 => "SET",
            20 => "MULTISET",
            21 => "LIST",
            22 => "ROW",
            23 => "COLLECTION",
            40 or 41 when string.Equals(extendedName?.Trim(), "lvarchar", StringComparison.OrdinalIgnoreCase) =>
                string.Format(ci, "LVARCHAR({0})", collength),
            40 or 41 => extendedName?.Trim().ToUpperInvariant() ?? "OPAQUE",
            43 => string.Format(ci, "LVARCHAR({0})", collength),
            45 => "BOOLEAN",
            52 => "BIGINT",
            53 => "BIGSERIAL",
            // Unknown codes keep the number: the mapper falls back to text and the native type still names it.
            var code => string.Format(ci, "TYPE {0}", code),
        };
    }

    /// <summary>Whether the column accepts NULL (the 0x100 flag is clear).</summary>
    public static bool IsNullable(int coltype) => (coltype & NotNullFlag) == 0;

    /// <summary>SERIAL, SERIAL8 and BIGSERIAL generate their own values.</summary>
    public static bool IsSerial(int coltype) => (coltype & 0xFF) is 6 or 18 or 53;
}
