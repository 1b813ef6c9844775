namespace ValsaRo.Abstractions;

/// <summary>Minimal, provider-neutral representation of a SQL column type.</summary>
public enum CanonicalType
{
    /// <summary>
    /// Guid, Text, String, FixedString, Json and Xml all bind as DbType.String.
    /// </summary>
    Boolean,
    Int16,
    Int32,
    Int64,
    Decimal,
    Single,
    Double,
    String,
    FixedString,
    Text,
    Date,
    Time,
    DateTime,
    DateTimeOffset,
    Binary,
    Guid,
    Json,
    Xml,
}
