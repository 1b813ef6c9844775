/*
 * Converts one source row into a destination row column by column, in the order the table mapping
 * gives, and reports the first problem it finds as a RowIssue. Each value is converted to the
 * target column's canonical type. NULLs are then checked against the target's nullability, and
 * non-null values against the target's declared size. When a value is too large, the issue carries
 * a widened copy of the target column and its native type name from the target type mapper, so a
 * caller can propose a schema change.
 */
using System.Diagnostics.CodeAnalysis;
using ValsaRo.Abstractions;
using ValsaRo.Core.Mapping;

namespace ValsaRo.Core.Data;

/// <summary>Problema encontrado al convertir o insertar una fila.</summary>
/// <param name="Column">Columna de origen.</param>
/// <param name="Reason">Qué falló.</param>
/// <param name="Suggestion">Cómo resolverlo.</param>
/// <param name="SuggestedTarget">Columna de destino con la solución aplicada, si la hay.</param>
public sealed record RowIssue(
    string Column,
    string Reason,
    string? Suggestion = null,
    ColumnModel? SuggestedTarget = null);

/// <summary>
/// Pasa una fila del dialecto de origen al del destino: renombra por índice, convierte cada
/// valor al tipo canónico de la columna de destino y comprueba que entre donde toca.
/// </summary>
public sealed class RowConverter
{
    private readonly TableMapping _mapping;
    private readonly ITypeMapper _targetTypes;

    public RowConverter(TableMapping mapping, ITypeMapper targetTypeMapper)
    {
        _mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));
        _targetTypes = targetTypeMapper ?? throw new ArgumentNullException(nameof(targetTypeMapper));
    }

    /// <summary>
    /// The arrays are positional: source[i] and destination[i] both belong to mapping column i.
    /// Processing stops at the first failing column and returns false with the issue. Destination
    /// then still holds the values already written for earlier columns.
    /// </summary>
    public bool TryConvert(object?[] source, object?[] destination, [NotNullWhen(false)] out RowIssue? issue)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        var columns = _mapping.Columns;
        for (int col = 0; col < columns.Count; col++)
        {
            ColumnModel from = columns[col].Source;
            ColumnModel to = columns[col].Target;

            object? value;
            try
            {
                // Only format, cast, overflow and argument exceptions become a RowIssue; any other
                // exception from the conversion propagates to the caller.
                value = ValueConverter.Convert(source[col], to.Type);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
                issue = new RowIssue(
                    from.Name,
                    $"El valor de '{from.Name}' no se puede convertir a {to.SourceNativeType}: {ex.Message}",
                    "Revise el tipo de destino de la columna o agregue una regla de mapeo.");
                return false;
            }

            // A DBNull result skips the size checks and is rejected only when the target column is
            // not nullable.
            if (value is DBNull)
            {
                if (!to.Nullable)
                {
                    issue = new RowIssue(
                        from.Name,
                        $"La columna '{to.Name}' no admite NULL en el destino y el valor de origen es NULL.",
                        "Permita NULL en la columna de destino o defina un valor por defecto.");
                    return false;
                }
            }
            else if (!Fits(from, to, value, out issue))
            {
                return false;
            }

            destination[col] = value;
        }

        issue = null;
        return true;
    }

    private bool Fits(ColumnModel sourceColumn, ColumnModel target, object? value, [NotNullWhen(false)] out RowIssue? issue)
    {
        issue = null;
        switch (target.Type)
        {
            case CanonicalType.Decimal when value is decimal number:
                // A missing precision is treated as 38 and a missing scale as 0.
                var precision = target.Precision ?? 38;
                var scale = target.Scale ?? 0;
                var integerDigits = IntegerDigits(number);
                // Only the integer part is checked: precision minus scale digits may come before
                // the point, and extra fractional digits are not reported. For decimal(5,2) and
                // 1234.5 there are 4 integer digits against 3 allowed. Needed is then min(38, 4 +
                // 2) = 6, so the suggestion is precision 6 with the same scale.
                if (integerDigits > precision - scale)
                {
                    int needed = Math.Min(38, integerDigits + scale);
                    issue = new RowIssue(
                        sourceColumn.Name,
                        $"El valor {number.ToString(System.Globalization.CultureInfo.InvariantCulture)} de '{sourceColumn.Name}' no cabe en {target.SourceNativeType}.",
                        $"Ampliar {target.SourceNativeType} a {_targetTypes.ToNative(target with { Precision = needed })}.",
                        target with { Precision = needed });
                    return false;
                }
                return true;

            // Runs only when the target declares a positive length; a null or zero length means no
            // limit is checked. A 14-character text against length 10 yields a suggested length of
            // 14, the exact size needed.
            case CanonicalType.String or CanonicalType.FixedString when target.Length is > 0 and int length &&
                                          value is string text &&
                                          text.Length > length:
                issue = new RowIssue(
                    sourceColumn.Name,
                    $"El texto de '{sourceColumn.Name}' tiene {text.Length} caracteres y {target.SourceNativeType} admite {target.Length}.",
                    $"Ampliar {target.SourceNativeType} a {_targetTypes.ToNative(target with { Length = text.Length })}.",
                    target with { Length = text.Length });
                return false;

            // Same rule as for strings, measured in bytes.
            case CanonicalType.Binary when target.Length is > 0 and int capacity &&
                                           value is byte[] blob &&
                                           blob.Length > capacity:
                issue = new RowIssue(
                    sourceColumn.Name,
                    $"El binario de '{sourceColumn.Name}' tiene {blob.Length} bytes y {target.SourceNativeType} admite {target.Length}.",
                    $"Ampliar {target.SourceNativeType} a {_targetTypes.ToNative(target with { Length = blob.Length })}.",
                    target with { Length = blob.Length });
                return false;

            // Other types, and values whose runtime type does not match the case pattern, pass
            // without a size check.
            default:
                return true;
        }
    }

    /// <remarks>
    /// Cuenta los dígitos de la parte entera del valor absoluto; una parte entera nula cuenta como cero dígitos.
    /// </remarks>
    internal static int IntegerDigits(decimal value)
    {
        // For -123.45 the truncated absolute value is 123, whose text "123" gives 3 digits; 0.7
        // truncates to 0.
        decimal whole = decimal.Truncate(Math.Abs(value));
        return whole == 0 ? 0 : whole.ToString("0", System.Globalization.CultureInfo.InvariantCulture).Length;
    }
}
