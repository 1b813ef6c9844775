using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValsaRo.Providers.Odbc
{
    /// <summary>
    /// Reads primary and foreign keys through the ODBC driver manager's native catalogue functions
    /// (<c>SQLPrimaryKeysW</c> / <c>SQLForeignKeysW</c>) rather than through ADO.NET.
    ///
    /// <para>The library is loaded lazily and the entry points are resolved per call. A platform where it will not load
    /// degrades to "no keys" instead of failing.</para>
    /// </summary>
    public static class OdbcNativeKeys
    {
        // SQLAllocHandle handle types.
        private const short HandleEnv = 1;

        private const short HandleDbc = 2;

        private const short HandleStmt = 3;

        // Environment attribute: declares the application understands ODBC 3.x (SQL_ATTR_ODBC_VERSION = 200).
        private const int AttrOdbcVersion = 200;

        // Argument "is NUL-terminated" sentinel, and the C character type the drivers report in.
        private const short SqlNts = -3;

        private const short SqlCWChar = -8;

        // SQLDriverConnectW option: never prompt.
        private const ushort DriverNoPrompt = 0;

        /// <summary>Primary key columns in key order, or <see langword="null"/> when it cannot be read this way.</summary>
        public static IReadOnlyList<string>? PrimaryKey(string connectionString, string? schema, string table)
        {
            // The catalog is passed as null with length 0, and a null schema is passed the same
            // way so it is not constrained. Otherwise the schema and table are NUL-terminated. The
            // 6 is the number of result columns read per row.
            var rows = Query(connectionString, (api, stmt) => api.Get<PrimaryKeysFn>("SQLPrimaryKeysW")(
                stmt, null, 0, schema, schema is null ? (short)0 : SqlNts, table, SqlNts), 6);

            // Null (could not query) stays distinct from an empty list (queried, no key). Row
            // arrays are zero-based, so ODBC column n is r[n - 1]. An unparsable KEY_SEQ sorts as
            // 0.
            if (rows is null)
            {
                return null;
            }

            // TABLE_SCHEM is column 2, TABLE_NAME 3, COLUMN_NAME 4, KEY_SEQ 5.
            return rows.OrderBy(r => int.TryParse(r[4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0)
                .Select(r => r[3] ?? string.Empty)
                .Where(c => c.Length > 0)
                .ToList();
        }

        /// <summary>Foreign-key columns declared on <paramref name="table"/>, one row per column pair — the rows of a
        /// composite key share one name.</summary>
        public static IReadOnlyList<OdbcForeignKeyColumn>? ForeignKeys(string connectionString, string? schema, string table)
        {
            // Only the foreign-key side is restricted, so the driver returns the keys declared on
            // this table, not the keys pointing at it. 13 result columns are read per row.
            var rows = Query(connectionString, (api, stmt) => api.Get<ForeignKeysFn>("SQLForeignKeysW")(
                stmt, null, 0, null, 0, null, 0, null, 0, schema, schema is null ? (short)0 : SqlNts, table, SqlNts), 13);

            // Without an FK_NAME the name is built from both tables, e.g. Orders referencing
            // Customers gives FK_Orders_Customers. Rows are ordered by name, then by KEY_SEQ.
            if (rows is null)
            {
                return null;
            }

            // PKTABLE_SCHEM(1) PKTABLE_NAME(2) PKCOLUMN_NAME(3) FKTABLE_SCHEM(5) FKTABLE_NAME(6) FKCOLUMN_NAME(7) KEY_SEQ(8) FK_NAME(11).
            return rows.Select(r => new OdbcForeignKeyColumn(
                    Name: r[11] ?? $"FK_{table}_{r[2]}",
                    Column: r[7] ?? string.Empty,
                    RefSchema: r[1],
                    RefTable: r[2] ?? string.Empty,
                    RefColumn: r[3] ?? string.Empty,
                    Sequence: int.TryParse(r[8], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0))
                .Where(f => f.Column.Length > 0 && f.RefTable.Length > 0)
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .ThenBy(f => f.Sequence)
                .ToList();
        }

        // ------------------------------------------------------------------- plumbing ----

        /// <summary>Opens a throw-away connection through the driver manager, runs one catalogue call and returns its rows.</summary>
        /// <remarks>
        /// <c>null</c> means "unsupported here" (library missing, a failed connect or catalogue call) — callers turn
        /// that into an absent value.
        /// </remarks>
        private static List<string?[]>? Query(string connectionString, Func<Api, nint, short> call, int columns)
        {
            Api? api = null;
            nint env = IntPtr.Zero;
            nint dbc = IntPtr.Zero;
            nint stmt = IntPtr.Zero;
            var connected = false;
            // 4096 bytes hold at most 2047 UTF-16 characters plus the terminator. SQLGetData
            // truncates longer values and reports that as success with info, which Ok accepts. The
            // buffer is freed in finally on every path.
            var buffer = Marshal.AllocHGlobal(4096);

            try
            {
                api = Api.Load();
                if (api is null || !Ok(api.Get<AllocHandle>("SQLAllocHandle")(HandleEnv, IntPtr.Zero, out env)))
                {
                    return null;
                }

                // The ODBC version must be set on the environment before a connection handle is
                // allocated from it, so this stays ahead of the HandleDbc allocation.
                api.Get<SetEnvAttr>("SQLSetEnvAttr")(env, AttrOdbcVersion, 3, 0);

                if (!Ok(api.Get<AllocHandle>("SQLAllocHandle")(HandleDbc, env, out dbc))
                    || !Ok(api.Get<DriverConnect>("SQLDriverConnectW")(dbc, IntPtr.Zero, connectionString, SqlNts, IntPtr.Zero, 0, out _, DriverNoPrompt)))
                {
                    return null;
                }

                // Records that SQLDisconnect is owed; a connect that failed is never disconnected.
                connected = true;

                if (!Ok(api.Get<AllocHandle>("SQLAllocHandle")(HandleStmt, dbc, out stmt)) || !Ok(call(api, stmt)))
                {
                    return null;
                }

                var fetch = api.Get<Fetch>("SQLFetch");
                var getData = api.Get<GetData>("SQLGetData");
                var rows = new List<string?[]>();

                while (Ok(fetch(stmt)))
                {
                    var row = new string?[columns];
                    for (var i = 0; i < columns; i++)
                    {
                        // ODBC column numbers are 1-based. A negative indicator (null data) yields
                        // null instead of reading the buffer.
                        var rc = getData(stmt, (ushort)(i + 1), SqlCWChar, buffer, 4096, out var indicator);
                        row[i] = Ok(rc) && indicator.ToInt64() >= 0 ? Marshal.PtrToStringUni(buffer)?.Trim() : null;
                    }
                    rows.Add(row);
                }

                return rows;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
            {
                // Only load and marshalling failures mean "unsupported". Other exceptions
                // propagate after cleanup.
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);

                if (api is not null)
                {
                    // Teardown runs in reverse order: statement, disconnect, connection handle,
                    // environment. A connection handle is freed only after its disconnect.
                    var free = api.Get<FreeHandle>("SQLFreeHandle");
                    if (stmt != IntPtr.Zero)
                    {
                        free(HandleStmt, stmt);
                    }
                    if (connected)
                    {
                        api.Get<HandleFn>("SQLDisconnect")(dbc);
                    }
                    if (dbc != IntPtr.Zero)
                    {
                        free(HandleDbc, dbc);
                    }
                    if (env != IntPtr.Zero)
                    {
                        free(HandleEnv, env);
                    }
                }
            }
        }

        /// <summary>ODBC success codes: 0 = SQL_SUCCESS, 1 = SQL_SUCCESS_WITH_INFO. Anything else is a failure.</summary>
        private static bool Ok(short rc) => rc is 0 or 1;

        // The ODBC entry points, resolved at runtime from the loaded driver manager.
        private sealed class Api
        {
            private readonly nint library;

            /// <summary>
            /// Created once per process. The library stays loaded from then on, and a failed load
            /// is cached as null too.
            /// </summary>
            private static readonly Lazy<Api?> Instance = new(Create);

            public Api(nint library) => this.library = library;

            public static Api? Load() => Instance.Value;

            /// <summary>
            /// Resolves the export on every call. A missing export throws
            /// EntryPointNotFoundException, which Query treats as unsupported.
            /// </summary>
            public T Get<T>(string name) where T : Delegate =>
                Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

            private static Api? Create()
            {
                // libodbc on POSIX (unixODBC); the driver manager's DLL on Windows.
                var candidates = OperatingSystem.IsWindows()
                    ? new[] { "odbc32.dll" }
                    : new[] { "libodbc.so.2", "libodbc.so", "libodbc.2.dylib" };

                // The first candidate that loads wins, so the versioned soname is tried before the
                // unversioned name.
                foreach (var name in candidates)
                {
                    if (NativeLibrary.TryLoad(name, out var handle))
                    {
                        return new Api(handle);
                    }
                }
                return null;
            }
        }

        // ODBC 3.x signatures. Parameters that are never used pass null/0.
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate short AllocHandle(short type, nint input, out nint output);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate short DriverConnect(nint dbc, nint window, string input, short inputLength, nint output, short outputMax, out short outputLength, ushort completion);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate short Fetch(nint stmt);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate short FreeHandle(short type, nint handle);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate short GetData(nint stmt, ushort column, short targetType, nint buffer, nint bufferLength, out nint indicator);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate short HandleFn(nint handle);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate short PrimaryKeysFn(nint stmt, string? catalog, short catalogLength, string? schema, short schemaLength, string table, short tableLength);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate short ForeignKeysFn(nint stmt, string? pkCatalog, short pkCatalogLength, string? pkSchema, short pkSchemaLength, string? pkTable, short pkTableLength, string? fkCatalog, short fkCatalogLength, string? fkSchema, short fkSchemaLength, string fkTable, short fkTableLength);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate short SetEnvAttr(nint env, int attribute, nint value, int length);
    }
}
