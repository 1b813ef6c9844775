using System.Collections.Generic;
using ValsaRo.Abstractions;

namespace ValsaRo.Core.Ordering;

/// <summary>
/// Tables in safe insertion order (FK referenced-side first), with the <c>Cycles</c> of tables
/// that could not be ordered because of circular dependencies.
/// </summary>
public sealed record DependencyOrder(
    IReadOnlyList<TableModel> Ordered,
    IReadOnlyList<IReadOnlyList<string>> Cycles);
