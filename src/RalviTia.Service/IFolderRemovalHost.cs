/*
 * Declares folder-removal operations on a ProtectedFolderRecord; the storage list Inspect returns
 * is the type Cleanup accepts, and both take the same deleting flag.
 */
namespace RalviTia.Service;

internal interface IFolderRemovalHost
{
    ProtectedFolderRecord? Find(string path);
    bool Busy(string id);
    IReadOnlyList<FolderStorageObject> Inspect(ProtectedFolderRecord record, bool deleting);
    void Backup(ProtectedFolderRecord record);
    void Quiesce(ProtectedFolderRecord record);
    string? Cleanup(ProtectedFolderRecord record, IReadOnlyList<FolderStorageObject> storage, bool deleting);
    void Commit(ProtectedFolderRecord record);
}
