using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sqlite;

/// <summary>
/// El archivo vive en <c>path</c>; un <c>ConnectionString</c> crudo debe
/// heredar DataSource, modo de apertura y tiempos del motor, o la migración
/// se comportaría distinto según cómo se hubiera escrito la conexión.
/// </summary>
internal static class SqliteConnectionFactory
{
    /// <summary><c>null</c> si el origen es una base en memoria (no es un archivo).</summary>
    public static string? FilePath(ConnectionSettings s)
    {
        // A raw ConnectionString takes precedence over the path field.
        var raw = s.Get("ConnectionString");
        if (raw is null)
        {
            // Resolving to a full path makes a relative entry depend on the current directory and
            // gives one file one key.
            return Path.GetFullPath(s.Require("path", "Archivo de base de datos"));
        }
        var dataSource = new SqliteConnectionStringBuilder(raw).DataSource;
        // ":memory:" y los URI (file:...) no apuntan a un fichero migrable.
        if (string.IsNullOrWhiteSpace(dataSource) || dataSource.StartsWith(':')
            || dataSource.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            // Callers treat null as "no file": no existence check and no directory creation.
            return null;
        }
        return Path.GetFullPath(dataSource);
    }

    public static string BuildConnectionString(ConnectionSettings s, SqliteOpenMode mode)
    {
        var raw = s.Get("ConnectionString");
        var builder = raw is null
            ? new SqliteConnectionStringBuilder { DataSource = FilePath(s) }
            : new SqliteConnectionStringBuilder(raw);
        // A relative DataSource is replaced by its absolute form, e.g. data\x.db with current
        // directory C:\work becomes C:\work\data\x.db.
        if (raw is not null && FilePath(s) is { } file)
        {
            builder.DataSource = file;
        }
        // These four settings always override whatever the raw string said.
        builder.Mode = mode;
        builder.Pooling = false;              // un fichero, un dueño del candado
        // The value is in seconds, so 600 is ten minutes.
        builder.DefaultTimeout = 600;         // la migración ejecuta modelos enteros
        builder.ForeignKeys = false;          // la gestiona cada endpoint por su cuenta
        return builder.ConnectionString;
    }

    /// <summary>
    /// Con ReadWriteCreate el motor crea el archivo si falta: antes se crea
    /// su directorio para que la apertura no falle.
    /// </summary>
    public static SqliteConnection Create(ConnectionSettings s,
        SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        var file = FilePath(s);
        if (file is not null && mode == SqliteOpenMode.ReadWriteCreate)
        {
            // GetDirectoryName returns null or empty for a root path. CreateDirectory does nothing
            // if the directory already exists.
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        return new SqliteConnection(BuildConnectionString(s, mode));
    }

    /// <summary>
    /// Clave de exclusión de resolución de destino: el archivo por encima de
    /// todo, porque dos planes protegiéndose con claves distintas
    /// ("C:\x.db" y "c:\X.DB") no se protegen nunca.
    /// </summary>
    public static string LockKey(ConnectionSettings s)
        => (FilePath(s)?.ToUpperInvariant()
            ?? s.Get("ConnectionString")
            ?? string.Empty);
}
