/*
 * Runs the removal steps for WinFsp-backed catalog records: finding the record, checking for a
 * running job, inspecting its reserved storage, backing it up, cleaning up leftovers and
 * committing the catalog change. Inspect records each reserved folder's identity, and Cleanup
 * reads it again before touching anything, so a folder replaced in between is kept. When not
 * deleting, only empty folders are removed.
 */
using System.Text.Json;
using RalviTia.Admin;

namespace RalviTia.Service;

internal sealed class WindowsFolderRemovalHost : IFolderRemovalHost
{
    private BackgroundJobManager _jobs; private Action<ProtectedFolderRecord> _quiesce;
    public WindowsFolderRemovalHost(BackgroundJobManager jobs, Action<ProtectedFolderRecord> quiesce) { _jobs = jobs; _quiesce = quiesce; }
    /// <summary>
    /// The path match ignores case. SingleOrDefault throws if two WinFsp records share the path,
    /// and no match becomes an IOException.
    /// </summary>
    public ProtectedFolderRecord Find(string path) => StateStore.Load().SingleOrDefault(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase) && r.Backend == "WinFsp") ?? throw new IOException("Pasta não encontrada no catálogo.");
    public bool Busy(string id) => _jobs.IsRunning(id);
    public IReadOnlyList<FolderStorageObject> Inspect(ProtectedFolderRecord r, bool deleting)
    {
        // Only records whose id is a 32-hex-digit Guid (format N) and that have no virtual volume
        // root are handled.
        if (!Guid.TryParseExact(r.Id, "N", out _) || r.VirtualVolumeRoot.Length > 0) throw new IOException("Cadastro de pasta inválido para esta operação.");
        var d = StorageLayout.Paths(r.Path, r.Id, r.IsEncrypted);
        // The stored paths must equal those derived from the path, id and encryption flag. If they
        // differ, the catalog entry can still be removed through an empty list, but deleting
        // leftovers is refused.
        if (!r.StoragePath.Equals(d.Storage, StringComparison.OrdinalIgnoreCase) || !r.StagingPath.Equals(d.Staging, StringComparison.OrdinalIgnoreCase))
        {
            if (deleting) throw new IOException("O armazenamento não usa o caminho reservado esperado. Desmarque apagar restos para remover somente o cadastro.");
            return [];
        }
        var result = new List<FolderStorageObject>();
        // Storage is checked against the vault identity when encrypted and the root identity
        // otherwise. Staging is always checked against the root identity. Entries with an empty
        // path are skipped.
        foreach (var item in new[] { (r.StoragePath, r.IsEncrypted ? r.VaultIdentity : r.RootIdentity), (r.StagingPath, r.RootIdentity) }.Where(x => x.Item1.Length > 0))
        {
            // When not deleting, I/O or access failures mark the entry with the preserve marker
            // instead of aborting. When deleting, they propagate.
            try
            {
                // A missing folder gets an empty identity, which Cleanup skips.
                if (!StorageOrganizer.Exists(item.Item1)) { result.Add(new(item.Item1, "")); continue; }
                var actual = StorageIdentity.Read(item.Item1);
                if (item.Item2.Length == 0 || actual != item.Item2) throw new IOException("A pasta reservada foi substituída: " + item.Item1);
                if (deleting) StorageLayout.VerifyArea(r.Path);
                result.Add(new(item.Item1, actual));
            }
            catch (Exception ex) when (!deleting && ex is IOException or UnauthorizedAccessException) { result.Add(new(item.Item1, "preservar-sem-acesso")); }
        }
        return result;
    }
    /// <summary>
    /// A fresh Guid in the file name keeps repeated backups of the same record id apart.
    /// </summary>
    public void Backup(ProtectedFolderRecord record) { var d = Path.Combine(StateStore.PrivateDirectory, "CadastrosRemovidos"); StorageOrganizer.NoLinks(d); Directory.CreateDirectory(d); StorageOrganizer.AtomicWrite(Path.Combine(d, record.Id + "-" + Guid.NewGuid().ToString("N") + ".json"), JsonSerializer.SerializeToUtf8Bytes(record)); }
    public void Quiesce(ProtectedFolderRecord record) => _quiesce(record);
    public string Cleanup(ProtectedFolderRecord r, IReadOnlyList<FolderStorageObject> storage, bool deleting)
    {
        foreach (var part in storage)
        {
            // Entries that were absent at inspection, marked for preservation, or have since
            // disappeared are skipped.
            if (part.Identity.Length == 0 || part.Identity == "preservar-sem-acesso" || !StorageOrganizer.Exists(part.Path)) continue;
            // Re-reading the identity catches a folder swapped after Inspect. Throwing here leaves
            // the later entries untouched.
            if (StorageIdentity.Read(part.Path) != part.Identity) throw new IOException("O armazenamento foi substituído; o restante foi preservado.");
            if (deleting) { StorageLayout.VerifyArea(r.Path); VaultFiles.DeleteReservedTree(part.Path, part.Identity); }
            else if (!Directory.EnumerateFileSystemEntries(part.Path).Any()) Directory.Delete(part.Path);
        }
        var cleanupNote = "";
        var safePath = true;
        // A link or junction in the original path, or a failure to check for one, leaves that path
        // in place and only sets the note.
        try { StorageOrganizer.NoLinks(r.Path); }
        catch (IOException) { safePath = false; cleanupNote = " O caminho original contém um link ou junção e foi preservado."; }
        catch (UnauthorizedAccessException) { safePath = false; cleanupNote = " Não foi possível conferir o caminho original; ele foi preservado."; }
        try
        {
            if (safePath && Directory.Exists(r.Path))
            {
                // ReadOnly is cleared first so that an empty folder carrying it can still be
                // deleted.
                if (!Directory.EnumerateFileSystemEntries(r.Path).Any()) { File.SetAttributes(r.Path, File.GetAttributes(r.Path) & ~FileAttributes.ReadOnly); Directory.Delete(r.Path); }
                else cleanupNote = " A pasta no caminho original contém arquivos e foi preservada.";
            }
            else if (safePath && File.Exists(r.Path)) cleanupNote = " O caminho original contém um arquivo e foi preservado.";
        }
        catch (IOException) { cleanupNote = " O caminho original foi preservado porque não foi possível removê-lo como pasta vazia."; }
        catch (UnauthorizedAccessException) { cleanupNote = " O caminho original foi preservado por suas permissões."; }
        // The storage item is removed only when there was at least one entry and none was
        // preserved for lack of access. An empty list from Inspect skips this step.
        if (storage.Count > 0 && storage.All(p => p.Identity != "preservar-sem-acesso")) StorageLayout.RemoveEmptyItem(r.StoragePath);
        return (deleting ? "Restos identificados removidos." : "Eventuais dados restantes foram preservados.") + cleanupNote;
    }
    public void Commit(ProtectedFolderRecord record)
    {
        // Here the path is compared ordinally and case-sensitively, unlike the lookup in Find.
        var all = StateStore.Load(); var current = all.SingleOrDefault(r => r.Id == record.Id);
        // Never delete a card that was changed and saved while cleanup ran.
        if (current is null || current.Phase != "RemovingCatalog" || current.Path != record.Path) throw new IOException("O cadastro mudou; confirme a remoção novamente.");
        // The record is dropped and saved before its password and area are released. Errors while
        // releasing the area are ignored.
        all.Remove(current); StateStore.Save(all); StateStore.RequestPolicySync();
        SecretStore.RemoveFolderPassword(record.Id); try { StorageLayout.ReleaseEmptyArea(record.Path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
