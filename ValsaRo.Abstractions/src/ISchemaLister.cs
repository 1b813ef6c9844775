namespace ValsaRo.Abstractions;

/// <summary>Lists the schemas (databases / owners) on a connection — the REPL's `use` command
/// uses it for the same server-list dropdown the connection form has.</summary>
public interface ISchemaLister
{
    /// <summary>
    /// Returns the schema names visible on the current connection.
    /// </summary>
    Task<IReadOnlyList<string>> ListSchemasAsync(CancellationToken ct);
}
