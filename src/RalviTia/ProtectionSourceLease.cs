using RalviTia.Admin;

namespace RalviTia;

internal static partial class WindowsProtectionSafety
{
    // The service's check before it moves a folder: the rules of Check, the reserved
    // areas, the caller's cloud clients (consent when one cannot be read), and a lease
    // that notices if the folder is replaced before the move.
    public static IProtectionSourceLease Open(string root, int? session, string? callerSid, bool requireExisting,
        CancellationToken token, bool cloudRiskAcknowledged)
    {
        string path = ProtectionPathPolicy.NormalizeInput(root);
        if (StorageLayout.Reserved(path)) throw new UnauthorizedAccessException("Essa pasta pertence à área reservada do RalviTia.");
        using (var notes = new CloudDiscoveryNotes())
        {
            // The notes are disposed before the folder itself is examined.
            Refuse(path, Rules(callerSid));
            CloudRiskPolicy.Demand(path, notes.Providers, cloudRiskAcknowledged);
        }
        token.ThrowIfCancellationRequested();
        if (requireExisting && !Directory.Exists(path)) throw new DirectoryNotFoundException("A pasta não existe: " + path);
        StorageOrganizer.NoLinks(path);
        // The identity taken now is what VerifyUnchanged compares just before the move.
        return new Lease(path, StorageIdentity.Read(path));
    }

    private sealed class Lease(string path, string identity) : IProtectionSourceLease
    {
        public string Path { get; } = path;

        public void VerifyUnchanged()
        {
            // Links are checked again, since one may have been created after Open.
            StorageOrganizer.NoLinks(Path);
            if (StorageIdentity.Read(Path) != identity)
                throw new IOException("A pasta foi substituída durante a conferência. Nada foi alterado.");
        }

        /// <summary>
        /// The lease holds no handle, so disposal releases nothing.
        /// </summary>
        public void Dispose() { }
    }
}
