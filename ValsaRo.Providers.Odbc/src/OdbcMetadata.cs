using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;

namespace ValsaRo.Providers.Odbc
{
    /// <summary>
    /// Reads tables, columns and indexes through <see cref="OdbcConnection.GetSchema(string)"/> / the ODBC metadata
    /// collections. This reads the metadata of <b>whatever database the connection reaches</b> — the ODBC driver is thin
    /// and the columns below behave the same across engines, so the provider reads every engine through one code path.
    /// The one gap that is <i>not</i> common is primary keys, which are engine specific — see <see cref="OdbcNativeKeys"/>.
    /// </summary>
    public static class OdbcMetadata
    {
        /// <summary>User tables on the connected database (never system or internal).</summary>
        public static IReadOnlyList<OdbcTableInfo> Tables(OdbcConnection connection)
        {
            ArgumentNullException.ThrowIfNull(connection);

            // GetSchema("Tables") lists every table type. The filter keeps only rows whose
            // TABLE_TYPE is TABLE, so views and system tables drop out. Rows with an empty name
            // are dropped as well.
            using var schema = connection.GetSchema("Tables");

            return schema.Rows.Cast<DataRow>()
                .Where(r => string.Equals(Text(r, "TABLE_TYPE"), "TABLE", StringComparison.OrdinalIgnoreCase))
                .Select(r => new OdbcTableInfo(NullIfEmpty(Text(r, "TABLE_SCHEM")), Text(r, "TABLE_NAME")))
                .Where(t => t.Name.Length > 0)
                .ToList();
        }

        /// <summary>Columns of one table, in ordinal order.</summary>
        public static IReadOnlyList<OdbcColumnInfo> Columns(OdbcConnection connection, string? schema, string table)
        {
            ArgumentNullException.ThrowIfNull(connection);

            // Restrictions are positional: catalog, schema, table, column. A missing NULLABLE
            // counts as nullable. A missing ORDINAL_POSITION becomes 0 and sorts first.
            using var columns = connection.GetSchema("Columns", [null, schema, table, null]);

            // GetSchema already filters; the Where is a second guard for providers that return more than asked for.
            return columns.Rows.Cast<DataRow>()
                .Where(r => string.Equals(Text(r, "TABLE_NAME"), table, StringComparison.OrdinalIgnoreCase))
                .Select(r => new OdbcColumnInfo(
                    Text(r, "COLUMN_NAME"),
                    Text(r, "TYPE_NAME"),
                    Int(r, "DATA_TYPE") ?? 0,
                    Int(r, "COLUMN_SIZE", "PRECISION"),
                    Int(r, "DECIMAL_DIGITS", "SCALE"),
                    (Int(r, "NULLABLE") ?? 1) != 0,
                    Int(r, "ORDINAL_POSITION") ?? 0,
                    NullIfEmpty(Text(r, "REMARKS"))))
                .OrderBy(c => c.Ordinal)
                .ToList();
        }

        /// <summary>Index columns with the index shape; statistics rows (<c>TYPE = 0</c>) are skipped.</summary>
        public static IReadOnlyList<OdbcIndexColumn> Indexes(OdbcConnection connection, string? schema, string table)
        {
            ArgumentNullException.ThrowIfNull(connection);

            using var indexes = connection.GetSchema("Indexes", [null, schema, table]);

            // TYPE 0 marks table statistics rather than an index. A missing NON_UNIQUE counts as
            // not unique. Sorting by name and then by ordinal keeps each composite index's columns
            // together, in key order.
            return indexes.Rows.Cast<DataRow>()
                .Where(r => (Int(r, "TYPE") ?? 0) != 0 && Text(r, "INDEX_NAME").Length > 0 && Text(r, "COLUMN_NAME").Length > 0)
                .Select(r => new OdbcIndexColumn(
                    Text(r, "INDEX_NAME"),
                    (Int(r, "NON_UNIQUE") ?? 1) == 0,
                    Int(r, "ORDINAL_POSITION", "SEQ_IN_INDEX") ?? 0,
                    Text(r, "COLUMN_NAME")))
                .OrderBy(i => i.IndexName, StringComparer.Ordinal)
                .ThenBy(i => i.Ordinal)
                .ToList();
        }

        /// <summary>
        /// A missing column and DBNull both give an empty string, so callers test Length rather
        /// than null. Values are trimmed.
        /// </summary>
        private static string Text(DataRow row, string column) =>
            row.Table.Columns.Contains(column) && row[column] is not DBNull
                ? (Convert.ToString(row[column], CultureInfo.InvariantCulture) ?? string.Empty).Trim()
                : string.Empty;

        /// <summary>
        /// Returns the first of the given column names that is present and not null, e.g.
        /// COLUMN_SIZE before PRECISION. A value that does not convert to Int32 throws.
        /// </summary>
        private static int? Int(DataRow row, params string[] columns)
        {
            foreach (var column in columns)
            {
                if (row.Table.Columns.Contains(column) && row[column] is not DBNull)
                {
                    return Convert.ToInt32(row[column], CultureInfo.InvariantCulture);
                }
            }
            return null;
        }

        private static string? NullIfEmpty(string text) => text.Length > 0 ? text : null;
    }
}
