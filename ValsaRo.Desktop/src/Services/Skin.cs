using System.Collections.Generic;
using Avalonia.Media;

namespace ValsaRo.Desktop.Services;

/// <summary>
/// One runtime theme: an id, its display copy, whether it is dark, and the colour (as a hex string) it assigns to each brush key.
/// </summary>
public sealed record Skin(string Key, string Name, string Description, bool IsDark, IReadOnlyDictionary<string, string> Colors)
{
    /// <summary>The skin's own colour for <paramref name="brush"/> as a solid brush, independent of whichever skin is active — for drawing a preview swatch.</summary>
    public IBrush Preview(string brush) => new SolidColorBrush(Color.Parse(Colors[brush]));
}
