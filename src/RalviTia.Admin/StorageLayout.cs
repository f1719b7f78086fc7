/*
 * Places each protected folder's data in a reserved area named RalviTia.Dados at the root of the
 * folder's own drive, with one subdirectory per folder id. The area's directory identity token is
 * kept in storage-roots.json in the private state directory. Prepare writes that token when it
 * creates or adopts the area; VerifyArea, PinRegisteredAreas and ReleaseEmptyArea later compare
 * the live directory with it before acting. Create calls Prepare, and the same method is handed to
 * the organizer along with a layout callback built on Paths. RemoveEmptyItem and ReleaseEmptyArea
 * take the layout down from the item to the area once nothing is left in it.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalviTia.Admin;

internal static class StorageLayout
{
    /// <summary>
    /// Fixed name of the reserved directory placed directly under a drive root; every path check
    /// below compares against root plus this name, ignoring case.
    /// </summary>
    internal const string AreaName = "RalviTia.Dados";

    private static readonly SecurityIdentifier SystemSid = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier AdminSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    /// <summary>
    /// Maps each area path to the identity token read when the area was created or adopted; every
    /// reader rejects the file above 64 KiB.
    /// </summary>
    private static string Registry => Path.Combine(StateStore.PrivateDirectory,"storage-roots.json");
    private static string Journal => Path.Combine(StateStore.PrivateDirectory,"storage-move.json");

    /// <summary>
    /// Example: original D:\Docs\A, a valid id and encrypted gives D:\RalviTia.Dados\&lt;id&gt;,
    /// storage ...\cofre and staging ...\originais; unencrypted gives ...\dados and an empty
    /// staging path.
    /// </summary>
    public static StorageDestinations Paths(string original, string id, bool encrypted)
    {
        // The id must be 32 hex digits without hyphens (Guid format N), so it cannot contain
        // separators or .. segments.
        if(!Guid.TryParseExact(id,"N",out _))throw new InvalidDataException("Identificador de pasta inválido.");
        string directory=Path.Combine(Path.GetPathRoot(Path.GetFullPath(original))!,AreaName,id);
        return new(directory,Path.Combine(directory,encrypted?"cofre":"dados"),encrypted?Path.Combine(directory,"originais"):"");
    }
    public static StorageDestinations Create(string original, string id, bool encrypted)
    {
        StateStore.EnsureInitialized();
        var paths=Paths(original,id,encrypted);
        // An existing directory is never reused for a new id, so a new registration cannot take
        // over leftovers.
        if(StorageOrganizer.Exists(paths.Directory))throw new IOException("O diretório reservado já existe.");
        Prepare(paths);return paths;
    }
    /// <summary>
    /// True for the area itself, anything below it and any ancestor of it: for C:\ the trimmed
    /// value C: plus a separator prefixes C:\RalviTia.Dados, so a drive root counts as reserved.
    /// </summary>
    public static bool Reserved(string path){
        string full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string area=Path.Combine(Path.GetPathRoot(full)!,AreaName);
        return full.Equals(area,StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(area+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)
            || area.StartsWith(full.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The layout callback recomputes the expected destinations from a raw record's Path, Id and
    /// IsEncrypted, with a missing IsEncrypted read as false.
    /// </summary>
    private static StorageOrganizer Organizer()=>new(StateStore.StateFile,Journal,
        r=>Paths(StorageOrganizer.Text(r,"Path"),StorageOrganizer.Text(r,"Id"),r["IsEncrypted"]?.GetValue<bool>()??false),
        StorageIdentity.Read,
        Prepare,r=>{
            // Only WinFsp records pass; encrypted ones are checked through their vault, others by
            // the identity of their storage path.
            var record=JsonSerializer.Deserialize<ProtectedFolderRecord>(r) ?? throw new InvalidDataException("Cadastro inválido.");
            if(record.Backend!="WinFsp")throw new IOException("Mecanismo de proteção não reconhecido.");
            if(record.IsEncrypted)EncryptedProtection.VerifyVault(record);else StorageIdentity.Verify(record,record.StoragePath);
        },null);
    public static void RecoverPending(){StateStore.EnsureInitialized();Organizer().Recover();}
    public static void OrganizeAll(Action<string> log){StateStore.EnsureInitialized();Organizer().Run(log);}

    /// <summary>
    /// Throws IOException unless the registry exists, is at most 64 KiB and lists this drive's
    /// area, and the live area directory still carries that token.
    /// </summary>
    public static void VerifyArea(string original){
        string area=Path.Combine(Path.GetPathRoot(Path.GetFullPath(original))!,AreaName);
        StorageOrganizer.NoLinks(area);StorageOrganizer.NoLinks(Registry);
        if(!File.Exists(Registry)||new FileInfo(Registry).Length>64*1024)throw new IOException("O registro da área de armazenamento não está disponível. Os restos foram preservados.");
        // The deserialized dictionary compares keys exactly, so the area is matched
        // case-insensitively here; a missing entry yields null.
        string? token=(JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllBytes(Registry))??throw new IOException("Registro da área inválido."))
            .FirstOrDefault(p=>p.Key.Equals(area,StringComparison.OrdinalIgnoreCase)).Value;
        if(token==null||!StorageOrganizer.Exists(area)||StorageIdentity.Read(area)!=token)throw new IOException("A área de armazenamento foi substituída. Os restos foram preservados.");
    }

    public static void ReinforceAll(Action<string> log)
    {
        var records=StateStore.Load();
        foreach(var record in records){
            // Skips non-WinFsp records, records with a virtual volume root and records in the
            // RemovingCatalog phase.
            if(record.Backend!="WinFsp"||record.VirtualVolumeRoot.Length>0||record.Phase=="RemovingCatalog")continue;
            try{
                var expected=Paths(record.Path,record.Id,record.IsEncrypted);
                // Only records whose stored paths equal the computed layout are touched, so
                // storage kept elsewhere is left alone.
                if(!record.StoragePath.Equals(expected.Storage,StringComparison.OrdinalIgnoreCase)
                   ||!record.StagingPath.Equals(expected.Staging,StringComparison.OrdinalIgnoreCase))continue;
                VerifyArea(record.Path);
                // StorageGuardVersion below 1 marks a record not yet reinforced; such records are
                // sealed in any phase, while later runs reseal only records outside the Protected
                // phase.
                bool first=record.StorageGuardVersion<1;
                foreach(var item in new[]{
                    (record.StoragePath,record.IsEncrypted?record.VaultIdentity:record.RootIdentity),
                    (record.StagingPath,record.RootIdentity)}.Where(x=>x.Item1.Length>0)){
                    if(!StorageOrganizer.Exists(item.Item1))continue;
                    // An empty expected token or a different live token aborts this record before
                    // any sealing.
                    if(item.Item2.Length==0||StorageIdentity.Read(item.Item1)!=item.Item2)
                        throw new IOException("A identidade do armazenamento mudou.");
                    if(first||record.Phase!="Protected")VaultFiles.Seal(item.Item1,default,true);
                }
                // Saves the whole loaded list after each upgraded record, so the version bump
                // persists even if a later record fails.
                if(first){record.StorageGuardVersion=1;StateStore.Save(records);
                    log("Permissões de exclusão reforçadas: "+record.Path);}
            }catch(Exception ex){log("Não foi possível reforçar o armazenamento de "+record.Path+": "+ex.Message);}
        }
    }

    public static void PinRegisteredAreas(Action<string> log)
    {
        StorageOrganizer.NoLinks(Registry);
        if(!File.Exists(Registry)||new FileInfo(Registry).Length>64*1024)return;
        var registry=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllBytes(Registry));
        if(registry==null)return;
        foreach(var item in registry){
            try{
                string expected=Path.Combine(Path.GetPathRoot(Path.GetFullPath(item.Key))!,AreaName);
                // Only entries that are exactly a drive-root area, still exist and still match
                // their token get a lease.
                if(!item.Key.Equals(expected,StringComparison.OrdinalIgnoreCase)
                   ||!StorageOrganizer.Exists(item.Key)
                   ||StorageIdentity.Read(item.Key)!=item.Value)continue;
                StorageAreaLeases.Acquire(item.Key);
                // Reads the identity again after taking the lease, so a directory swapped between
                // the first check and Acquire is released and reported instead of staying pinned.
                if(StorageIdentity.Read(item.Key)!=item.Value){
                    StorageAreaLeases.Release(item.Key);
                    throw new IOException("A identidade da área mudou.");
                }
            }catch(Exception ex){log("Não foi possível reservar a área "+item.Key+": "+ex.Message);}
        }
    }

    public static void ReleaseEmptyArea(string original)
    {
        string area=Path.Combine(Path.GetPathRoot(Path.GetFullPath(original))!,AreaName);
        // Any record whose storage still lies under this area keeps it registered.
        if(StateStore.Load().Any(r=>r.StoragePath.StartsWith(area+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))return;
        StorageOrganizer.NoLinks(Registry);
        if(!File.Exists(Registry)||new FileInfo(Registry).Length>64*1024)return;
        var registry=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllBytes(Registry));
        if(registry==null)return;
        string? recordedPath=registry.Keys.FirstOrDefault(p=>p.Equals(area,StringComparison.OrdinalIgnoreCase));
        if(recordedPath==null)return;
        if(StorageOrganizer.Exists(area)){
            // A mismatched token or any remaining entry returns early and leaves the registry
            // entry in place.
            if(StorageIdentity.Read(area)!=registry[recordedPath]||Directory.EnumerateFileSystemEntries(area).Any())return;
            StorageAreaLeases.Release(area);
            // The ACL is replaced with VaultAccess.Directory(false) before the non-recursive
            // delete.
            new DirectoryInfo(area).SetAccessControl(VaultAccess.Directory(false));Directory.Delete(area,false);
        }
        // Also reached when the area no longer exists, so a stale entry is dropped.
        registry.Remove(recordedPath);
        StorageOrganizer.AtomicWrite(Registry,JsonSerializer.SerializeToUtf8Bytes(registry));
    }
    public static void RemoveEmptyItem(string storage)
    {
        string? item=Path.GetDirectoryName(storage);
        // Example: storage D:\RalviTia.Dados\<id>\dados gives item D:\RalviTia.Dados\<id> and area
        // D:\RalviTia.Dados; any other shape returns without change.
        if(item==null||!Guid.TryParseExact(Path.GetFileName(item),"N",out _))return;
        string? area=Path.GetDirectoryName(item);
        if(area==null||!area.Equals(Path.Combine(Path.GetPathRoot(storage)!,AreaName),StringComparison.OrdinalIgnoreCase))return;
        // An area that fails verification is left untouched and nothing is reported.
        try{VerifyArea(storage);}catch(IOException){return;}catch(UnauthorizedAccessException){return;}
        StorageOrganizer.NoLinks(item);
        if(StorageOrganizer.Exists(item)&&!Directory.EnumerateFileSystemEntries(item).Any()){
            new DirectoryInfo(item).SetAccessControl(VaultAccess.Directory(false));
            Directory.Delete(item);
        }
    }
    public static void HideVault(string path){
        StorageOrganizer.NoLinks(path);
        File.SetAttributes(path,File.GetAttributes(path)|FileAttributes.Hidden|FileAttributes.System);
    }
    private static DirectorySecurity Security()=>VaultAccess.Directory(true);

    /// <summary>
    /// Accepts an existing area only if it is empty, has inheritance blocked and is owned by
    /// Administrators or SYSTEM. It must have exactly two inheritable FullControl allow rules, for
    /// SYSTEM and Administrators, and at most one deny rule, which may deny only Delete and
    /// DeleteSubdirectoriesAndFiles to VaultAccess.InteractiveSid.
    /// </summary>
    private static bool EmptyAndSecured(string path){
        if(Directory.EnumerateFileSystemEntries(path).Any())return false;
        var security=new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access|AccessControlSections.Owner);
        if(!security.AreAccessRulesProtected||(!AdminSid.Equals(security.GetOwner(typeof(SecurityIdentifier)))&&
            !SystemSid.Equals(security.GetOwner(typeof(SecurityIdentifier)))))return false;
        var all=security.GetAccessRules(true,true,typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToArray();
        var allowed=all.Where(r=>r.AccessControlType==AccessControlType.Allow).ToArray();
        var denied=all.Where(r=>r.AccessControlType==AccessControlType.Deny).ToArray();
        return allowed.Length==2 && denied.Length<=1 &&
            denied.All(r=>r.IdentityReference.Value==VaultAccess.InteractiveSid && r.FileSystemRights==(
                FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.Delete)) &&
            allowed.All(r=>r.FileSystemRights==FileSystemRights.FullControl &&
                r.InheritanceFlags==(InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit) &&
                r.PropagationFlags==PropagationFlags.None) &&
            allowed.Any(r=>r.IdentityReference.Equals(SystemSid)) &&
            allowed.Any(r=>r.IdentityReference.Equals(AdminSid));
    }

    private static void Prepare(StorageDestinations paths)
    {
        string root=Path.GetDirectoryName(paths.Directory)!;
        StorageOrganizer.NoLinks(root);StorageOrganizer.NoLinks(paths.Directory);
        StorageOrganizer.NoLinks(Registry);
        // An oversized registry stops preparation; a missing one starts an empty case-insensitive
        // map.
        if(File.Exists(Registry)&&new FileInfo(Registry).Length>64*1024)throw new InvalidDataException("Cadastro do armazenamento inválido.");
        var registry=File.Exists(Registry)
            ? new Dictionary<string,string>(JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllBytes(Registry)) ?? throw new InvalidDataException("Cadastro do armazenamento inválido."),StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // A registered area must still exist with its recorded token; otherwise nothing is
        // changed.
        if(registry.TryGetValue(root,out string? token)){
            if(!StorageOrganizer.Exists(root)||StorageIdentity.Read(root)!=token)throw new IOException("A identidade da pasta RalviTia.Dados mudou. Os dados foram preservados.");
        }else{
            // An unregistered area is adopted only when EmptyAndSecured accepts it, and a missing
            // one is created with the restricted ACL; in both cases its token is written to the
            // registry before any further change.
            if(StorageOrganizer.Exists(root)){ if(!EmptyAndSecured(root))throw new IOException("Já existe uma pasta RalviTia.Dados que não pertence a este cadastro. Ela não foi alterada."); }
            else new DirectoryInfo(root).Create(Security());
            registry[root]=StorageIdentity.Read(root);
            StorageOrganizer.AtomicWrite(Registry,JsonSerializer.SerializeToUtf8Bytes(registry));
        }
        // The ACL and Hidden/System attributes are reapplied on every call, first on the area and
        // then on the item directory.
        var rootInfo=new DirectoryInfo(root);rootInfo.SetAccessControl(Security());
        File.SetAttributes(root,File.GetAttributes(root)|FileAttributes.Hidden|FileAttributes.System);
        if(!StorageOrganizer.Exists(paths.Directory))new DirectoryInfo(paths.Directory).Create(Security());
        else new DirectoryInfo(paths.Directory).SetAccessControl(Security());
        File.SetAttributes(paths.Directory,File.GetAttributes(paths.Directory)|FileAttributes.Hidden|FileAttributes.System);
        // Only a storage directory named cofre (the encrypted layout) is hidden, and only if it
        // already exists.
        if(Path.GetFileName(paths.Storage)=="cofre"&&StorageOrganizer.Exists(paths.Storage))HideVault(paths.Storage);
        // When running as LocalSystem, the area is leased and then checked against the registry
        // entry just written or verified.
        using var current=WindowsIdentity.GetCurrent();if(current.User?.Equals(SystemSid)==true){StorageAreaLeases.Acquire(root);VerifyArea(paths.Storage);}
    }
}

/// <summary>
/// Staging is empty for unencrypted folders, as produced by Paths.
/// </summary>
internal sealed record StorageDestinations(string Directory,string Storage,string Staging);

/// <summary>
/// Holds one folder id's source and target storage and staging paths with their identity tokens;
/// the strings default to empty, StagingIdentity may be null, and Format starts at 1.
/// </summary>
internal sealed class StorageMoveTicket
{
    public int Format{get;set;}=1;
    public string Id{get;set;}="";
    public string Original{get;set;}="";
    public string Source{get;set;}="";
    public string SourceStaging{get;set;}="";
    public string Target{get;set;}="";
    public string TargetStaging{get;set;}="";
    public string Identity{get;set;}="";
    public string? StagingIdentity{get;set;}
}
