namespace ValsaRo.Abstractions;

/// <summary>Reads the schema of an open server connection.</summary>
public interface ISchemaReader
{
    /// <summary>
    /// schema selects which schema on the connection is read into the model.
    /// </summary>
    Task<SchemaModel> ReadAsync(string schema, CancellationToken ct);
}
