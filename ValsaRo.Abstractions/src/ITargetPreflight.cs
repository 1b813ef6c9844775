namespace ValsaRo.Abstractions;

/// <summary>
/// Optional capability behind TargetOptions.DropExisting: probes the target and returns SHORT,
/// user-facing problem sentences — one per conflict category (dependent objects, pinning
/// sessions) that would make dropping the whole target set fail — so a migration can stop before
/// dropping anything instead of failing mid-drop over N tables; empty when the drop can proceed.
/// Providers that cannot probe simply don't implement it and keep today's per-table
/// drop-and-abort behavior.
/// </summary>
public interface ITargetPreflight
{
    /// <summary>
    /// Returns an empty list when the drop can proceed. Otherwise it returns one short sentence per
    /// conflict category, not one per table.
    /// </summary>
    Task<IReadOnlyList<string>> CheckTargetAsync(ConnectionSettings target, IReadOnlyList<TableModel> tables, CancellationToken ct);
}
