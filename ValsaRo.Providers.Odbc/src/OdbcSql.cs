using System;
using System.Data.Odbc;
using System.Threading;
using System.Threading.Tasks;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.Odbc
{
    /// <summary>
    /// ODBC-side mechanics shared by the generic provider and the engine facades that build on it.
    /// </summary>
    public static class OdbcSql
    {
        /// <summary>
        /// Runs a DDL script statement by statement: the script is split quote- and comment-aware and each statement
        /// executed on its own. A benign <c>DROP TABLE</c> of a missing table is ignored; any other rejection is rethrown
        /// with the engine name and the statement.
        /// </summary>
        public static async Task ExecuteDdlAsync(OdbcConnection connection, string ddl, string engine, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(ddl);

            foreach (var statement in SqlStatementSplitter.Split(ddl))
            {
                // One command per statement, disposed before the next one runs. A timeout of 0
                // means no limit, so long DDL is not cut off.
                await using var command = connection.CreateCommand();
                command.CommandText = statement;
                command.CommandTimeout = 0;

                try
                {
                    await command.ExecuteNonQueryAsync(ct);
                }
                catch (OverflowException)
                {
                    // The statement ran: System.Data.Odbc overflows afterwards, reading the row count
                    // that some 64-bit drivers return for DDL (dotnet/runtime#31533).
                }
                catch (OdbcException ex) when (IsDrop(statement) && IsMissingTable(ex))
                {
                    // dropping something missing is the rollback path, not a failure
                }
                catch (OdbcException ex)
                {
                    throw new InvalidOperationException(
                        $"{engine} rechazó la sentencia: {OdbcSupport.Describe(ex)}{Environment.NewLine}{statement}", ex);
                }
            }
        }

        /// <summary>
        /// Only statements that begin with DROP TABLE after leading whitespace qualify. Errors from
        /// DROP VIEW or DROP INDEX are still rethrown.
        /// </summary>
        private static bool IsDrop(string statement) => statement.TrimStart().StartsWith("DROP TABLE", StringComparison.OrdinalIgnoreCase);

        /// <summary>Recognises the engines' "relation does not exist" errors across their SQLSTATE families and wordings.</summary>
        public static bool IsMissingTable(OdbcException ex)
        {
            ArgumentNullException.ThrowIfNull(ex);

            var sqlState = OdbcSupport.SqlState(ex);
            // 42S02 is the ODBC 3 state for a missing base table and S0002 its ODBC 2 form. The
            // text checks cover drivers that report other states, in English or Spanish wording.
            return sqlState is "42S02" or "S0002"
                || ex.Message.Contains("cannot find", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("no encuentra", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("does not exist", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps an ODBC SQL data type code (ODBC 3.x, engine-independent) plus precision/scale to a canonical type.
        /// Unknown codes become <see cref="CanonicalType.Text"/>, never a failure — ODBC is a long-tail bridge.
        /// </summary>
        public static (CanonicalType Type, int? Size, int? Precision, int? Scale) FromSqlType(int dataType, int? size, int? decimals)
        {
            switch (dataType)
            {
                case -7: // SQL_BIT
                    return (CanonicalType.Boolean, null, null, null);
                // SQL_TINYINT may be signed or unsigned; Int16 holds both -128..127 and 0..255.
                case -6: // SQL_TINYINT
                case 5: // SQL_SMALLINT
                    return (CanonicalType.Int16, null, null, null);
                case 4: // SQL_INTEGER
                    return (CanonicalType.Int32, null, null, null);
                case -5: // SQL_BIGINT
                    return (CanonicalType.Int64, null, null, null);
                case 2: // SQL_NUMERIC
                case 3: // SQL_DECIMAL
                    // A missing precision defaults to 18 and a missing scale to 0, and both are
                    // clamped to at most 38. E.g. size 50 with 60 decimals gives (38, 38), and
                    // size 0 gives precision 1.
                    return (CanonicalType.Decimal, null, Math.Clamp(size ?? 18, 1, 38), Math.Clamp(decimals ?? 0, 0, 38));
                case 7: // SQL_REAL
                    return (CanonicalType.Single, null, null, null);
                case 6: // SQL_FLOAT
                case 8: // SQL_DOUBLE
                    return (CanonicalType.Double, null, null, null);
                case -8: // SQL_WCHAR
                case 1: // SQL_CHAR
                    // A size that is absent, 0 or negative gives no length rather than a
                    // zero-length column.
                    return (CanonicalType.FixedString, size is > 0 ? size : null, null, null);
                case -9: // SQL_WVARCHAR
                case 12: // SQL_VARCHAR
                    return (CanonicalType.String, size is > 0 ? size : null, null, null);
                case -10: // SQL_WLONGVARCHAR
                case -1: // SQL_LONGVARCHAR
                    return (CanonicalType.Text, null, null, null);
                case 9: // SQL_DATE
                case 91: // SQL_TYPE_DATE
                    return (CanonicalType.Date, null, null, null);
                case 10: // SQL_TIME
                case 92: // SQL_TYPE_TIME
                    // For time types the decimals value is the fractional-seconds digits. It is
                    // passed through unclamped as the scale.
                    return (CanonicalType.Time, null, null, decimals);
                case 11: // SQL_TIMESTAMP
                case 93: // SQL_TYPE_TIMESTAMP
                    return (CanonicalType.DateTime, null, null, decimals);
                case -3: // SQL_VARBINARY
                case -2: // SQL_BINARY
                    return (CanonicalType.Binary, size is > 0 ? size : null, null, null);
                case -4: // SQL_LONGVARBINARY
                    // Long binary drops the size, so it maps to binary with no length.
                    return (CanonicalType.Binary, null, null, null);
                case -11: // SQL_GUID
                    return (CanonicalType.Guid, null, null, null);
                default:
                    return (CanonicalType.Text, null, null, null);
            }
        }
    }
}
