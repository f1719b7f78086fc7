/*
 * Passes file operations through to record.StoragePath and requires an authorization lease from
 * the broker for each open. Open and Create count handles and attach the lease to the descriptor,
 * later operations call Check to confirm it still holds, and Close releases both. TryBeginUnmount
 * succeeds only with zero handles, then refuses new opens until CancelUnmount. ConcatPath rejects
 * streams, dot components, paths that escape storage and reparse points. Security is a fixed
 * virtual descriptor that callers cannot change.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using Fsp;
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;

namespace RalviTia.Service;

internal sealed class ProtectedFileSystem : Ptfs
{
    ProtectedFolderRecord record;
    AuthorizationBroker broker;
    private sealed record HandleLease(AuthLease Lease);
    /// <summary>
    /// Entries are keyed by descriptor object identity; Close removes them explicitly so EndOpen
    /// runs once per tracked handle.
    /// </summary>
    readonly ConditionalWeakTable<object, HandleLease> leases = new();
    readonly object lifecycle = new();
    /// <summary>
    /// BeginOpen raises this count before authorization, so an unmount cannot start while an open
    /// is still waiting for a password prompt.
    /// </summary>
    int openHandles;
    bool unmounting;
    readonly byte[] virtualSecurity;

    public ProtectedFileSystem(ProtectedFolderRecord record, AuthorizationBroker broker)
    {
        this.record = record;
        this.broker = broker;
        // SDDL: owner Administrators, group SYSTEM, and a protected DACL granting full access to
        // SYSTEM, Administrators and Authenticated Users.
        virtualSecurity = SecurityDescriptorBytes.ToBinary(new System.Security.AccessControl.RawSecurityDescriptor("O:BAG:SYD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;AU)"));
    }

    void BeginOpen()
    {
        lock (lifecycle)
        {
            if (unmounting) throw new IOException("A pasta está sendo desmontada.");
            openHandles++;
        }
    }
    void EndOpen() { lock (lifecycle) openHandles--; }
    public bool TryBeginUnmount()
    {
        lock (lifecycle)
        {
            if (openHandles != 0) return false;
            unmounting = true;
            return true;
        }
    }
    public void CancelUnmount() { lock (lifecycle) unmounting = false; }

#pragma warning disable CA1416
    public override int Init(object value)
    {
        base.Init(value);
        FileSystemHost host = (FileSystemHost)value;
        // The IRP timeout is 120000 ms, which is two minutes. The zero timeouts turn off caching
        // of file info, security and directory data, so each query reaches this class.
        host.IrpTimeout = 120000;
        host.FileInfoTimeout = 0;
        host.SecurityTimeout = 0;
        host.DirInfoTimeout = 0;
        host.PersistentAcls = false;
        host.FileSystemName = "RalviTia";
        return 0;
    }

    public override string ConcatPath(string name)
    {
        // A NUL or colon is rejected; the colon would allow alternate data streams or
        // drive-qualified names.
        if (name.IndexOf('\0') >= 0 || name.Contains(':'))
            throw new UnauthorizedAccessException("Caminho inválido.");
        var components = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Win32 strips trailing spaces and dots, so such names could alias another file.
        if (components.Any(x => x == "." || x == ".." || x.EndsWith(' ') || x.EndsWith('.')))
            throw new UnauthorizedAccessException("Caminho inválido.");
        string relative = name.TrimStart('\\');
        // For example, "\a\b.txt" with StoragePath C:\S resolves to C:\S\a\b.txt, while "..\x" was
        // already rejected above.
        string resolved = Path.GetFullPath(Path.Combine(record.StoragePath, relative));
        // The separator is appended so that a sibling such as C:\S2 does not pass as being inside
        // C:\S.
        if (!resolved.Equals(record.StoragePath, StringComparison.OrdinalIgnoreCase) &&
            !resolved.StartsWith(record.StoragePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Caminho fora da ralvitia.");
        // The requested object and each existing ancestor must not cross a
        // reparse point. Only a missing tail of CreateFile/Rename targets is
        // ignored; directories created by ordinary Win32 operations are
        // checked on later access.
        string current = resolved;
        // The length guard ends the walk if StoragePath is never matched exactly.
        while (current.Length >= record.StoragePath.Length)
        {
#pragma warning disable CA1416
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("Links não são aceitos."); }
#pragma warning restore CA1416
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
            if (current.Equals(record.StoragePath, StringComparison.OrdinalIgnoreCase)) break;
            current = Path.GetDirectoryName(current) ?? "";
        }
        return resolved;
    }
    private AuthLease Authorize(string name)
    {
        StorageIdentity.Verify(record, record.StoragePath);
#pragma warning disable CA1416
        // A null lease means the folder is locked or the prompt was cancelled.
        return broker.Authorize(record.Id, FileSystemBase.GetOperationProcessId(), name) ??
            throw new UnauthorizedAccessException("Pasta bloqueada ou solicitação de senha cancelada.");
#pragma warning restore CA1416
    }
    private void Check(object descriptor)
    {
        // A descriptor with no lease, for example one already closed, fails here just like a lease
        // the broker no longer accepts.
        if (!leases.TryGetValue(descriptor, out HandleLease? owned) || !broker.Check(owned.Lease))
            throw new UnauthorizedAccessException("A autorização desta abertura expirou. Feche e abra novamente.");
    }

    public override int GetSecurityByName(string name, out uint attributes, ref byte[] security)
    {
        // No authorization here; only attributes and a copy of the fixed descriptor are returned,
        // and only when the caller asked for security.
        attributes = (uint)File.GetAttributes(ConcatPath(name));
        if (security != null) security = (byte[])virtualSecurity.Clone();
        return 0;
    }
    public override int Open(string name, uint options, uint access, out object node, out object descriptor,
        out FileInfo info, out string normalized)
    {
        BeginOpen();
        try
        {
            AuthLease lease = Authorize(name);
            int result = base.Open(name, options, access, out node, out descriptor, out info, out normalized);
            // Only a successful open keeps the count raised; failures and exceptions undo
            // BeginOpen.
            if (result >= 0) leases.Add(descriptor, new(lease)); else EndOpen();
            return result;
        }
        catch { EndOpen(); throw; }
    }
    public override int Create(string name, uint options, uint access, uint attributes, byte[] security,
        ulong allocation, out object node, out object descriptor, out FileInfo info, out string normalized)
    {
        BeginOpen();
        try
        {
            AuthLease lease = Authorize(name);
            // The caller-supplied security descriptor is discarded and null is passed instead.
            int result = base.Create(name, options, access, attributes, null, allocation, out node, out descriptor, out info, out normalized);
            if (result >= 0) leases.Add(descriptor, new(lease)); else EndOpen();
            return result;
        }
        catch { EndOpen(); throw; }
    }
    /// <summary>
    /// EndOpen runs only if a lease entry existed, so the count stays balanced even if base.Close
    /// throws.
    /// </summary>
    public override void Close(object node, object descriptor) { try { base.Close(node, descriptor); } finally { if (leases.Remove(descriptor)) EndOpen(); } }
    public override int GetSecurity(object node, object descriptor, ref byte[] security)
    {
        security = (byte[])virtualSecurity.Clone(); return 0;
    }
    public override int SetSecurity(object node, object descriptor,
        System.Security.AccessControl.AccessControlSections sections, byte[] security) => unchecked((int)0xC0000022u); // STATUS_ACCESS_DENIED
    public override int Read(object node, object descriptor, IntPtr buffer, ulong offset, uint length, out uint transferred) { Check(descriptor); return base.Read(node, descriptor, buffer, offset, length, out transferred); }
    public override int Write(object node, object descriptor, IntPtr buffer, ulong offset, uint length, bool append, bool constrained, out uint transferred, out FileInfo info) { Check(descriptor); return base.Write(node, descriptor, buffer, offset, length, append, constrained, out transferred, out info); }
    public override int Overwrite(object node, object descriptor, uint attributes, bool replace, ulong allocation, out FileInfo info) { Check(descriptor); return base.Overwrite(node, descriptor, attributes, replace, allocation, out info); }
    public override int SetBasicInfo(object node, object descriptor, uint attributes, ulong creation, ulong access, ulong write, ulong change, out FileInfo info) { Check(descriptor); return base.SetBasicInfo(node, descriptor, attributes, creation, access, write, change, out info); }
    public override int SetFileSize(object node, object descriptor, ulong size, bool allocation, out FileInfo info) { Check(descriptor); return base.SetFileSize(node, descriptor, size, allocation, out info); }
    public override int CanDelete(object node, object descriptor, string name)
    {
        Check(descriptor);
        // Status 0xC0000022 is STATUS_ACCESS_DENIED.
        if (name == "\\") return unchecked((int)0xC0000022u); // never delete the protected root
        string path = ConcatPath(name);
        // Refuses a non-empty directory before any delete is scheduled.
        if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
            return unchecked((int)0xC0000101u); // STATUS_DIRECTORY_NOT_EMPTY
        return 0;
    }
    public override void Cleanup(object node, object descriptor, string name, uint flags)
    {
        // The lease is checked only when cleanup carries the delete flag, so ordinary closes still
        // succeed after a lease expires.
        if ((flags & CleanupDelete) != 0) Check(descriptor);
        base.Cleanup(node, descriptor, name, flags);
    }
    public override int Rename(object node, object descriptor, string name, string newName, bool replace)
    {
        Check(descriptor);
        // The destination path needs its own authorization; the returned lease is not kept.
        Authorize(newName);
        if (name == "\\" || newName == "\\") return unchecked((int)0xC0000022u);
        int result = base.Rename(node, descriptor, name, newName, replace);
        // Ptfs stores the DirectoryInfo created at open. Rename does not
        // refresh that object, so it is pointed at the new path here.
        if (result >= 0 && descriptor is Ptfs.FileDesc file && file.DirInfo is not null)
            file.DirInfo = new DirectoryInfo(ConcatPath(newName));
        return result;
    }
    public override bool ReadDirectoryEntry(object node, object descriptor, string pattern, string marker,
        ref object context, out string name, out FileInfo info)
    {
        Check(descriptor);
        return base.ReadDirectoryEntry(node, descriptor, pattern, marker, ref context, out name, out info);
    }
#pragma warning restore CA1416
}
