using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ValsaRo.Desktop.Services;

/// <summary>
/// Maps an engine <b>Key</b> to what a tile can paint in its logo well — a <see cref="Bitmap"/> where a brand mark ships with the app, or a <see cref="Geometry"/> icon with a fixed
/// colour otherwise.
/// </summary>
public static class EngineLogos
{
    /// <summary>One load per engine for the whole app run, so the same .png is not re-opened and re-decoded on every refresh.</summary>
    private static readonly ConcurrentDictionary<string, Bitmap?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The folder next to the app's binaries that holds the brand marks.</summary>
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "logos");

    /// <summary>
    /// The brand mark for <paramref name="key"/>, or <see langword="null"/> when no .png ships for it.
    /// A <see langword="null"/> is an expected answer, not an error.
    /// </summary>
    public static Bitmap? Load(string key) =>
        Cache.GetOrAdd(key, static k =>
        {
            // The key goes straight into the file name, so "mysql" probes logos/mysql.png. Because
            // the cache ignores case, the first casing seen for a key decides which file name is
            // probed for the whole run.
            string path = Path.Combine(Folder, $"{k}.png");
            // A miss is cached as null as well, so a .png added to the folder while the app is
            // running is only picked up after a restart.
            if (!File.Exists(path)) return null;

            // An undecodable file (truncated copy, wrong bit depth) degrades to the icon fallback rather than taking down the shell.
            try { return new Bitmap(path); }
            catch (Exception) { return null; }
        });

    /// <summary>Engine → the <c>Icon.Engine.*</c> geometry resource and the colour it paints on a tile. A key not listed here falls back to <c>Icon.Database</c>.</summary>
    private static readonly Dictionary<string, (string Geometry, string Color)> Icons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sqlserver"]  = ("Icon.Engine.Server",    "#B91C1C"),   // SQL red
        ["azuresql"]   = ("Icon.Engine.Server",    "#0078D4"),   // Azure blue
        ["mysql"]      = ("Icon.Engine.Stack",     "#0E7490"),   // MySQL cyan
        ["mariadb"]    = ("Icon.Engine.Stack",     "#7C2D12"),   // MariaDB brick
        ["postgresql"] = ("Icon.Engine.Elephant",  "#1E3A8A"),   // PostgreSQL navy
        ["sqlite"]     = ("Icon.Engine.Feather",   "#0369A1"),   // SQLite teal-blue
        ["firebird"]   = ("Icon.Engine.Flame",     "#C2410C"),   // Firebird flame orange
        ["oracle"]     = ("Icon.Engine.Ring",      "#DC2626"),   // Oracle red
        ["db2i"]       = ("Icon.Engine.Mainframe", "#1D4ED8"),   // IBM blue
        ["db2luw"]     = ("Icon.Engine.Cube",      "#2563EB"),   // IBM blue (LUW)
        ["sybase"]     = ("Icon.Engine.Layers",    "#0F766E"),   // Sybase slate-teal
        ["informix"]   = ("Icon.Engine.Server",    "#4338CA"),   // Informix indigo
        ["actianzen"]  = ("Icon.Engine.Circle",    "#6D28D9"),   // Actian purple
        ["access"]   = ("Icon.Engine.Form",     "#9F1239"),   // Access magenta
        ["dbf"]      = ("Icon.Engine.Archive",  "#A16207"),   // DBF ochre
        ["csvexcel"] = ("Icon.Engine.Sheet",    "#15803D"),   // spreadsheet green
        ["clickhouse"] = ("Icon.Engine.Columns", "#A16207"),   // ochre geometry
    };

    /// <summary>
    /// The <see cref="Geometry"/> to paint for <paramref name="key"/>, looked up among the current application's resources. Returns <see langword="null"/> when there is no
    /// application or the resource is missing or not a geometry.
    /// </summary>
    public static Geometry? Icon(string key)
    {
        // Several engines share one geometry, such as Icon.Engine.Server, and differ only by
        // colour. An unknown key asks for Icon.Database, which can itself be absent.
        string resource = Icons.TryGetValue(key, out var e) ? e.Geometry : "Icon.Database";
        var app = Application.Current;
        // Without an application, or with no matching resource, the result is null. Callers must
        // handle a null geometry even for a listed key.
        if (app is null || !app.TryGetResource(resource, null, out var value)) return null;
        return value as Geometry;
    }

    /// <summary>
    /// The fixed <see cref="SolidColorBrush"/> the geometry is painted in — always a hex from the map above, so it does not change with the active skin. Unknown keys get a neutral slate.
    /// </summary>
    public static IBrush IconBrush(string key)
    {
        // A new brush is built on every call from the map's hex, so the colour stays the same
        // under every skin. Keys missing from Icons get the fallback hex.
        string hex = Icons.TryGetValue(key, out var e) ? e.Color : "#475569";
        return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(hex));
    }
}
