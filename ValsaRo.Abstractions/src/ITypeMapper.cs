namespace ValsaRo.Abstractions;

/// <summary>Bidirectional mapping between a provider's native types and the canonical model.</summary>
public interface ITypeMapper
{
    /// <summary>
    /// Converts a provider's native column info into the neutral ColumnModel.
    /// </summary>
    ColumnModel ToCanonical(NativeColumnInfo native);

    /// <summary>Full native type spec for DDL, e.g. NVARCHAR(100), DECIMAL(10,2), TIMESTAMPTZ, BIGINT.
    /// Excludes nullability and default, which the DDL layer appends.</summary>
    string ToNative(ColumnModel c);
}
