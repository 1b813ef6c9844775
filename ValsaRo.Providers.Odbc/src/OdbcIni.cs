namespace ValsaRo.Providers.Odbc;

/// <summary>One <c>[Section]</c> of an <c>odbc.ini</c>-style file with its <c>key=value</c> properties.
/// Keys match case-insensitively.</summary>
/// <param name="Name">The section's text, trimmed — a DSN or driver name.</param>
public sealed record OdbcIniSection(string Name)
{
    /// <summary>The section's <c>key=value</c> properties, keyed case-insensitively, values trimmed.</summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The named property's value, or <c>null</c> when this section carries no non-empty value for that key.
    /// Keys are matched case-insensitively.</summary>
    public string? Get(string key) => Values.TryGetValue(key, out var v) && v.Length > 0 ? v : null;
}

/// <summary>A permissive reader for <c>odbc.ini</c>/<c>odbcinst.ini</c>-style text: <c>[Section]</c> headings,
/// trimmed <c>key=value</c> pairs, blank lines and <c>#</c>/<c>;</c>-prefixed comments ignored — no quoting, no
/// continuation lines, no encoding detection. Malformed lines are skipped, never thrown.</summary>
public static class OdbcIni
{
    /// <summary>Parses the text into its sections, in file order; a section heading that appears more than once
    /// yields a separate section for each occurrence.</summary>
    public static IReadOnlyList<OdbcIniSection> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var sections = new List<OdbcIniSection>();
        OdbcIniSection? current = null;

        // Splitting on '\n' alone still handles CRLF text, because Trim drops the trailing '\r'.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            // Comments are recognised only at the start of a line, so a ';' after a value stays
            // part of that value.
            if (line.Length == 0 || line[0] == '#' || line[0] == ';')
            {
                continue;
            }

            // Both brackets are required; a line like "[abc" falls through to key=value parsing.
            if (line[0] == '[' && line[^1] == ']')
            {
                current = new OdbcIniSection(line[1..^1].Trim());
                sections.Add(current);
                continue;
            }

            // Only the first '=' splits the line. For example, "a=b=c" gives key "a" and value
            // "b=c".
            var eq = line.IndexOf('=', StringComparison.Ordinal);
            // Pairs before the first heading are dropped, and eq > 0 drops lines with an empty
            // key.
            if (current is not null && eq > 0)
            {
                // When a key repeats within one section, the last value wins.
                current.Values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        return sections;
    }
}
