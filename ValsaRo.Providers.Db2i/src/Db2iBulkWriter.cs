using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Text;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Providers.Db2Common;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Db2i;

/// <summary>
/// Writes rows with batched, parameterized <c>INSERT ... VALUES</c> statements.
/// </summary>
internal sealed class Db2iBulkWriter(ConnectionSettings settings, Db2Dialect dialect) : IBulkWriter
{
    public async Task<BulkResult> WriteAsync(
        TableModel target,
        IDataReader source,
        BulkOptions o,
        IProgress<long>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);

        var options = Db2iOptions.From(settings);

        // Text is transcoded to the CCSID's EBCDIC code page unless the connection sends Unicode text or the CCSID
        // has no known encoding.
        var ebcdic = options.UnicodeText || !Ccsid.IsSupported(options.Ccsid)
            ? null
            : SafeEncoding(options.Ccsid);

        // The connection is disposed after the write even when an error is rethrown below.
        await using var connection =
            await OdbcSupport.OpenAsync(Db2iConnectionFactory.BuildConnectionString(settings), ct);

        try
        {
            // The caps bound each statement: with 10 columns, 2000 parameters allow 200 rows,
            // below the 500-row limit.
            var copied = await ParameterizedBatchInsert.WriteAsync(
                connection,
                target,
                dialect,
                source,
                progress,
                new BatchInsertOptions
                {
                    PositionalMarkers = true,
                    MaxParameters = 2000,
                    MaxRowsPerStatement = 500,
                    MapValue = (column, value) => ToDb2i(column, value, ebcdic),
                    ConfigureParameter = (p, c) => ParameterTyping.Configure(p, c, booleanAsInt16: true, dateTimeAsText: true),
                    IgnoreRowCountOverflow = true
                },
                ct);

            return new BulkResult(copied);
        }
        catch (OdbcException error) when (OdbcSupport.HasNativeError(error, -7008) ||
                                          error.Message.Contains("SQL7008", StringComparison.Ordinal))
        {
            // SQL7008: the table is not journaled, so it cannot be written under commitment control.
            throw new InvalidOperationException(
                $"IBM i no permite cargar {target.QualifiedName} con control de compromiso porque la tabla no está " +
                "registrada en un diario. Cree la biblioteca con CREATE SCHEMA (crea el diario QSQJRN " +
                "automáticamente) o inicie el diario con STRJRNPF.",
                error);
        }
        catch (OdbcException error)
        {
            // Any other ODBC error is rethrown with the table name and the driver's description,
            // keeping the original as inner exception.
            throw new InvalidOperationException(
                $"IBM i rechazó el lote de {target.QualifiedName}: {OdbcSupport.Describe(error)}",
                error);
        }
    }

    /// <summary>
    /// Shapes one value for a DB2 for i parameter.
    /// </summary>
    internal static object ToDb2i(ColumnModel column, object? value, Encoding? ebcdic = null)
    {
        switch (value)
        {
            // Booleans are sent as SMALLINT 1 or 0.
            case bool b: return b ? (short)1 : (short)0;
            // Guids are sent as 36-character hyphenated text.
            case Guid guid: return guid.ToString("D");
            // The value is converted to UTC and the offset itself is not kept.
            case DateTimeOffset offset: return Timestamp(offset.UtcDateTime);
            // A DateTime becomes timestamp text only for date-time columns; for other columns it
            // passes through unchanged.
            case DateTime dt when column.Type is CanonicalType.DateTime or CanonicalType.DateTimeOffset:
                return Timestamp(dt);
            // DateOnly is sent as a DateTime at midnight.
            case DateOnly date: return date.ToDateTime(TimeOnly.MinValue);
            case TimeOnly time: return time.ToTimeSpan();
            // Only text columns are transcoded, and only when an EBCDIC encoding was chosen.
            case string text when ebcdic is not null && IsText(column):
                return ToEbcdicSafe(text, ebcdic);
            default: return value!;
        }
    }

    /// <summary>
    /// Renders a timestamp as DB2 for i text.
    /// </summary>
    internal static string Timestamp(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether a canonical type is character data the column encoding can hold.
    /// </summary>
    static bool IsText(ColumnModel c) => c.Type is CanonicalType.FixedString or CanonicalType.String or CanonicalType.Text or CanonicalType.Json or CanonicalType.Xml;

    /// <summary>
    /// The EBCDIC encoding of a CCSID, replacing what it cannot map with <c>?</c>.
    /// </summary>
    internal static Encoding SafeEncoding(int ccsid) =>
        Encoding.GetEncoding(
            Ccsid.GetEncoding(ccsid).CodePage,
            new EncoderReplacementFallback("?"),
            new DecoderReplacementFallback("?"));

    /// <summary>
    /// Passes a value through the EBCDIC encoding, writing typographic dashes, quotes, ellipses, bullets and special
    /// spaces as the plain punctuation they stand for.
    /// </summary>
    /// <remarks>
    /// Any other character the code page cannot hold comes back as <c>?</c>. Text that is plain ASCII is returned
    /// unchanged.
    /// </remarks>
    internal static string ToEbcdicSafe(string text, Encoding ebcdic)
    {
        // Pure ASCII text skips the replacements and the encode round trip.
        var ascii = true;

        foreach (var ch in text)
        {
            if (ch > 0x7F)
            {
                ascii = false;

                break;
            }
        }

        if (ascii)
        {
            return text;
        }

        var chars = text.ToCharArray();

        for (var i = 0; i < chars.Length; i++)
        {
            // Typographic characters become ASCII lookalikes so they survive instead of turning
            // into '?'; an ellipsis becomes a single '.', not three.
            chars[i] = chars[i] switch
            {
                '‐' or '‑' or '‒' or '–' or '—' or '―' or '−' => '-',
                '‘' or '’' or '‚' or '′' => '\'',
                '“' or '”' or '„' or '″' => '"',
                '…' => '.',
                '•' => '*',
                '\u00A0' or '\u2007' or '\u202F' => ' ',
                var c => c
            };
        }

        // With the fallback from SafeEncoding, this round trip turns every character the code page
        // cannot map into '?'.
        return ebcdic.GetString(ebcdic.GetBytes(chars));
    }
}
