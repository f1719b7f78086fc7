using RalviTia.Crypto;

namespace RalviTia.Service;

internal sealed record AuthLease(string FolderId, int SessionId, string Token);

// Open vaults of the unlocked encrypted folders. A key is installed with the
// unlock token it was opened for; a lease of another unlock never reaches it.
internal sealed class VaultKeyRing : IDisposable
{
    private sealed record Entry(string Token, VaultStore Store);
    private readonly Dictionary<string, Entry> entries = [];

    /// <summary>
    /// The store is built outside the lock. An entry already present for the folder is disposed and
    /// replaced, so each folder holds at most one open store.
    /// </summary>
    public void Install(ProtectedFolderRecord folder, byte[] key)
    {
        var store = new VaultStore(folder.StoragePath, folder.Id, key);
        lock (entries)
        {
            if (entries.Remove(folder.Id, out var old)) old.Store.Dispose();
            entries.Add(folder.Id, new(folder.UnlockToken, store));
        }
    }

    public T Use<T>(AuthLease lease, Func<VaultStore, T> action)
    {
        Entry? entry;
        lock (entries) entries.TryGetValue(lease.FolderId, out entry);
        // Both a missing entry and an entry installed for an earlier unlock token are refused. The
        // action runs outside the lock.
        if (entry is null || entry.Token != lease.Token)
            throw new UnauthorizedAccessException("O cofre está bloqueado. Desbloqueie a pasta novamente.");
        return action(entry.Store);
    }

    public void Remove(string folderId)
    {
        lock (entries)
            if (entries.Remove(folderId, out var old)) old.Store.Dispose();
    }

    // Keys stay only for folders still unlocked with the same token.
    public void Prune(IReadOnlyCollection<ProtectedFolderRecord> active)
    {
        // Iterates a snapshot so entries can be removed inside the loop.
        lock (entries)
            foreach (var (id, entry) in entries.ToArray())
                if (!active.Any(x => x.Id == id && x.IsUnlocked && x.UnlockToken == entry.Token))
                {
                    entries.Remove(id);
                    entry.Store.Dispose();
                }
    }

    public void Dispose()
    {
        lock (entries)
        {
            foreach (var entry in entries.Values) entry.Store.Dispose();
            entries.Clear();
        }
    }
}
