using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaRo.Desktop.Services;

/// <summary>
/// One finished run, as the history view reads it: a plain record so System.Text.Json can round-trip it without a custom converter.
/// </summary>
public sealed record HistoryEntry(
    DateTimeOffset StartedAt,
    string Project,
    string Source,
    string Target,
    string Status,
    int Tables,
    long RowsCopied,
    long RowsRejected,
    TimeSpan Duration);

/// <summary>
/// The persistence layer for finished runs — a single JSON file, guarded so that concurrent reads and writes don't interleave.
/// </summary>
public sealed class HistoryStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Cap kept on disk, so the file does not grow without bound.</summary>
    public const int MaxEntries = 200;

    /// <summary>
    /// A single permit makes LoadAsync, AddAsync and ClearAsync run one at a time within this
    /// instance, so two concurrent adds cannot overwrite each other. Separate instances on the same
    /// file are not coordinated.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public HistoryStore(string path) => FilePath = path;

    /// <summary>The backing file.</summary>
    public string FilePath { get; }

    /// <summary>Every stored entry, newest first. Empty (not an exception) when the file doesn't exist yet.</summary>
    public async Task<IReadOnlyList<HistoryEntry>> LoadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return await ReadAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>Prepends one run and trims the tail past <see cref="MaxEntries"/>, then persists atomically (temp file + move, so a crash mid-write can't leave a half-written file the next launch then can't parse at all).</summary>
    public async Task AddAsync(HistoryEntry entry)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Newest first: the entry goes in at index 0, then the tail is cut. With 200 stored, a
            // new run makes 201 and the oldest one is dropped.
            var entries = (await ReadAsync().ConfigureAwait(false)).ToList();
            entries.Insert(0, entry);
            if (entries.Count > MaxEntries) entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
            await WriteAsync(entries).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Removes every stored entry.</summary>
    public async Task ClearAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await WriteAsync([]).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<List<HistoryEntry>> ReadAsync()
    {
        // A missing file reads as empty, and a file holding JSON null also becomes empty.
        // Unparsable content throws a JsonException to the caller.
        if (!File.Exists(FilePath)) return [];

        await using var stream = File.OpenRead(FilePath);
        var entries = await JsonSerializer.DeserializeAsync<List<HistoryEntry>>(stream, Json).ConfigureAwait(false);
        return entries ?? [];
    }

    private async Task WriteAsync(List<HistoryEntry> entries)
    {
        string? dir = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The stream is closed at the end of the using block before the move, so the move never
        // acts on an open file. The target is replaced only once the new content is fully written.
        string temp = FilePath + ".tmp";
        await using (var stream = File.Create(temp))
            await JsonSerializer.SerializeAsync(stream, entries, Json).ConfigureAwait(false);

        File.Move(temp, FilePath, overwrite: true);
    }
}
