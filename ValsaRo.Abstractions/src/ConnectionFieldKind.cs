namespace ValsaRo.Abstractions;

/// <summary>Which connection-dialog widget a <see cref="ConnectionField"/> renders — every frontend maps it to its own control.</summary>
public enum ConnectionFieldKind
{
    /// <summary>
    /// Each frontend maps every member, so a new member needs frontend support.
    /// </summary>
    Text,
    Password,
    Number,
    Select,
    Boolean,
    FilePath,
}
