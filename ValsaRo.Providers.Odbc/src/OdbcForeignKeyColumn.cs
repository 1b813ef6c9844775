namespace ValsaRo.Providers.Odbc
{
    /// <summary>
    /// One column of one foreign key, read from the driver's own catalogue (<c>SQLForeignKeys</c>). A composite key comes
    /// back as several rows sharing <see cref="Name"/>.
    /// </summary>
    public sealed record OdbcForeignKeyColumn(
        string Name,
        string Column,
        string? RefSchema,
        string RefTable,
        string RefColumn,
        int Sequence);
}
