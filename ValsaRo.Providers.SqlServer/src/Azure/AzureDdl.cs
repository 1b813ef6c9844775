/*
 * Finds column defaults that name another database with a three-part name, and filestream columns.
 * Adapt returns a table copy with those defaults cleared, Review yields one formatted message per
 * finding, and RemoveUse strips USE lines from DDL text. Quoted literals are blanked before
 * matching, so dotted text inside quotes is never counted.
 */
using System.Text.RegularExpressions;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.SqlServer.Azure;

internal static partial class AzureDdl
{
    /// <summary>
    /// For example, other.dbo.fn() matches, db..fn matches because the middle part may be empty,
    /// and 'a.b.c' does not because it becomes ''.
    /// </summary>
    public static bool ReferencesOtherDatabase(string? expression) =>
        expression is not null && ThreePartName().IsMatch(StringLiteral().Replace(expression, "''"));

    public static bool IsFilestream(ColumnModel column) =>
        column.SourceNativeType.Contains("filestream", StringComparison.OrdinalIgnoreCase);

    public static TableModel Adapt(TableModel table)
    {
        // Returns the same instance when no default needs clearing.
        if (!table.Columns.Any(static column => ReferencesOtherDatabase(column.DefaultExpression))) return table;
        var columns = table.Columns.Select(static column =>
            ReferencesOtherDatabase(column.DefaultExpression) ? column with { DefaultExpression = null } : column).ToList();
        return table with { Columns = columns };
    }

    public static IEnumerable<string> Review(TableModel table)
    {
        foreach (var column in table.Columns)
        {
            if (ReferencesOtherDatabase(column.DefaultExpression))
                yield return AzureSqlText.Format("Ddl_CrossDbDefault", table.QualifiedName, column.Name, column.DefaultExpression!);
            // The two checks are independent, so one column can yield two messages.
            if (IsFilestream(column)) yield return AzureSqlText.Format("Ddl_Filestream", table.QualifiedName, column.Name);
        }
    }

    public static string RemoveUse(string ddl) => UseLine().Replace(ddl, string.Empty);

    [GeneratedRegex(@"(?:\[[^\]]+\]|[A-Za-z_][\w$#@]*)\s*\.\s*(?:\[[^\]]*\]|[A-Za-z_][\w$#@]*)?\s*\.\s*(?:\[[^\]]+\]|[A-Za-z_][\w$#@]*)")]
    private static partial Regex ThreePartName();
    [GeneratedRegex(@"'(?:[^']|'')*'")]
    private static partial Regex StringLiteral();
    /// <summary>
    /// Multiline lets ^ match at each line start, and the line break is removed too, so no blank
    /// line is left behind.
    /// </summary>
    [GeneratedRegex(@"^\s*USE\s+[^\r\n]*\r?\n?", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex UseLine();
}
