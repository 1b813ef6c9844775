/*
 * Builds a target schema from source table models in two passes. The first pass gives each table a
 * schema and a fitted, collision-free name, maps each column through global and per-column rules,
 * and records a per-table lookup from source column names to target names. The second pass uses
 * those lookups to rename primary key, index and foreign key columns. It drops any foreign key
 * whose referenced table is not among the mapped tables and records a warning. Each column also
 * gets a status that compares the source and target shapes.
 */
using ValsaRo.Abstractions;

namespace ValsaRo.Core.Mapping;

public sealed record TableMapping(TableModel Source, TableModel Target, IReadOnlyList<ColumnMapping> Columns, string? Where);

public sealed record SchemaMappingResult(IReadOnlyList<TableMapping> Tables, IReadOnlyList<string> Warnings);

public sealed class SchemaMapper
{
    public SchemaMappingResult Map(IReadOnlyList<TableModel> sourceTables, string targetSchema, MappingRules rules, IDbProvider target, bool preserveDefaults)
    {
        ArgumentNullException.ThrowIfNull(sourceTables);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(target);
        var maxLength = target.Dialect.MaxIdentifierLength;
        var warnings = new List<string>();
        // Keyed by the source qualified name, case-insensitively, so foreign keys can find the
        // table they reference in the second pass.
        var tableNames = new Dictionary<string, (string Schema, string Name)>(StringComparer.OrdinalIgnoreCase);
        var columnNames = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // Names already taken are tracked per target schema, so two schemas may each hold a table
        // with the same name.
        var usedByTableTarget = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var staged = new List<(TableModel Source, string Schema, string Name, List<ColumnMapping> Columns, string? Where)>();
        foreach (var source in sourceTables)
        {
            var rename = rules.FindTableRule(source.Name);
            // A blank targetSchema keeps each table's own schema, normalized for the target
            // dialect.
            var schema = string.IsNullOrWhiteSpace(targetSchema) ? target.Dialect.NormalizeIdentifier(source.Schema) : targetSchema;
            if (!usedByTableTarget.TryGetValue(schema, out var usedTables)) { usedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase); usedByTableTarget[schema] = usedTables; }
            // The table name must satisfy both dialect limits, so the smaller of the two is used.
            var tableLimit = Math.Min(maxLength, target.Dialect.MaxTableNameLength);
            var naturalName = rename?.TargetName ?? target.Dialect.NormalizeIdentifier(source.Name);
            var fitted = Identifiers.Fit(naturalName, tableLimit);
            var targetName = Unique(fitted, usedTables, tableLimit);
            // If fitting changed the name, the warning blames length; if only Unique changed it,
            // the warning blames a collision.
            if (!string.Equals(targetName, naturalName, StringComparison.Ordinal)) warnings.Add(fitted != naturalName
                ? $"La tabla {source.QualifiedName} se renombró a '{targetName}' por la longitud máxima del destino ({tableLimit})."
                : $"La tabla {source.QualifiedName} se renombró a '{targetName}' porque el nombre ya existía en el destino.");
            tableNames[source.QualifiedName] = (schema, targetName);
            var colMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            columnNames[source.QualifiedName] = colMap;
            var usedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var columns = new List<ColumnMapping>(source.Columns.Count);
            foreach (var column in source.Columns)
            {
                var mapped = MapColumn(source, column, rules, target, preserveDefaults, usedColumns, maxLength);
                colMap[column.Name] = mapped.Target.Name;
                columns.Add(mapped);
            }
            // Staged rather than finished here because a foreign key may reference a table that
            // comes later in sourceTables, and its target names are only known after this loop
            // ends.
            staged.Add((source, schema, targetName, columns, rename?.Where));
        }
        var tables = new List<TableMapping>(staged.Count);
        foreach (var (source, schema, name, columns, where) in staged)
        {
            var colMap = columnNames[source.QualifiedName];
            // Rename falls back to the original name for any column missing from the map.
            var pk = source.PrimaryKey.Select(c => Rename(colMap, c)).ToList();
            // Index names only need to be unique within one table.
            var usedIndexNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var indexes = source.Indexes.Select(i => new IndexModel(Unique(Identifiers.Fit(target.Dialect.NormalizeIdentifier(i.Name), maxLength), usedIndexNames, maxLength), i.Columns.Select(c => Rename(colMap, c)).ToList(), i.Unique)).ToList();
            var foreignKeys = new List<ForeignKeyModel>();
            foreach (var fk in source.ForeignKeys)
            {
                var refKey = fk.RefSchema + "." + fk.RefTable;
                // A foreign key to a table that is not being mapped is skipped and produces a
                // warning.
                if (!tableNames.TryGetValue(refKey, out var refTable)) { warnings.Add($"La llave foránea {fk.Name} de {source.QualifiedName} referencia {refKey}, que no se migra; se omite."); continue; }
                var refCols = columnNames[refKey];
                foreignKeys.Add(new ForeignKeyModel(Identifiers.Fit(target.Dialect.NormalizeIdentifier(fk.Name), maxLength), fk.Columns.Select(c => Rename(colMap, c)).ToList(), refTable.Schema, refTable.Name, fk.RefColumns.Select(c => Rename(refCols, c)).ToList()));
            }
            var targetTable = new TableModel(schema, name, columns.Select(c => c.Target).ToList(), pk, indexes, foreignKeys, source.EstimatedRows);
            tables.Add(new TableMapping(source, targetTable, columns, where));
        }
        return new SchemaMappingResult(tables, warnings);
    }

    private static ColumnMapping MapColumn(TableModel table, ColumnModel source, MappingRules rules, IDbProvider target, bool preserveDefaults, HashSet<string> usedColumns, int maxLength)
    {
        // Defaults are dropped unless preserveDefaults is set.
        var mapped = source with { DefaultExpression = preserveDefaults ? source.DefaultExpression : null };
        var decision = "Automática";
        // Only the first matching global rule is applied.
        var rule = rules.GlobalRules.FirstOrDefault(r => r.Matches(source));
        if (rule is not null)
        {
            // When the rule changes the type, any length, precision or scale it leaves unset is
            // cleared rather than carried over from the old type. For example, a rule mapping
            // String(50) to Int64 with no length gives Length null.
            mapped = mapped with
            {
                Type = rule.TargetType ?? mapped.Type,
                Length = rule.Length ?? (rule.TargetType.HasValue ? null : mapped.Length),
                Precision = rule.Precision ?? (rule.TargetType.HasValue ? null : mapped.Precision),
                Scale = rule.Scale ?? (rule.TargetType.HasValue ? null : mapped.Scale)
            };
            decision = rule.Describe();
        }
        var columnRule = rules.FindColumnRule(table.Name, source.Name);
        // The column rule runs after the global rule and overrides it. Fields it leaves unset keep
        // their current values and are not cleared.
        if (columnRule is not null)
        {
            mapped = mapped with { Name = columnRule.TargetName ?? mapped.Name, Type = columnRule.TargetType ?? mapped.Type, Length = columnRule.Length ?? mapped.Length, Precision = columnRule.Precision ?? mapped.Precision, Scale = columnRule.Scale ?? mapped.Scale, Nullable = columnRule.Nullable ?? mapped.Nullable };
            decision = "Regla de columna";
        }
        // A default written for the original type is dropped once the type changes.
        if (mapped.Type != source.Type) mapped = mapped with { DefaultExpression = null };
        // Identity is kept only on Int32, Int64 or Decimal columns.
        if (mapped.IsIdentity && mapped.Type is not (CanonicalType.Int32 or CanonicalType.Int64 or CanonicalType.Decimal)) mapped = mapped with { IsIdentity = false };
        // A rule's target name is used without dialect normalization, but it is still fitted to
        // the length limit and made unique within the table.
        var colName = Unique(Identifiers.Fit(columnRule?.TargetName ?? target.Dialect.NormalizeIdentifier(mapped.Name), maxLength), usedColumns, maxLength);
        mapped = mapped with { Name = colName };
        mapped = mapped with { SourceNativeType = target.TypeMapper.ToNative(mapped) };
        return new ColumnMapping(source, mapped, ComputeStatus(source, mapped), decision);
    }

    public static MappingStatus ComputeStatus(ColumnModel source, ColumnModel target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // Narrowing is checked first, so it yields Review even when other attributes also changed.
        // Direct requires the type, length, precision and scale all to match.
        if (IsNarrower(source, target)) return MappingStatus.Review;
        return source.Type == target.Type && source.Length == target.Length && source.Precision == target.Precision && source.Scale == target.Scale ? MappingStatus.Direct : MappingStatus.Converted;
    }

    private static bool IsNarrower(ColumnModel s, ColumnModel t)
    {
        // For the same type, or text to text, a positive target length is narrower when the source
        // is unbounded (null or 0) or longer. Text with no length to String(4000) is narrower, and
        // so is String(100) to String(50). Lower precision or scale also counts.
        if (s.Type == t.Type || IsText(s.Type) && IsText(t.Type))
            return t.Length.HasValue && t.Length.Value > 0 && (!s.Length.HasValue || s.Length.Value == 0 || s.Length.Value > t.Length.Value)
                || t.Precision.HasValue && s.Precision.HasValue && t.Precision.Value < s.Precision.Value
                || t.Scale.HasValue && s.Scale.HasValue && t.Scale.Value < s.Scale.Value;
        // Integer widening is fine, but going down in rank is not. Int64 to Decimal passes (3 to
        // 5), while Decimal to Int32 is narrower (5 to 2).
        var sr = IntegerRank(s.Type); var tr = IntegerRank(t.Type);
        if (sr > 0 && tr > 0) return tr < sr;
        // Any other type change needs review unless the target is Text, Single or Double.
        return t.Type != CanonicalType.Text && t.Type is not (CanonicalType.Single or CanonicalType.Double);
    }

    private static bool IsText(CanonicalType t) => t is CanonicalType.FixedString or CanonicalType.String or CanonicalType.Text;
    private static int IntegerRank(CanonicalType t) => t switch { CanonicalType.Int16 => 1, CanonicalType.Int32 => 2, CanonicalType.Int64 => 3, CanonicalType.Decimal => 5, _ => 0 };

    private static string Rename(IReadOnlyDictionary<string, string> map, string name) => map.TryGetValue(name, out var renamed) ? renamed : name;

    private static string Unique(string name, HashSet<string> used, int maxLength)
    {
        // Tries name, then name_2, name_3 and so on, and adds whichever is free to used. If a
        // suffix would exceed maxLength, the base is cut to make room but keeps at least one
        // character. With maxLength 10 and "ABCDEFGHIJ" already taken, the result is "ABCDEFGH_2".
        // A maxLength of zero or less means no truncation.
        var candidate = name; var i = 2;
        while (!used.Add(candidate))
        {
            var suffix = $"_{i++}";
            candidate = (maxLength > 0 && name.Length + suffix.Length > maxLength ? name[..Math.Max(1, maxLength - suffix.Length)] : name) + suffix;
        }
        return candidate;
    }
}
