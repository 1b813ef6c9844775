/*
 * Builds a standalone HTML migration report from a MigrationResult and its header info, and
 * exports rejected rows as CSV text. Build writes the page head with inline styles, then a status
 * pill chosen from the migration status, then four KPI cards. After that come a per-table
 * validation table, whose outcome column comes from Outcome, and optional sections for rejected
 * rows and warnings. Dynamic text is HTML-encoded through E. Fixed Spanish text goes through the
 * settable static Translate delegate, which CsvExport also uses for its header and reasons.
 * Translate and Language are shared static state, so assign them before calling Build or
 * RejectedRows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using ValsaRo.Core.Engine;

namespace ValsaRo.Reporting;

/// <summary>Información de cabecera del reporte.</summary>
public sealed record ReportInfo(
    string ProjectName,
    string Source,
    string Target,
    DateTimeOffset GeneratedAt);

/// <summary>
/// Genera el reporte HTML final de la migración (PRD §13.4): resumen, tabla por
/// tabla con el resultado de la validación y detalle de las filas rechazadas.
/// </summary>
public static class HtmlReport
{
    /// <summary>
    /// Numbers and dates are formatted with this fixed culture even when Translate or Language
    /// switch the report's language.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-SV");

    /// <summary>
    /// Función que traduce el texto del reporte al idioma del resultado. Sin
    /// asignar, queda en español.
    /// </summary>
    public static Func<string, string> Translate { get; set; } = static text => text;

    /// <summary>Traduce un texto cerrado del reporte con la función asignada.</summary>
    private static string T(string spanish) => Translate(spanish);

    /// <summary>Idioma del documento generado (atributo <c>lang</c> del HTML).</summary>
    public static Func<string> Language { get; set; } = static () => "es";

    /// <summary>Construye el HTML del reporte a partir del resultado de la migración.</summary>
    public static string Build(MigrationResult result, ReportInfo info)
    {
        // Both inputs are required; a null argument throws before any markup is built.
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(info);

        // Any status other than Completed or CompletedWithWarnings falls into the error branch.
        // The warning count is formatted with N0, with group separators and no decimals.
        var (statusText, statusClass) = result.Status switch
        {
            MigrationStatus.Completed => (T("Migración completada"), "ok"),
            MigrationStatus.CompletedWithWarnings => (string.Format(Es, T("Migración completada con {0:N0} advertencias"), result.Warnings.Count), "warn"),
            _ => (T("La migración terminó con errores"), "err")
        };

        var sb = new StringBuilder();
        // The head is a raw string with {{LANG}} and {{TITLE}} placeholders, replaced afterwards.
        // The title is encoded, while Language() is inserted as returned.
        sb.Append("""
            <!DOCTYPE html>
            <html lang="{{LANG}}"><head><meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>{{TITLE}}</title>
            <style>
            body{font-family:Inter,Segoe UI,Arial,sans-serif;background:#F5F6F8;color:#111827;margin:0;padding:32px}
            .wrap{max-width:1100px;margin:auto}
            h1{font-size:22px;margin:0 0 4px} h2{font-size:16px;margin:28px 0 10px}
            .sub{color:#4B5563;font-size:13px}
            .card{background:#fff;border:1px solid #E3E6EB;border-radius:12px;padding:20px;margin-top:16px}
            .status{font-size:18px;font-weight:600}
            .ok{color:#166534;background:#ECFDF3}.warn{color:#9A3412;background:#FFF7ED}.err{color:#991B1B;background:#FEF2F2}.info{color:#1E40AF;background:#EFF4FF}
            .pill{display:inline-block;padding:2px 10px;border-radius:999px;font-size:12px;font-weight:600}
            table{width:100%;border-collapse:collapse;font-size:13px;background:#fff}
            th{text-align:left;color:#4B5563;font-weight:600;border-bottom:1px solid #E3E6EB;padding:8px}
            td{border-bottom:1px solid #F0F1F4;padding:8px;vertical-align:top}
            td.n{text-align:right;font-variant-numeric:tabular-nums}
            .mono{font-family:'JetBrains Mono',Consolas,monospace;font-size:12px}
            .grid{display:grid;grid-template-columns:repeat(4,1fr);gap:12px}
            .kpi .v{font-size:20px;font-weight:600}.kpi .l{color:#4B5563;font-size:12px}
            footer{color:#4B5563;font-size:12px;margin-top:32px}
            </style></head><body><div class="wrap">
            """
            .Replace("{{LANG}}", Language())
            .Replace("{{TITLE}}", E(T("Reporte de migración") + " · ValsaRo")));

        sb.Append($"<h1>{E(T("Reporte de migración"))}</h1>");
        // GeneratedAt is shown as day/month/year with a 24-hour time.
        sb.Append($"<div class=\"sub\">{E(info.ProjectName)} · {E(T("generado el"))} {info.GeneratedAt.ToString("dd/MM/yyyy HH:mm", Es)}</div>");
        sb.Append($"<div class=\"sub\">{E(T("Origen"))}: <span class=\"mono\">{E(info.Source)}</span> → {E(T("Destino"))}: <span class=\"mono\">{E(info.Target)}</span></div>");

        sb.Append("<div class=\"card\">");
        sb.Append($"<span class=\"pill {statusClass}\">{E(statusText)}</span>");
        sb.Append("<div class=\"grid\" style=\"margin-top:16px\">");
        // KPI values are formatted to strings here; Kpi only encodes them.
        Kpi(sb, result.TotalRowsCopied.ToString("N0", Es), T("Filas copiadas"));
        Kpi(sb, result.TotalRowsRejected.ToString("N0", Es), T("Filas rechazadas"));
        Kpi(sb, result.Tables.Count.ToString("N0", Es), T("Tablas"));
        // The escaped colons keep the custom TimeSpan format literal. The invariant culture is
        // enough because the format has no culture-specific parts.
        Kpi(sb, result.Duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture), T("Duración"));
        sb.Append("</div></div>");

        sb.Append($"<h2>{E(T("Validación por tabla"))}</h2><table><tr><th>{E(T("Tabla origen"))}</th><th>{E(T("Tabla destino"))}</th><th>{E(T("Filas origen"))}</th><th>{E(T("Filas destino"))}</th><th>{E(T("Rechazadas"))}</th><th>{E(T("Resultado"))}</th></tr>");
        foreach (var t in result.Tables)
        {
            var (label, cls) = Outcome(t);
            sb.Append($"<tr><td class=\"mono\">{E(t.SourceTable)}</td><td class=\"mono\">{E(t.TargetTable)}</td>");
            // Counts prefer the validation's own figures and fall back to rows read and copied
            // when the table was never validated.
            sb.Append($"<td class=\"n\">{(t.Validation?.SourceRows ?? t.RowsRead).ToString("N0", Es)}</td>");
            sb.Append($"<td class=\"n\">{(t.Validation?.TargetRows ?? t.RowsCopied).ToString("N0", Es)}</td>");
            sb.Append($"<td class=\"n\">{t.RowsRejected.ToString("N0", Es)}</td>");
            sb.Append($"<td><span class=\"pill {cls}\">{E(label)}</span></td></tr>");
        }
        sb.Append("</table>");

        // The rejected-rows section is left out entirely when the list is empty.
        if (result.RejectedRows.Count > 0)
        {
            sb.Append($"<h2>{E(T("Filas rechazadas"))}</h2><table><tr><th>{E(T("Tabla"))}</th><th>{E(T("Fila"))}</th><th>{E(T("Llave"))}</th><th>{E(T("Motivo"))}</th><th>{E(T("Sugerencia"))}</th></tr>");
            // At most the first 1000 rejected rows are rendered. CsvExport.RejectedRows writes
            // whatever sequence it is given.
            foreach (var r in result.RejectedRows.Take(1000))
            {
                sb.Append($"<tr><td class=\"mono\">{E(r.Table)}</td><td class=\"n\">{r.Position.ToString("N0", Es)}</td>");
                // Reason and Suggestion are translated as whole strings, so a translation must
                // match the exact text. A missing key or suggestion renders as an empty cell.
                sb.Append($"<td class=\"mono\">{E(r.PrimaryKey ?? "")}</td><td>{E(T(r.Reason))}</td><td>{E(T(r.Suggestion ?? ""))}</td></tr>");
            }
            sb.Append("</table>");
        }

        if (result.Warnings.Count > 0)
        {
            sb.Append($"<h2>{E(T("Advertencias"))}</h2><div class=\"card\"><ul>");
            // Warnings are encoded but not passed through Translate.
            foreach (var w in result.Warnings) sb.Append($"<li>{E(w)}</li>");
            sb.Append("</ul></div>");
        }

        sb.Append($"<footer>{E(T("Generado por ValsaRo · Dravonix Software Consulting"))}</footer></div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Checks run in order: Failed, Cancelled, not validated (warn if any rows were rejected,
    /// otherwise info), match (ok), validation error (err), and otherwise warn. For example, a
    /// validation with Matches false, no Error and CountsMatch true yields "Checksum distinto" as a
    /// warning.
    /// </summary>
    private static (string Text, string Css) Outcome(TableResult t)
    {
        // Only the error message goes through T; the "Error: " prefix stays literal.
        if (t.Status == TableStatus.Failed) return ("Error: " + T(t.Error ?? string.Empty), "err");
        if (t.Status == TableStatus.Cancelled) return (T("Cancelada"), "warn");
        if (t.Validation is null)
            return t.RowsRejected > 0
                ? (T("Completada con rechazos"), "warn")
                : (T("Completada (sin validar)"), "info");
        if (t.Validation.Matches) return (T("Coincide"), "ok");
        if (t.Validation.Error is not null) return (T(t.Validation.Error), "err");
        return (T(t.Validation.CountsMatch ? "Checksum distinto" : "Conteo distinto"), "warn");
    }

    private static void Kpi(StringBuilder sb, string value, string label)
        => sb.Append($"<div class=\"kpi\"><div class=\"v\">{E(value)}</div><div class=\"l\">{E(label)}</div></div>");

    /// <summary>
    /// HtmlEncode escapes characters such as &lt;, &gt; and &amp;, so table names and messages
    /// cannot break the markup.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);
}

/// <summary>Exporta el detalle de las filas rechazadas a CSV (UTF-8 con BOM).</summary>
public static class CsvExport
{
    /// <summary>Codificación del CSV exportado (PRD §13.9): UTF-8 con BOM.</summary>
    public static System.Text.Encoding Encoding { get; } = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

    /// <summary>Genera el CSV de filas rechazadas.</summary>
    public static string RejectedRows(IEnumerable<RejectedRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        const string Separator = ",";
        var sb = new StringBuilder();
        var header = new[] { "Tabla", "Fila", "Llave", "Columna", "Motivo", "Sugerencia", "Valores" };
        // The header labels pass through the same Translate delegate as the HTML report.
        sb.AppendLine(string.Join(Separator, header.Select(HtmlReport.Translate)));
        foreach (var r in rows)
        {
            // Values are flattened into one cell as key=value pairs joined by "; ", with null
            // values written as NULL.
            var values = string.Join("; ", r.Values.Select(v => $"{v.Key}={v.Value ?? "NULL"}"));
            // Position is written unquoted with the invariant culture. Every other field is quoted
            // by Q, so commas and line breaks inside values stay within one field.
            sb.AppendLine(string.Join(Separator, new[]
            {
                Q(r.Table), r.Position.ToString(CultureInfo.InvariantCulture), Q(r.PrimaryKey), Q(r.Column), Q(HtmlReport.Translate(r.Reason)), Q(r.Suggestion is null ? null : HtmlReport.Translate(r.Suggestion)), Q(values)
            }));
        }
        // The returned string carries no BOM; it appears only when the caller writes the text with
        // the Encoding property.
        return sb.ToString();
    }

    /// <summary>
    /// Inner quotes are doubled, so ab"c becomes "ab""c". Null gives an empty unquoted field, while
    /// an empty string gives a pair of quotes.
    /// </summary>
    private static string Q(string? value) => value is null ? string.Empty : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
