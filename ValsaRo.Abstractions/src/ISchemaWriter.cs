namespace ValsaRo.Abstractions;

/// <summary>Executes the target connection's DDL.</summary>
public interface ISchemaWriter
{
    /// <summary>
    /// Builds one table's script for one phase; ExecuteAsync runs such a script.
    /// </summary>
    string GenerateDdl(TableModel t, DdlPhase phase);

    Task ExecuteAsync(string ddl, CancellationToken ct);
}
