namespace ValsaRo.Abstractions.Helpers;

using System.Text;

/// <summary>
/// Splits DDL scripts into executable statements at lines ending in a semicolon; empty segments
/// are dropped and the trailing semicolon is removed (MySQL/PostgreSQL reject the
/// ADO.NET-prohibited terminator).
/// </summary>
public static class SqlStatementSplitter
{
    public static IReadOnlyList<string> Split(string script)
    {
        ArgumentNullException.ThrowIfNull(script);
        var statements = new List<string>();
        var current = new StringBuilder();
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF scripts.
        foreach (var lineRaw in script.Split('\n'))
        {
            var line = lineRaw.TrimEnd('\r');
            var trimmed = line.Trim();
            // Blank and comment lines before a statement starts are skipped; inside a statement
            // they are kept.
            if (current.Length == 0 && (trimmed.Length == 0 || trimmed.StartsWith("--", StringComparison.Ordinal)))
                continue;
            if (current.Length > 0)
                current.Append('\n');
            current.Append(line);
            // A statement ends only on a line whose trimmed text ends in ';'. For example, "A; B;"
            // stays one statement, "A; B".
            if (trimmed.EndsWith(';'))
                Add(statements, current);
        }
        // This flushes a final statement that has no terminator.
        Add(statements, current);
        return statements;
    }

    private static void Add(List<string> statements, StringBuilder current)
    {
        var candidate = current.ToString().Trim();
        current.Clear();
        // Drop the trailing terminator.
        if (candidate.EndsWith(';'))
            candidate = candidate[..^1].TrimEnd();
        // A line holding only ";" yields no statement.
        if (candidate.Length > 0)
            statements.Add(candidate);
    }
}
