using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>
/// Cómo se escribe un valor como texto en un archivo —un CSV o una celda— y cómo se lee de vuelta.
/// </summary>
internal static class ValueText
{
    /// <summary>
    /// Los formatos de fecha admitidos: los ISO siempre, y después los que ponen primero el día o el mes,
    /// según el orden elegido.
    /// </summary>
    public static string[] DateFormats(bool dayFirst)
    {
        // The ISO formats are always included, so "2024-03-05" parses either way. "05/03/2024" is
        // 5 March when dayFirst is set and 3 May otherwise.
        return IsoDates
            .Concat(dayFirst ? DayFirst : MonthFirst)
            .ToArray();
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// FFFFFFF accepts up to seven fractional digits, or none at all.
    /// </summary>
    private static readonly string[] IsoDates =
    [
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss",
    ];

    private static readonly string[] DayFirst =
    [
        "d/M/yyyy", "d/M/yyyy H:mm", "d/M/yyyy H:mm:ss",
        "d/M/yyyy H:mm:ss.FFFFFFF", "d-M-yyyy", "d.M.yyyy", "d/M/yyyy h:mm:ss tt",
    ];

    private static readonly string[] MonthFirst =
    [
        "M/d/yyyy", "M/d/yyyy H:mm", "M/d/yyyy H:mm:ss",
        "M/d/yyyy H:mm:ss.FFFFFFF", "M-d-yyyy", "M/d/yyyy h:mm:ss tt",
    ];

    /// <summary>
    /// El texto de un valor en su forma canónica: las fechas en ISO (solo el día si la columna es de fecha),
    /// los binarios en Base64 y los números con el separador decimal configurado.
    /// </summary>
    public static string Format(object? value, ColumnModel column, FileSource o)
    {
        // A Date column writes only the day and drops the time. "R" keeps double and float
        // round-trippable. Numbers use the configured separator and are never culture-dependent.
        return value switch
        {
            null or DBNull => string.Empty,
            string text => text,
            bool b => b ? "true" : "false",
            DateTime d when column.Type == CanonicalType.Date => d.ToString("yyyy-MM-dd", Inv),
            DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Inv),
            DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", Inv),
            DateOnly d => d.ToString("yyyy-MM-dd", Inv),
            TimeSpan t => t.ToString("c", Inv),
            TimeOnly t => t.ToTimeSpan().ToString("c", Inv),
            // Un binario vacío se escribe «0x».
            byte[] bytes => bytes.Length == 0 ? "0x" : Convert.ToBase64String(bytes),
            Guid g => g.ToString("D"),
            decimal dec => dec.ToString(o.Numbers),
            double dbl => dbl.ToString("R", o.Numbers),
            float flt => flt.ToString("R", o.Numbers),
            IFormattable any => any.ToString(null, o.Numbers),
            _ => value.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// El valor que dice el texto, en el tipo de la columna (el de <see cref="FilesRowReader.ClrType"/>).
    /// Una celda vacía es NULL; el texto se entrega tal cual, y lo demás sin los espacios de los extremos.
    /// </summary>
    public static object? Parse(string? text, ColumnModel column, FileSource o)
    {
        if (string.IsNullOrEmpty(text)) return null;

        var t = text.Trim();
        try
        {
            // Los números, con el separador decimal configurado y sin separador de millares, como
            // los reconoce ColumnStats.
            return column.Type switch
            {
                CanonicalType.Boolean => ParseBoolean(t) ?? throw new FormatException(),
                CanonicalType.Int16 => short.Parse(t, NumberStyles.Integer, o.Numbers),
                CanonicalType.Int32 => int.Parse(t, NumberStyles.Integer, o.Numbers),
                CanonicalType.Int64 => long.Parse(t, NumberStyles.Integer, o.Numbers),
                CanonicalType.Decimal => decimal.Parse(t, NumberStyles.Float, o.Numbers),
                CanonicalType.Single => float.Parse(t, NumberStyles.Float, o.Numbers),
                CanonicalType.Double => double.Parse(t, NumberStyles.Float, o.Numbers),
                CanonicalType.Date or CanonicalType.DateTime => ParseDate(t, o.DayFirst) ?? throw new FormatException(),
                CanonicalType.Time => ParseTime(t, o.DayFirst),
                CanonicalType.DateTimeOffset => DateTimeOffset.Parse(t, Inv, DateTimeStyles.AllowWhiteSpaces),
                CanonicalType.Binary => ParseBinary(t),
                CanonicalType.Guid => Guid.Parse(t),
                _ => (object)text,
            };
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            throw new FormatException($"La columna {column.Name} espera {Describe(column.Type)}, pero trae «{Shorten(text)}».", ex);
        }
    }

    /// <summary>
    /// Lo que dice el texto, o null si no se reconoce.
    /// </summary>
    public static bool? ParseBoolean(string t) => t.ToLowerInvariant() switch
    {
        "true" or "verdadero" or "sí" or "si" => true,
        "false" or "falso" or "no" => false,
        _ => null,
    };

    /// <summary>El día, según el orden de las fechas elegido.</summary>
    public static DateTime? ParseDate(string t, bool dayFirst) =>
        DateTime.TryParseExact(t, DateFormats(dayFirst), Inv, DateTimeStyles.AllowWhiteSpaces, out var d) ? d : null;

    /// <summary>La hora: como intervalo, como la hora de una fecha, o como una hora suelta.</summary>
    private static TimeSpan ParseTime(string t, bool dayFirst)
    {
        // The interval is tried first, so "1.02:00:00" means a day and two hours. Then the time of
        // a full date is tried, then a bare time. A FormatException with no message is thrown when
        // none match.
        if (TimeSpan.TryParse(t, Inv, out var span)) return span;

        if (ParseDate(t, dayFirst) is { } day) return day.TimeOfDay;

        if (DateTime.TryParse(t, Inv, DateTimeStyles.NoCurrentDateDefault, out var onlyTime)) return onlyTime.TimeOfDay;

        throw new FormatException();
    }

    private static byte[] ParseBinary(string t)
    {
        // The "0x" prefix is matched in any case. A bare "0x" decodes to an empty array, the
        // counterpart of what Format writes for empty binaries.
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Convert.FromHexString(t.AsSpan(2));

        return Convert.FromBase64String(t);
    }

    /// <summary>
    /// Caps quoted text at 40 characters plus an ellipsis. A 100-character value shows as 41
    /// characters.
    /// </summary>
    private static string Shorten(string t) => t.Length > 40 ? t[..40] + "…" : t;

    private static string Describe(CanonicalType type) => type switch
    {
        CanonicalType.Boolean => "un valor lógico",
        CanonicalType.Int16 or CanonicalType.Int32 or CanonicalType.Int64 => "un entero válido",
        CanonicalType.Decimal or CanonicalType.Single or CanonicalType.Double => "un número válido (revise el separador decimal)",
        CanonicalType.Date or CanonicalType.DateTime or CanonicalType.DateTimeOffset => "una fecha válida (revise el orden de las fechas)",
        CanonicalType.Time => "una hora válida",
        CanonicalType.Guid => "un GUID",
        _ => "válido",
    };
}
