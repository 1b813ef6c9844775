using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>
/// Deduce el tipo de una columna a partir de sus valores y propone la anchura de los textos.
/// </summary>
internal sealed class ColumnStats
{
    private bool _bool, _integer, _decimal, _date, _onlyMidnight;
    private long _min, _max;
    private int _intDigits, _scale, _maxLength, _values;

    public ColumnStats(string name)
    {
        // Every flag starts true. ToNative picks the first one still set, in the order logical,
        // integer, decimal, date, then text.
        _bool = _integer = _decimal = _date = _onlyMidnight = true;
        Name = name;
    }

    public string Name { get; }

    public NativeColumnInfo ToNative()
    {
        var c = CultureInfo.InvariantCulture;
        string type;
        int? length = null, precision = null, scale = null;

        // A column with no values defaults to texto(50).
        if (_values == 0)
        {
            type = "texto(50)";
            length = 50;
        }
        else if (_bool)
        {
            type = "lógico";
        }
        else if (_integer)
        {
            // The type is entero only if both extremes fit in Int32, otherwise entero largo.
            type = _min >= int.MinValue && _max <= int.MaxValue ? "entero" : "entero largo";
        }
        else if (_decimal)
        {
            scale = Math.Min(_scale, 18);
            // Scale is capped at 18, and precision is the integer digits (at least 1) plus scale,
            // clamped to 1..38. With 3 integer digits and scale 2 the type is decimal(5,2). With 0
            // digits and scale 4 it is decimal(5,4).
            precision = Math.Clamp(Math.Max(_intDigits, 1) + scale.Value, 1, 38);
            type = string.Format(c, "decimal({0},{1})", precision, scale);
        }
        else if (_date)
        {
            type = _onlyMidnight ? "fecha" : "fecha y hora";
        }
        else if (_maxLength <= 4000)
        {
            // Lo observado, redondeado hacia arriba al escalón siguiente.
            length = RoundLength(_maxLength);
            type = string.Format(c, "texto({0})", length);
        }
        else
        {
            type = "texto";
        }

        return new NativeColumnInfo(Name, type, length, precision, scale, true, false);
    }

    internal static int RoundLength(int observed)
    {
        // A length of 37 becomes 50 and 256 becomes 500. Above 4000 the value is returned
        // unchanged, but ToNative only rounds up to 4000.
        ReadOnlySpan<int> steps = [10, 20, 50, 100, 255, 500, 1000, 2000, 4000];

        foreach (var step in steps)
            if (observed <= step) return step;

        return observed; // muy larga: no se acota por arriba
    }
}
