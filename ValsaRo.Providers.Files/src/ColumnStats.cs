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

    /// <summary>
    /// Cuenta un valor de la columna: apaga los tipos que no lo admiten, como los leerá ValueText.Parse.
    /// </summary>
    public void Add(string? value, FileSource source)
    {
        // A blank cell is NULL and says nothing about the type.
        if (string.IsNullOrEmpty(value)) return;

        _values++;
        _maxLength = Math.Max(_maxLength, value.Length);
        var t = value.Trim();

        _bool &= ValueText.ParseBoolean(t) is not null;

        if (_integer && long.TryParse(t, NumberStyles.Integer, source.Numbers, out var n))
        {
            _min = _values == 1 ? n : Math.Min(_min, n);
            _max = _values == 1 ? n : Math.Max(_max, n);
        }
        else
        {
            _integer = false;
        }

        if (_decimal && decimal.TryParse(t, NumberStyles.Float, source.Numbers, out var d))
        {
            // The digits left of the separator, without leading zeros: 0.5 has none.
            var whole = decimal.Truncate(Math.Abs(d));
            _intDigits = Math.Max(_intDigits, whole == 0 ? 0 : whole.ToString(CultureInfo.InvariantCulture).Length);
            _scale = Math.Max(_scale, d.Scale);
        }
        else
        {
            _decimal = false;
        }

        if (_date && ValueText.ParseDate(t, source.DayFirst) is { } day)
        {
            _onlyMidnight &= day.TimeOfDay == TimeSpan.Zero;
        }
        else
        {
            _date = false;
        }
    }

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

        return new NativeColumnInfo(Name, type, length, precision, scale, true, false, null, null);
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
