/*
 * Turns values read from a source into values ready for a destination's parameterized command,
 * choosing the conversion by CanonicalType. GetClrType gives the CLR type used to read a column
 * from the source reader. Convert turns null and DBNull into DBNull.Value. Numbers go through
 * System.Convert with the invariant culture. The other types go to private helpers. The helpers
 * return a value unchanged when it is already the target type, parse strings, and throw
 * FormatException or InvalidCastException for input they do not handle. Canonical types with no
 * case pass through unchanged.
 */
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Core.Data;

/// <summary>
/// Convierte un valor leído desde un origen en un valor utilizable por un comando parametrizado del destino.
/// La conversión a texto usa la cultura invariable.
/// </summary>
public static class ValueConverter
{
    /// <summary>
    /// Shared by every parse and format so the results do not depend on the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Tipo CLR con el que se leen los valores de una columna desde el lector del origen.
    /// </summary>
    public static System.Type GetClrType(CanonicalType type) =>
        type switch
        {
            CanonicalType.Boolean => typeof(bool),
            CanonicalType.Int16 => typeof(short),
            CanonicalType.Int32 => typeof(int),
            CanonicalType.Int64 => typeof(long),
            CanonicalType.Decimal => typeof(decimal),
            CanonicalType.Single => typeof(float),
            CanonicalType.Double => typeof(double),
            CanonicalType.FixedString or CanonicalType.String or CanonicalType.Text => typeof(string),
            CanonicalType.Date or CanonicalType.DateTime => typeof(System.DateTime),
            CanonicalType.Time => typeof(System.TimeSpan),
            CanonicalType.DateTimeOffset => typeof(System.DateTimeOffset),
            CanonicalType.Binary => typeof(byte[]),
            CanonicalType.Guid => typeof(System.Guid),
            _ => typeof(object),
        };

    /// <summary>
    /// The result is boxed as object. For example, a boxed int 42 with Int64 fails the "as long?"
    /// unbox, because a boxed int does not unbox to long, so System.Convert.ToInt64 returns 42L
    /// instead.
    /// </summary>
    public static object Convert(object? value, CanonicalType type)
    {
        // Both forms of missing value become DBNull.Value so the parameter carries a database
        // NULL, and no helper ever sees null.
        if (value is null or System.DBNull)
        {
            return System.DBNull.Value;
        }

        // The "as T?" check only succeeds on an exact boxed type match. Anything else falls to
        // System.Convert, which widens, parses strings and throws OverflowException when a value
        // is out of range. Date keeps only the date part of ToDateTime's result.
        return type switch
        {
            CanonicalType.Boolean => ToBoolean(value),
            CanonicalType.Int16 => value as short? ?? System.Convert.ToInt16(value, Inv),
            CanonicalType.Int32 => value as int? ?? System.Convert.ToInt32(value, Inv),
            CanonicalType.Int64 => value as long? ?? System.Convert.ToInt64(value, Inv),
            CanonicalType.Decimal => value as decimal? ?? System.Convert.ToDecimal(value, Inv),
            CanonicalType.Single => value as float? ?? System.Convert.ToSingle(value, Inv),
            CanonicalType.Double => value as double? ?? System.Convert.ToDouble(value, Inv),
            CanonicalType.FixedString or CanonicalType.String or CanonicalType.Text => ToText(value),
            CanonicalType.Date => ToDateTime(value).Date,
            CanonicalType.DateTime => ToDateTime(value),
            CanonicalType.Time => ToTime(value),
            CanonicalType.DateTimeOffset => ToDateTimeOffset(value),
            CanonicalType.Binary => ToBinary(value),
            CanonicalType.Guid => ToGuid(value),
            _ => value,
        };
    }

    private static object ToBoolean(object value)
    {
        if (value is bool boolValue)
        {
            return boolValue;
        }

        if (value is string text)
        {
            // Trimming and lowercasing make " YES " match "yes" and give true. Blank or
            // whitespace-only text gives false, and any other text throws.
            var normalised = text.Trim().ToLowerInvariant();
            return normalised switch
            {
                "true" or "si" or "sí" or "yes" or "1" or "s" or "t" or "y" => true,
                "false" or "no" or "0" or "f" or "n" or "" => false,
                _ => throw new System.FormatException($"'{text}' no es un valor booleano reconocido."),
            };
        }

        // Non-bool, non-string values are read as a number and count as true when nonzero, so 2.5
        // gives true and 0 gives false.
        return System.Convert.ToDecimal(value, Inv) != 0;
    }

    /// <summary>
    /// Byte arrays become uppercase hex with a prefix, so {0x0A, 0xFF} gives "0x0AFF". Dates drop
    /// trailing zero fraction digits. Booleans become "1" or "0". Other formattable values, such as
    /// numbers, use the invariant culture.
    /// </summary>
    private static string ToText(object value) => value switch
    {
        string text => text,
        // Un carácter llega así cuando el conector lo devuelve como carácter y no como cadena.
        char character => character.ToString(),
        char[] chars => new string(chars),
        byte[] bytes => "0x" + System.Convert.ToHexString(bytes),
        System.Guid guid => guid.ToString("D"),
        System.DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Inv),
        System.DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", Inv),
        bool boolean => boolean ? "1" : "0",
        IFormattable formattable => formattable.ToString(null, Inv),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// A DateTimeOffset keeps its clock time and loses its offset. A DateOnly becomes midnight. Any
    /// unlisted type throws.
    /// </summary>
    private static System.DateTime ToDateTime(object value) => value switch
    {
        System.DateTime dateTime => dateTime,
        System.DateTimeOffset dateTimeOffset => dateTimeOffset.DateTime,
        System.DateOnly date => date.ToDateTime(System.TimeOnly.MinValue),
        string text => System.DateTime.Parse(text, Inv, DateTimeStyles.AllowWhiteSpaces),
        _ => throw new System.InvalidCastException($"No se puede convertir {value.GetType().Name} a fecha."),
    };

    /// <summary>
    /// A DateTime gives only its time of day, and its date is dropped.
    /// </summary>
    private static System.TimeSpan ToTime(object value) => value switch
    {
        System.TimeSpan time => time,
        System.TimeOnly time => time.ToTimeSpan(),
        System.DateTime dateTime => dateTime.TimeOfDay,
        string text => System.TimeSpan.Parse(text.Trim(), Inv),
        _ => throw new System.InvalidCastException($"No se puede convertir {value.GetType().Name} a hora."),
    };

    /// <summary>
    /// A DateTime's ticks are kept with a zero offset, so its clock time is read as UTC whatever
    /// its Kind.
    /// </summary>
    private static System.DateTimeOffset ToDateTimeOffset(object value) => value switch
    {
        System.DateTimeOffset dateTimeOffset => dateTimeOffset,
        System.DateTime dateTime => new System.DateTimeOffset(dateTime.Ticks, System.TimeSpan.Zero),
        string text => System.DateTimeOffset.Parse(text, Inv, DateTimeStyles.AllowWhiteSpaces),
        _ => throw new System.InvalidCastException($"No se puede convertir {value.GetType().Name} a fecha con zona horaria."),
    };

    /// <summary>
    /// A Guid becomes its 16-byte array, and any other type throws.
    /// </summary>
    private static byte[] ToBinary(object value) => value switch
    {
        byte[] bytes => bytes,
        System.Guid id => id.ToByteArray(),
        _ => throw new System.InvalidCastException($"No se puede convertir {value.GetType().Name} a binario."),
    };

    /// <summary>
    /// Only a byte array of exactly 16 bytes is accepted. Other lengths fall through and throw.
    /// </summary>
    private static System.Guid ToGuid(object value) => value switch
    {
        System.Guid guid => guid,
        string text => System.Guid.Parse(text.Trim()),
        // RAW(16) se representa igual que el tipo nativo para que el mismo dato no produzca comparaciones diferentes.
        byte[] bytes when bytes.Length == 16 => new System.Guid(bytes),
        _ => throw new System.InvalidCastException($"No se puede convertir {value.GetType().Name} a GUID."),
    };
}
