using System.Globalization;
using ValsaRo.Core;
using ValsaRo.Core.Engine;

namespace ValsaRo.Cli;

/// <summary>Muestra el avance de la migración en la consola mientras corre.</summary>
internal static class ConsoleProgressPrinter
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-SV");

    /// <summary>
    /// One line is printed each time a table changes state; on a terminal the line of the
    /// running table is rewritten in place with its row count.
    /// </summary>
    public static IProgress<MigrationProgress> Create()
    {
        var last = new Dictionary<string, TableStatus>();
        return new SyncProgress<MigrationProgress>(p =>
        {
            var line = string.Format(Es, "  [{0}/{1}] {2,-40} {3,-12} {4,14:N0} filas  {5,10:N0} filas/s",
                p.TablesCompleted, p.TablesTotal, Truncate(p.Table, 40), StatusText(p.TableStatus),
                p.TableRowsCopied, p.RowsPerSecond);
            // Reports come from the tables copied in parallel.
            lock (last)
            {
                var changed = !last.TryGetValue(p.Table, out var status) || status != p.TableStatus;
                last[p.Table] = p.TableStatus;
                if (changed) Console.WriteLine((Console.IsOutputRedirected ? "" : "\r") + line);
                else if (!Console.IsOutputRedirected) Console.Write("\r" + line);
            }
        });
    }

    public static string StatusText(TableStatus status) => status switch
    {
        TableStatus.Queued => "En cola",
        TableStatus.Running => "En curso",
        TableStatus.Completed => "Completada",
        TableStatus.CompletedWithWarnings => "Con rechazos",
        TableStatus.Cancelled => "Cancelada",
        _ => "Error",
    };

    /// <summary>Cuts <paramref name="text"/> to <paramref name="maxLength"/> characters, ending in "…".</summary>
    public static string Truncate(string text, int maxLength) =>
        text.Length <= maxLength ? text : text[..(maxLength - 1)] + "…";
}
