/*
 * Prints the final migration summary to the console: a headline with the overall status and
 * totals, a per-table grid of counts and outcomes, then at most 20 rejected rows and every
 * warning. Counts use es-SV number grouping, while the duration uses invariant formatting.
 */
using System.Globalization;
using ValsaRo.Core.Engine;

namespace ValsaRo.Cli;

/// <summary>Imprime el resumen final del resultado de la migración.</summary>
internal static class ResultPrinter
{
    /// <summary>
    /// Culture for every N0 count, so thousands are grouped the es-SV way.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-SV");

    public static void Print(MigrationResult result)
    {
        Console.WriteLine();
        var estado = result.Status switch
        {
            MigrationStatus.Completed => "Migración completada",
            MigrationStatus.CompletedWithWarnings => string.Format(Es, "Migración completada con {0:N0} advertencias", result.Warnings.Count),
            _ => "La migración terminó con errores",
        };
        // With the hh\:mm\:ss pattern, a duration of 1 h 5 min 9 s prints as 01:05:09; the days
        // part is not printed.
        Console.WriteLine(string.Format(Es, "{0} · {1:N0} filas copiadas · {2:N0} rechazadas · duración {3}",
            estado, result.TotalRowsCopied, result.TotalRowsRejected, result.Duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)));
        Console.WriteLine();

        Console.WriteLine(string.Format(Es, "  {0,-40} {1,14} {2,14} {3,10}  {4}", "Tabla", "Filas origen", "Filas destino", "Rechaz.", "Resultado"));
        foreach (var table in result.Tables)
        {
            var validation = table.Validation;
            // Checked in order: a failed table shows its error, then an unvalidated table shows
            // progress text, then the validation result. A validation error beats the
            // count/checksum warning.
            var status = table.Status == TableStatus.Failed ? $"Error: {table.Error}" : validation is null
                ? ConsoleProgressPrinter.StatusText(table.Status)
                : validation.Matches
                    ? "Coincide (conteo y checksum)"
                    : validation.Error ?? (validation.CountsMatch ? "Advertencia: checksum distinto" : "Advertencia: conteo distinto");

            // Validated source/target counts replace the read/copied counters when present. The
            // name is cut to 40 characters to fit the header's column widths.
            Console.WriteLine(string.Format(Es, "  {0,-40} {1,14:N0} {2,14:N0} {3,10:N0}  {4}",
                ConsoleProgressPrinter.Truncate(table.SourceTable, 40),
                validation?.SourceRows ?? table.RowsRead,
                validation?.TargetRows ?? table.RowsCopied,
                table.RowsRejected,
                status));
        }

        if (result.RejectedRows.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("Filas rechazadas (primeras 20):");
            // Only the first 20 rejected rows are listed; the rest appear only in the total.
            foreach (var r in result.RejectedRows.Take(20))
            {
                // A null primary key or suggestion adds nothing to the line.
                Console.WriteLine(string.Format(Es, "  {0} · fila {1:N0}{2} · {3}{4}",
                    r.Table,
                    r.Position,
                    r.PrimaryKey is null ? string.Empty : $" ({r.PrimaryKey})",
                    r.Reason,
                    r.Suggestion is null ? string.Empty : $" → Sugerencia: {r.Suggestion}"));
            }
        }

        if (result.Warnings.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("Advertencias:");
            foreach (var warn in result.Warnings)
                Console.WriteLine($"  - {warn}");
        }
    }
}
