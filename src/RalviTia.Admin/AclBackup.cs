/*
 * Describes a folder tree's saved permissions, one SDDL string per relative path, and deletes a
 * reserved tree bottom-up after checking its identity.
 */
namespace RalviTia.Admin;

// Permissions of a folder tree before protection, restored when it is unprotected.
internal sealed record AclBackup(string Root, DateTimeOffset CreatedAt, List<AclBackupEntry> Entries);

internal sealed record AclBackupEntry(string RelativePath, bool IsDirectory, string Sddl);

// Deletes a reserved tree only when its root is still the registered folder,
// without following links.
internal static class ReservedTreeDeletion
{
    /// <summary>
    /// The identity callback runs once, on the root only. An empty expected identity always
    /// refuses, so nothing is deleted without a recorded identity.
    /// </summary>
    public static void Delete(string root, string expectedIdentity, Func<string, string> identity)
    {
        if (expectedIdentity.Length == 0 || identity(root) != expectedIdentity)
            throw new IOException("O armazenamento foi substituído. Nada foi apagado.");
        var directories = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);
        // Walks the tree depth-first with a stack. Files are deleted as they are found, and
        // directories are collected for later.
        while (pending.TryPop(out var directory))
        {
            directories.Add(directory);
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                // A reparse point found mid-walk aborts the deletion, but files visited before it
                // stay deleted.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Links e junções não são aceitos no armazenamento: " + entry.FullName);
                if ((entry.Attributes & FileAttributes.Directory) != 0) pending.Push(entry.FullName);
                else
                {
                    entry.Attributes = FileAttributes.Normal;
                    entry.Delete();
                }
            }
        }
        // The root is collected first, so reversing the list deletes children before parents and
        // the root last. The non-recursive delete fails if anything remains.
        foreach (var directory in Enumerable.Reverse(directories))
        {
            File.SetAttributes(directory, FileAttributes.Directory);
            Directory.Delete(directory, false);
        }
    }
}
