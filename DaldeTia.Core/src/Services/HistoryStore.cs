using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

/// <summary>The saved download history, newest first.</summary>
public sealed class HistoryStore
{
    private readonly AppPaths _paths;
    /// <summary>
    /// A one-slot gate, because AddAsync reads and then rewrites the whole file. A concurrent load
    /// or add could otherwise read a half-written file or drop an entry.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public HistoryStore(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task<IReadOnlyList<HistoryEntry>> LoadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await ReadAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AddAsync(HistoryEntry entry)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The new entry goes first so the file stays newest first. Duplicates are kept.
            IReadOnlyList<HistoryEntry> entries = [entry, .. await ReadAsync().ConfigureAwait(false)];
            await JsonFile.WriteAsync(_paths.HistoryFile, entries).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private Task<IReadOnlyList<HistoryEntry>> ReadAsync() =>
        JsonFile.ReadAsync<IReadOnlyList<HistoryEntry>>(_paths.HistoryFile, []);
}
