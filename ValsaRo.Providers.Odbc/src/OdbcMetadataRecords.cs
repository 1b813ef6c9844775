namespace ValsaRo.Providers.Odbc;

/// <summary>One base table or view as the driver reports it.</summary>
/// <param name="Schema">The owning schema, or <c>null</c> when the driver reports none.</param>
/// <param name="Name">The object's name, as the driver reports it.</param>
public sealed record OdbcTableInfo(string? Schema, string Name);

/// <summary>One column of a table or view, as the driver describes it (<c>SQLColumns</c>).</summary>
/// <param name="Name">Column name, as the driver reports it</param>
/// <param name="TypeName">Driver-reported type-name string (e.g. <c>"varchar"</c>, <c>"decimal"</c>…)</param>
/// <param name="DataType">ODBC SQL data-type code (<c>SQL_*</c>)</param>
/// <param name="Size">Driver-reported <c>COLUMN_SIZE</c> (character length / precision), or <c>null</c></param>
/// <param name="Decimals">Driver-reported <c>DECIMAL_DIGITS</c> (scale), or <c>null</c></param>
/// <param name="Nullable">Whether the column accepts <c>NULL</c></param>
/// <param name="Ordinal">Driver-reported <c>ORDINAL_POSITION</c>, 1-based</param>
/// <param name="Remarks">Driver-reported <c>REMARKS</c>, or <c>null</c></param>
public sealed record OdbcColumnInfo(string Name, string TypeName, int DataType, int? Size, int? Decimals,
    bool Nullable, int Ordinal, string? Remarks);

/// <summary>One index-column pair as the driver reports it (<c>SQLStatistics</c>).</summary>
/// <param name="IndexName">Index name as the driver reports it.</param>
/// <param name="Unique">Whether this index is unique (<c>NON_UNIQUE = 0</c>).</param>
/// <param name="Ordinal">1-based position of this column within the index.</param>
/// <param name="Column">Column name as the driver reports it.</param>
public sealed record OdbcIndexColumn(string IndexName, bool Unique, int Ordinal, string Column);
