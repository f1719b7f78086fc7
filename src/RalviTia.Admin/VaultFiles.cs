/*
 * Captures, applies and restores NTFS security descriptors across a vault folder tree, and queries
 * or stops the RalviTiaWinFsp Windows service through native calls. Snapshot, Seal and Restore all
 * get their paths from Walk, which rejects reparse points. Snapshot records each entry's access,
 * owner and group as SDDL after enabling backup and restore privileges, and Restore writes those
 * strings back. AdministrativeRecovery needs the service stopped and the stored identities to
 * match. It reseals without the deletion guard and returns an object that checks identities again
 * and reseals normally when disposed.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using RalviTia.Crypto;

namespace RalviTia.Admin;

internal static class VaultFiles
{
    /// <summary>
    /// Compared with the current user in AdministrativeRecovery to detect a process running as
    /// LocalSystem.
    /// </summary>
    private static readonly SecurityIdentifier SystemSid = new(WellKnownSidType.LocalSystemSid,null);
    /// <summary>
    /// Sections limits every read and write of a descriptor to access rules, owner and group, so
    /// system audit entries are neither captured nor overwritten.
    /// </summary>
    private static readonly SecurityIdentifier AdminSid = new(WellKnownSidType.BuiltinAdministratorsSid,null);const AccessControlSections Sections=AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group;
    /// <summary>
    /// Bound to CreateFileW under another name; the SafeFileHandle result closes the handle when
    /// disposed.
    /// </summary>
    [DllImport("kernel32.dll",EntryPoint="CreateFileW",CharSet=CharSet.Unicode,SetLastError=true)]private static extern SafeFileHandle OpenMetadata(string path,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
    [DllImport("ntdll.dll")]private static extern int NtQueryInformationFile(SafeFileHandle file,out IoStatus status,out uint size,uint length,int informationClass);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]private static extern bool QueryServiceConfigW(IntPtr service,IntPtr configuration,uint size,out uint required);
    [DllImport("kernel32.dll")]private static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll",SetLastError=true)]private static extern bool OpenProcessToken(IntPtr process,uint access,out SafeFileHandle token);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]private static extern bool LookupPrivilegeValue(string? system,string name,out Luid luid);
    [DllImport("advapi32.dll",SetLastError=true)]private static extern bool AdjustTokenPrivileges(SafeFileHandle token,bool disableAll,ref TokenPrivileges state,uint length,IntPtr previous,IntPtr returned);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetFileInformationByHandle(SafeFileHandle file,out FileInformation info);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]private static extern IntPtr OpenSCManager(string? machine,string? database,uint access);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]private static extern IntPtr OpenService(IntPtr scm,string name,uint access);
    [DllImport("advapi32.dll",SetLastError=true)]private static extern bool QueryServiceStatus(IntPtr service,out ServiceStatus status);
    [DllImport("advapi32.dll",SetLastError=true)]private static extern bool ControlService(IntPtr service,uint control,out ServiceStatus status);
    [DllImport("advapi32.dll")]private static extern bool CloseServiceHandle(IntPtr handle);
    /// <summary>
    /// Holds each path with the identity it had when recovery began, so disposal can tell whether
    /// the storage was replaced in the meantime.
    /// </summary>
    sealed class RecoveryAccess(List<(string Path,string Identity)> paths):IDisposable
    {
        public void Dispose()
        {
            // A path that no longer exists is skipped. A path whose identity changed throws before
            // its ACLs are touched. Any other path is resealed with the default deletion guard.
            foreach(var (path,identity) in paths)
            {
                if(!StorageOrganizer.Exists(path))
                    continue;
                if(StorageIdentity.Read(path)!=identity)
                    throw new IOException("Não foi possível reafirmar as permissões: o armazenamento foi substituído.");
                Seal(path);
            }
        }
    }
    /// <summary>
    /// Works lazily over Walk, so a reparse point, a hard-linked file or a cancellation found
    /// midway throws with no partial backup returned.
    /// </summary>
    public static AclBackup Snapshot(string root,CancellationToken token=default,bool validateEncryptionMetadata=false,NtfsStreams? streamAccess=null)
    {
        // Both privileges stay enabled on the process token afterwards; nothing here disables
        // them.
        EnablePrivilege("SeBackupPrivilege");EnablePrivilege("SeRestorePrivilege");
        var entries=new List<AclBackupEntry>();
        foreach(var(path,directory)in Walk(root))
        {
            token.ThrowIfCancellationRequested();
            if(validateEncryptionMetadata)
            {
                EnsureNoExtendedAttributes(path);
                (streamAccess??=new NtfsStreams(VaultHeader.LatestFormat)).Validate(path,token);
            }
            if(!directory)
            {
                // FileShare.None makes the open fail if any other handle to the file is open, so a
                // file in use stops the snapshot.
                using var handle=File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.None, FileOptions.None);
                if(!GetFileInformationByHandle(handle,out var info))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Links counts the file's names on the volume; two or more means the same data is
                // reachable from outside this tree.
                if(info.Links>1)
                    throw new IOException("Arquivos com links físicos não são aceitos: "+path);
            }
            var security=GetSecurity(path,directory);
            // Relative paths are keyed from root, so the root itself is stored as ".", which
            // Restore depends on as its fallback.
            entries.Add(new(Path.GetRelativePath(root,path),directory,security.GetSecurityDescriptorSddlForm(Sections)));
        }
        // Only checked when validating, because Restore builds a case-insensitive dictionary; for
        // example "a.txt" and "A.TXT" would collide there.
        if(validateEncryptionMetadata&&entries.Select(x=>x.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=entries.Count)
            throw new IOException("Há nomes que diferem apenas entre maiúsculas e minúsculas. A pasta não foi convertida.");
        return new(root, DateTimeOffset.Now, entries);
    }
    /// <summary>
    /// Replaces each entry's descriptor with the one VaultAccess builds for directories or files,
    /// passing deletionGuard through unchanged.
    /// </summary>
    public static void Seal(string root,CancellationToken token=default,bool deletionGuard=true)
    {
        foreach(var(path,directory)in Walk(root))
        {
            token.ThrowIfCancellationRequested();
            FileSystemSecurity security=directory?VaultAccess.Directory(deletionGuard):VaultAccess.File(deletionGuard);
            SetSecurity(path,directory,security);
        }
    }
    public static IDisposable? AdministrativeRecovery(ProtectedFolderRecord record)
    {
        using var current=WindowsIdentity.GetCurrent();
        // Under LocalSystem no temporary access is set up, and callers get null instead of an
        // object to dispose.
        if(current.User?.Equals(SystemSid)==true)
            return null;
        if(!ServiceIsStopped())
            throw new IOException("Pare o serviço antes da recuperação administrativa; com o serviço ativo, use o painel.");
        var paths=new List<(string Path,string Identity)>();
        // Empty paths are skipped, so a record with no staging path checks only its storage path.
        foreach(var path in new[]{record.StoragePath,record.StagingPath}.Where(p=>p.Length>0))
        {
            StorageOrganizer.NoLinks(path);
            if(!StorageOrganizer.Exists(path))
                continue;
            // For an encrypted record the storage path must match VaultIdentity while the staging
            // path matches RootIdentity; an unencrypted record checks both against RootIdentity.
            var expected=path==record.StoragePath&&record.IsEncrypted?record.VaultIdentity:record.RootIdentity;
            // An empty expected identity is rejected outright, so a record that lacks one cannot
            // pass the comparison.
            if(expected.Length==0||StorageIdentity.Read(path)!=expected)
                throw new IOException("A identidade do armazenamento mudou. Recuperação administrativa interrompida.");
            paths.Add((path,expected));
        }
        var access=new RecoveryAccess(paths);
        try
        {
            foreach(var(path,_) in paths)
                Seal(path,deletionGuard:false);
            return access;
        }
        catch
        {
            access.Dispose();
            throw;
        }
    }
    public static void DeleteReservedTree(string root,string expectedIdentity)=>
        ReservedTreeDeletion.Delete(root,expectedIdentity,StorageIdentity.Read);
    /// <summary>
    /// Deserialization returning null is turned into InvalidDataException; other parse errors
    /// propagate from JsonSerializer.
    /// </summary>
    public static void Restore(string root,string backupFile)
    {EnablePrivilege("SeRestorePrivilege");var backup=JsonSerializer.Deserialize<AclBackup>(JsonFiles.ReadText(backupFile))??throw new InvalidDataException("Backup de permissões inválido.");Restore(root,backup);}
    public static void Restore(string root,AclBackup backup)
    {
        EnablePrivilege("SeRestorePrivilege");
        // Throws if two entries differ only in letter case, and the indexer below throws if the
        // backup has no "." entry for the root.
        var expected=backup.Entries.ToDictionary(x=>x.RelativePath,StringComparer.OrdinalIgnoreCase);
        var fallback=expected["."].Sddl;
        // ToArray finishes the walk before any descriptor changes. Ordering by length puts every
        // child ahead of its parent, since a child's path is always longer.
        foreach(var(path,directory)in Walk(root).ToArray().OrderByDescending(x=>x.Path.Length))
        {
            var relative=Path.GetRelativePath(root,path);
            // A path missing from the backup, or recorded as the other kind (file versus
            // directory), gets the root's descriptor instead.
            var sddl=expected.TryGetValue(relative,out var entry)&&entry.IsDirectory==directory?entry.Sddl:fallback;
            var security=directory?(FileSystemSecurity)new DirectorySecurity():new FileSecurity();
            security.SetSecurityDescriptorSddlForm(sddl,Sections);SetSecurity(path,directory,security);
        }
    }
    /// <summary>
    /// Depth-first with an explicit stack: each path is yielded before its children are pushed, so
    /// the root comes first and siblings come out in reverse enumeration order.
    /// </summary>
    static IEnumerable<(string Path,bool IsDirectory)> Walk(string root)
    {
        var pending=new Stack<string>();pending.Push(root);
        while(pending.TryPop(out var path))
        {
            var attrs=File.GetAttributes(path);
            // The check runs on every entry, root included, before anything under it is
            // enumerated, so junctions and symbolic links are never followed.
            if((attrs&FileAttributes.ReparsePoint)!=0)throw new IOException("Links e pontos de junção não são aceitos: "+path);
            var directory=(attrs&FileAttributes.Directory)!=0;yield return(path,directory);
            if(directory)foreach(var child in Directory.EnumerateFileSystemEntries(path))pending.Push(child);
        }
    }
    static FileSystemSecurity GetSecurity(string path,bool directory)=>directory?new DirectoryInfo(path).GetAccessControl(Sections):new FileInfo(path).GetAccessControl(Sections);
    static void EnsureNoExtendedAttributes(string path)
    {
        using var handle=OpenMetadata(path, 0x00000008u|0x00000080u, 7u, IntPtr.Zero, 3u, 0x02000000u|0x00200000u, IntPtr.Zero);
        if (handle.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // The four-byte buffer receives a single uint; a negative NTSTATUS is a failure, and any
        // non-zero size means the entry carries extended attributes.
        var result=NtQueryInformationFile(handle,out _, out var size,4,7);
        if(result<0)
            throw new IOException($"Não foi possível conferir os atributos estendidos: NTSTATUS 0x{unchecked((uint)result):X8}.");
        if(size>0)
            throw new IOException("O arquivo ou subpasta tem atributos estendidos do NTFS e não foi convertido: "+path);
    }
    static void SetSecurity(string path,bool directory,FileSystemSecurity security)
    {if(directory)new DirectoryInfo(path).SetAccessControl((DirectorySecurity)security);else new FileInfo(path).SetAccessControl((FileSecurity)security);}
    public static string? ServiceDirectory()
    {
        // Each public service method opens its own manager and service handles and closes them in
        // finally blocks, service first, then manager.
        var scm=OpenSCManager(null,null,1);if(scm==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var service=OpenService(scm,"RalviTiaWinFsp",1u);
            if(service==IntPtr.Zero)
            {
                var error=Marshal.GetLastWin32Error();
                // Error 1060 gives null, so callers can tell that no service is registered under
                // this name from other failures.
                return error==1060?null:throw new Win32Exception(error);
            }
            try
            {
                // The first call passes no buffer only to learn the needed size; sizes of zero or
                // above 64 KiB are refused before allocating.
                QueryServiceConfigW(service,IntPtr.Zero,0,out var required);
                if(required==0||required>65536)throw new IOException("Configuração do serviço inválida.");
                var buffer=Marshal.AllocHGlobal((int)required);
                try
                {
                    if(!QueryServiceConfigW(service,buffer,required,out _))throw new Win32Exception(Marshal.GetLastWin32Error());
                    // The string pointers inside the structure point into the same buffer, so the
                    // binary path is read before the buffer is freed.
                    var configuration=Marshal.PtrToStructure<ServiceConfiguration>(buffer);
                    var commandLine=Environment.ExpandEnvironmentVariables(Marshal.PtrToStringUni(configuration.BinaryPath)??"").Trim();
                    string executable;
                    // A quoted path ends at the next quote, e.g. "C:\Apps\RalviTia.Service.exe" -x
                    // gives C:\Apps\RalviTia.Service.exe. Without quotes the path is cut right
                    // after the first ".exe", e.g. C:\Apps\RalviTia.Service.exe -x gives the same
                    // result.
                    if(commandLine.StartsWith('"'))
                    {
                        var quote=commandLine.IndexOf('"',1);
                        if(quote<0)throw new IOException("Caminho do serviço inválido.");
                        executable=commandLine[1..quote];
                    }
                    else
                    {
                        var exe=commandLine.IndexOf(".exe",StringComparison.OrdinalIgnoreCase);
                        if(exe<0)throw new IOException("Caminho do serviço inválido.");
                        executable=commandLine[..(exe+4)];
                    }
                    // A relative path or any executable other than RalviTia.Service.exe is
                    // rejected before its directory is returned.
                    if(!Path.IsPathFullyQualified(executable)||!Path.GetFileName(executable).Equals("RalviTia.Service.exe",StringComparison.OrdinalIgnoreCase))
                        throw new IOException("O serviço cadastrado não pertence a este aplicativo.");
                    return Path.GetDirectoryName(Path.GetFullPath(executable))!;
                }
                finally{Marshal.FreeHGlobal(buffer);}
            }
            finally{CloseServiceHandle(service);}
        }
        finally{CloseServiceHandle(scm);}
    }
    public static bool ServiceIsStopped()
    {
        var scm=OpenSCManager(null,null,1);if(scm==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var service=OpenService(scm,"RalviTiaWinFsp",4u);
            if(service==IntPtr.Zero)
            {
                // A missing service counts as stopped, so recovery and stopping go ahead when it
                // is not installed.
                if(Marshal.GetLastWin32Error()==1060)return true;
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                if(!QueryServiceStatus(service,out var status))throw new Win32Exception(Marshal.GetLastWin32Error());
                // Only a state value of 1 counts as stopped; every other state, including
                // transitional ones, returns false.
                return status.State==1;
            }
            finally{CloseServiceHandle(service);}
        }
        finally{CloseServiceHandle(scm);}
    }
    public static void StopService()
    {
        if(ServiceIsStopped())return;
        var scm=OpenSCManager(null,null,1);if(scm==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var service=OpenService(scm,"RalviTiaWinFsp",0x00000004u|0x00000020u);
            if(service==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // Errors 1062 and 1061 from the stop request are tolerated, and the wait below
                // still decides the outcome.
                if(!ControlService(service,1,out _)&&Marshal.GetLastWin32Error() is not 1062 and not 1061)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Polls every 150 ms for up to 90 seconds, each poll opening fresh handles through
                // ServiceIsStopped.
                var deadline=DateTime.UtcNow.AddSeconds(90);
                while(DateTime.UtcNow<deadline)
                {
                    if(ServiceIsStopped())return;
                    Thread.Sleep(150);
                }
                throw new TimeoutException("O serviço não encerrou. A instalação foi interrompida.");
            }
            finally{CloseServiceHandle(service);}
        }
        finally{CloseServiceHandle(scm);}
    }
    static void EnablePrivilege(string name)
    {
        if(!OpenProcessToken(GetCurrentProcess(),0x28,out var token))throw new Win32Exception(Marshal.GetLastWin32Error());
        using(token){if(!LookupPrivilegeValue(null,name,out var luid))throw new Win32Exception(Marshal.GetLastWin32Error());
            var privileges=new TokenPrivileges{Count=1,Luid=luid,Attributes=2};
            // AdjustTokenPrivileges can return true without assigning the privilege, so the last
            // error is also checked and must be zero.
            if(!AdjustTokenPrivileges(token,false,ref privileges,0,IntPtr.Zero,IntPtr.Zero)||Marshal.GetLastWin32Error()!=0)
                throw new Win32Exception(Marshal.GetLastWin32Error(),"Não foi possível habilitar "+name);}
    }
    struct Luid{public uint Low;public int High;}
    struct TokenPrivileges{public uint Count;public Luid Luid;public uint Attributes;}
    /// <summary>
    /// Declared field for field in native order so the marshaller fills it straight from
    /// GetFileInformationByHandle; Snapshot reads only Links.
    /// </summary>
    struct FileInformation
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation,Access,Write;
        public uint Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;
    }
    /// <summary>
    /// Mirrors the fixed head of the service configuration buffer; its IntPtr fields point at
    /// strings stored later in that buffer.
    /// </summary>
    struct ServiceConfiguration
    {
        public uint Type,StartType,ErrorControl;
        public IntPtr BinaryPath,LoadOrderGroup;
        public uint TagId;
        public IntPtr Dependencies,Account,DisplayName;
    }
    struct ServiceStatus{public uint Type,State,Controls,Exit,SpecificExit,Checkpoint,WaitHint;}
    struct IoStatus
    {
        public IntPtr Status;
        public nuint Information;
    }
}
