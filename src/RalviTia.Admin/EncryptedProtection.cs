/*
 * Registers encrypted folder protection and runs it as a resumable job whose progress is kept in
 * the shared state list. Register reserves the storage and staging paths, writes the vault header,
 * and adds a record at JobStage Queued. Run reopens the vault, reloads the record, and resumes
 * either encryption or restoration from the last saved stage. Every stage change goes through
 * Update, which reloads and saves the state under a machine-wide mutex, and each branch rereads
 * the record afterwards. Forget drops the record once the data is back at the original path.
 */
using System.Text.Json;
using RalviTia.Crypto;

namespace RalviTia.Admin;
internal static class EncryptedProtection
{
    public static ProtectedFolderRecord Register(string input, string folderPassword, string recovery, byte[] key, int session, bool economizeSpace = false, string? callerSid = null, bool cloudRiskAcknowledged = false)
    {
        // The lease is held for the whole method, so VerifyUnchanged can later confirm that the
        // source was not replaced after validation.
        using var source = FolderProtection.ValidateRoot(input, session, callerSid, cloudRiskAcknowledged: cloudRiskAcknowledged);
        string root = source.Path;
        // Each existing record is checked on all three of its paths, so a new root may neither
        // contain nor sit inside another protected folder, vault or staging area.
        void RequireFree(List<ProtectedFolderRecord> state) { if (state.Any(x => Overlap(root, x.Path) || Overlap(root, x.StoragePath) || Overlap(root, x.StagingPath))) throw new IOException("O caminho se sobrepõe a uma proteção existente."); }
        // This first check runs without the mutex so it can fail early. The same check is repeated
        // under the lock just before the record is saved, because another registration may have
        // been added in between.
        RequireFree(StateStore.Load());
        string id = Guid.NewGuid().ToString("N");
        source.VerifyUnchanged();
        var dest = StorageLayout.Create(root, id, true);
        // The record starts as an encrypt job at stage Queued with nothing moved yet, so Restore
        // can later drop it without touching any data. ReleaseRestoredData copies EconomizeSpace.
        var r = new ProtectedFolderRecord{Id=id,Path=root,IsEncrypted=true,StoragePath=dest.Storage,StagingPath=dest.Staging,RootIdentity=StorageIdentity.Read(root),Phase="Encrypting",JobId=Guid.NewGuid().ToString("N"),JobKind="encrypt",JobStage="Queued",JobSessionId=session,ProtectedAt=DateTimeOffset.UtcNow,HasFolderPassword=!string.IsNullOrEmpty(folderPassword),CloudRiskAcknowledged=cloudRiskAcknowledged,EconomizeSpace=economizeSpace,ReleaseRestoredData=economizeSpace};
        // This throw comes before the try, so the cleanup below never deletes a directory that
        // this call did not create.
        if (Directory.Exists(r.StoragePath) || Directory.Exists(r.StagingPath)) throw new IOException("Um caminho reservado já existe.");
        Directory.CreateDirectory(r.StoragePath);
        StorageLayout.HideVault(r.StoragePath);
        VaultFiles.Seal(r.StoragePath, default, true);
        r.StorageGuardVersion=1;
        // The identity is read right after sealing; VerifyVault compares against it to detect a
        // replaced storage directory.
        r.VaultIdentity=StorageIdentity.Read(r.StoragePath);
        try
        {
            // The header and store are written before the record is added to state, so a failure
            // here leaves no record and the catch removes the new storage.
            VaultHeader.CreateWithMasterRecovery(id, key, SecretStore.MasterRecovery(), folderPassword, recovery).Save(r.StoragePath);
            using(new VaultStore(r.StoragePath,id,key,true)){}
            SecretStore.SetFolderPassword(id,folderPassword);
            Locked(()=>{var s=StateStore.Load(); RequireFree(s); s.Add(r); StateStore.Save(s);});
            return r;
        }
        catch
        {
            // Cleanup runs only if the record never reached the state file. Once the record is
            // saved, the storage belongs to it and must stay for recovery.
            if(!StateStore.Load().Any(x=>x.Id==id))
            {
                Directory.Delete(r.StoragePath,true);
                SecretStore.RemoveFolderPassword(id);
            }
            throw;
        }
    }
    /// <summary>
    /// Guards every vault operation. The storage directory, header and database must exist, the
    /// storage identity must match the one saved at registration, and the header id must equal the
    /// record id.
    /// </summary>
    public static void VerifyVault(ProtectedFolderRecord r)
    {
        if(!Directory.Exists(r.StoragePath)||!File.Exists(VaultHeader.HeaderPath(r.StoragePath))||!File.Exists(VaultStore.DatabasePath(r.StoragePath)))
            throw new IOException("O armazenamento ou o cabeçalho do cofre foi apagado ou não está disponível: "+r.StoragePath+". Restaure uma cópia de segurança. Se deseja abandonar esta proteção sem restaurar os arquivos, use Remover cadastro sem restaurar no painel.");
        if(!r.IsEncrypted||StorageIdentity.Read(r.StoragePath)!=r.VaultIdentity) throw new IOException("A identidade do cofre mudou. A operação foi interrompida.");
        if(VaultHeader.Load(r.StoragePath).Id!=r.Id) throw new InvalidDataException("O cabeçalho não pertence a esta pasta.");
    }
    /// <summary>
    /// Restore is chosen by the argument, by a decrypt job, or by a pending RestoreRequested flag;
    /// otherwise encryption resumes.
    /// </summary>
    public static void Run(ProtectedFolderRecord initial, byte[] key, Action<TransferProgress> progress, CancellationToken token, bool restore = false, string? ownerSid = null)
    {
        VerifyVault(initial);
        using (var store = new VaultStore(initial.StoragePath, initial.Id, key))
        {
            // The record is reloaded because initial may be stale, and stage decisions must use
            // the saved values.
            var r = Read(initial.Id);
            VaultHeader.UpgradeToLatest(initial.StoragePath, initial.Id);
            var streams = new NtfsStreams(VaultHeader.Load(initial.StoragePath).Format);
            if (restore || r.JobKind=="decrypt" || r.RestoreRequested) Restore(r,store,progress,token,streams);
            else Encrypt(r,store,progress,token,streams,ownerSid);
        }
        // Storage is deleted only after the store is disposed, and only if the record is gone,
        // which means Restore reached Forget.
        if((restore || initial.JobKind=="decrypt" || initial.RestoreRequested) && !StateStore.Load().Any(x=>x.Id==initial.Id) && Directory.Exists(initial.StoragePath))
        {
            Directory.Delete(initial.StoragePath,true);
            StorageLayout.RemoveEmptyItem(initial.StoragePath);
        }
    }
    /// <summary>
    /// Runs a state machine over JobStage: Queued, Prepared, Moved, Converted, Cleaning, Done. Each
    /// block saves the next stage and then rereads the record, so a crash resumes at the first
    /// unfinished step. For example, a job stopped after the move resumes at Moved and skips the
    /// snapshot and the move.
    /// </summary>
    private static void Encrypt(ProtectedFolderRecord r,VaultStore store,Action<TransferProgress> progress,CancellationToken token,NtfsStreams streams,string? ownerSid)
    {
        if(r.Phase=="Protected") { ConfirmMount(r.Id); return; }
        // A source lease is taken only while the original folder still has to be moved. Once
        // staging exists the original path is gone, and the lease stays null.
        using var sourceLease = (r.JobStage=="Queued" || (r.JobStage=="Prepared" && !Directory.Exists(r.StagingPath)))
            ? FolderProtection.ValidateRoot(r.Path,r.JobSessionId,ownerSid,token,r.CloudRiskAcknowledged)
            : null;
        if(r.JobStage=="Queued")
        {
            token.ThrowIfCancellationRequested(); progress(new TransferProgress("Verificando arquivos e permissões",0,0,0,0));
            StorageIdentity.Verify(r,r.Path);
            // The ACL snapshot is stored inside the encrypted vault under "acl". Restore needs it
            // and fails without it.
            var acl=VaultFiles.Snapshot(r.Path,token,true,streams);
            store.PutInfo("acl",acl);
            var estimate = TransferSpace.ForImport(
                new TransferSource(VaultTransfer.Capture(r.Path,token),streams.ValidatedBytes),
                TransferSpace.Available(r.Path),
                r.EconomizeSpace);
            progress(new TransferProgress("Verificação de espaço: "+estimate.Description,0,estimate.SourceBytes,0,estimate.Files));
            // Throws when the required space exceeds the available space, before anything has been
            // moved.
            TransferSpace.Require(estimate.RequiredBytes,estimate.AvailableBytes);
            // The root SDDL comes from the entry whose relative path is ".". Single throws if the
            // snapshot has none or several such entries.
            Update(r.Id,x=>{x.RootSddl=acl.Entries.Single(e=>e.RelativePath==".").Sddl;x.JobStage="Prepared";});
            r=Read(r.Id);
        }
        if(r.JobStage=="Prepared")
        {
            token.ThrowIfCancellationRequested();
            // The move is skipped when staging already exists, so a resume after a finished move
            // does not move twice. By the condition that created it, sourceLease is non-null here.
            if(!Directory.Exists(r.StagingPath)) { sourceLease!.VerifyUnchanged(); StorageIdentity.Verify(r,r.Path); Directory.Move(r.Path,r.StagingPath); }
            StorageIdentity.Verify(r,r.StagingPath);
            VaultFiles.Seal(r.StagingPath,token,true);
            Update(r.Id,x=>x.JobStage="Moved");
            r=Read(r.Id);
        }
        // This check runs on every resume past Prepared, so import and cleaning never run against
        // a replaced staging directory.
        StorageIdentity.Verify(r,r.StagingPath);
        if(r.JobStage=="Moved")
        {
            VaultTransfer.Import(r.StagingPath,store,progress,token,streams,r.EconomizeSpace);
            Update(r.Id,x=>x.JobStage="Converted");
            r=Read(r.Id);
        }
        if(r.JobStage is "Converted" or "Cleaning")
        {
            token.ThrowIfCancellationRequested();
            // Cleaning is saved before the originals are deleted. An interrupted cleanup therefore
            // resumes here, and Restore treats the originals as released.
            Update(r.Id, x=>x.JobStage="Cleaning");
            VaultTransfer.CleanOriginals(r.StagingPath,store,progress,token,streams);
            // Phase becomes Protected only after cleaning. ConfirmMount then waits for the service
            // to acknowledge the mount of this id.
            Update(r.Id, x=>{x.Phase="Protected";x.JobStage="Done";x.IsUnlocked=false;});
            ConfirmMount(r.Id);
        }
    }
    /// <summary>
    /// Brings the data back to the original path. It covers three cases: an encrypt job that never
    /// moved the folder, a restore that already moved staging back and stopped at RestoringAcl, and
    /// the full sequence of export, move, ACL restore and metadata restore.
    /// </summary>
    private static void Restore(ProtectedFolderRecord r,VaultStore store,Action<TransferProgress> progress,CancellationToken token,NtfsStreams streams)
    {
        token.ThrowIfCancellationRequested();
        var backup=store.GetInfo<AclBackup>("acl");
        // The is pattern binds to JobStage, so this means an encrypt job at stage Queued or
        // Prepared.
        bool unstartedEncrypt = r.JobKind=="encrypt" && r.JobStage is "Queued" or "Prepared";
        // The folder is still in place and there is no staging, so nothing was moved. The record
        // is dropped and the folder is left as it is.
        if(unstartedEncrypt && Directory.Exists(r.Path) && !Directory.Exists(r.StagingPath))
        {
            StorageIdentity.Verify(r,r.Path);
            Forget(r.Id); return;
        }
        if(backup is null) throw new InvalidDataException("Backup criptografado das permissões ausente.");
        if(!Directory.Exists(r.StagingPath) && Directory.Exists(r.Path))
        {
            StorageIdentity.Verify(r,r.Path);
            // Only a restore that already saved RestoringAcl may find the original path present.
            // Otherwise the path belongs to something else and is not overwritten.
            if(r.JobStage!="RestoringAcl") throw new IOException("O caminho original já existe e não foi substituído.");
            VaultFiles.Restore(r.Path,backup);
            if(store.GetInfo<bool>("export-finished")) VaultTransfer.VerifyRestored(r.Path,store,token,streams,progress);
            VaultTransfer.RestoreMetadata(r.Path,store,token,progress);
            Forget(r.Id); return;
        }
        StorageIdentity.Verify(r,r.StagingPath);
        // A space-saving import that did not finish leaves staging incomplete, so it needs its own
        // recovery.
        bool interruptedImport = store.GetInfo<bool>("space-saving-import") && !store.GetInfo<bool>("import-finished");
        // True when the originals in staging can no longer be treated as complete, so the data
        // must come from the vault. For example, an encrypt job stopped at Moved with none of
        // these flags set gives false, and staging is moved back as it is.
        bool releaseData = interruptedImport || r.JobKind=="decrypt" || r.JobStage is "Cleaning" or "Done" || store.GetInfo<bool>("originals-removed");
        // The record is locked and its unlock token rotated before the policy sync is requested.
        // The wait below must then acknowledge it unless the service is stopped.
        Update(r.Id,x=>{x.Phase="Decrypting";x.RestoreRequested=true;x.IsUnlocked=false;x.UnlockSessionId=null;x.UnlockToken=Guid.NewGuid().ToString("N");});
        if(!VaultFiles.ServiceIsStopped() && !FolderProtection.WaitForPolicyAck(StateStore.RequestPolicySync()))
            throw new IOException("A desmontagem não foi confirmada. A restauração foi pausada.");
        if(Directory.Exists(r.Path) || File.Exists(r.Path)) throw new IOException("O caminho original já existe e não foi substituído.");
        if(interruptedImport) VaultTransfer.RestoreInterruptedImport(r.StagingPath,store,progress,token,streams);
        else if(releaseData) VaultTransfer.Export(r.StagingPath,store,progress,token,streams,r.ReleaseRestoredData);
        token.ThrowIfCancellationRequested();
        // RestoringAcl is saved before the move, so a crash after the move is recognised by the
        // earlier branch or by CompleteVerifiedRestoration.
        Update(r.Id,x=>x.JobStage="RestoringAcl");
        Directory.Move(r.StagingPath,r.Path);
        VaultFiles.Restore(r.Path,backup);
        if(releaseData) VaultTransfer.VerifyRestored(r.Path,store,token,streams,progress);
        VaultTransfer.RestoreMetadata(r.Path,store,token,progress);
        Forget(r.Id);
    }
    /// <summary>
    /// Finishes a restore that stopped after staging was moved back. It requires the state
    /// Decrypting at RestoringAcl with RestoreRequested, the original path present, staging gone,
    /// and the export finished. It then reapplies the ACLs, verifies the data, forgets the record
    /// and deletes the vault.
    /// </summary>
    public static void CompleteVerifiedRestoration(ProtectedFolderRecord record, byte[] key, CancellationToken token, Action<TransferProgress>? progress = null)
    {
        VerifyVault(record);
        var state = Read(record.Id);
        if(!state.IsEncrypted || state.Phase!="Decrypting" || state.JobStage!="RestoringAcl" || !state.RestoreRequested || !Directory.Exists(state.Path) || Directory.Exists(state.StagingPath))
            throw new IOException("Esta pasta não está na etapa final de uma restauração interrompida.");
        StorageIdentity.Verify(state,state.Path);
        using(var store=new VaultStore(state.StoragePath,state.Id,key))
        {
            if(!store.GetInfo<bool>("export-finished")) throw new IOException("A exportação do cofre não foi concluída.");
            var backup=store.GetInfo<AclBackup>("acl") ?? throw new InvalidDataException("Backup criptografado das permissões ausente.");
            VaultFiles.Restore(state.Path,backup);
            var streams=new NtfsStreams(VaultHeader.Load(state.StoragePath).Format);
            VaultTransfer.VerifyRestored(state.Path,store,token,streams,progress);
            token.ThrowIfCancellationRequested();
        }
        Forget(state.Id);
        if(Directory.Exists(state.StoragePath))
        {
            Directory.Delete(state.StoragePath,true);
            StorageLayout.RemoveEmptyItem(state.StoragePath);
        }
    }
    /// <summary>
    /// Passing the id makes the wait also require the status file to confirm this folder, not just
    /// the acknowledgement.
    /// </summary>
    private static void ConfirmMount(string id) { if(!FolderProtection.WaitForPolicyAck(StateStore.RequestPolicySync(),id)) throw new IOException("Os dados foram criptografados, mas a montagem não foi confirmada. Confira o serviço e tente continuar."); }
    /// <summary>
    /// Single throws if the id is missing or duplicated. No lock is taken here, so the result is
    /// only a snapshot.
    /// </summary>
    public static ProtectedFolderRecord Read(string id) => StateStore.Load().Single(x=>x.Id==id);
    /// <summary>
    /// The whole load, change and save runs under the mutex, so concurrent updates to different
    /// records do not overwrite each other.
    /// </summary>
    public static void Update(string id, Action<ProtectedFolderRecord> change) => Locked(()=>{var s=StateStore.Load(); change(s.Single(x=>x.Id==id)); StateStore.Save(s);});
    /// <summary>
    /// Removes the record and its folder password, then requests a policy sync without waiting for
    /// its acknowledgement.
    /// </summary>
    private static void Forget(string id)=>Locked(()=>{var s=StateStore.Load(); s.RemoveAll(x=>x.Id==id); StateStore.Save(s); SecretStore.RemoveFolderPassword(id); StateStore.RequestPolicySync();});
    /// <summary>
    /// Serialises state changes across processes with a global named mutex. It waits up to 30
    /// seconds and then throws TimeoutException. An AbandonedMutexException still grants ownership,
    /// so it counts as acquired.
    /// </summary>
    public static void Locked(Action action)
    {
        using var mutex=new Mutex(false,@"Global\RalviTiaWinFsp.AdminState");
        bool acquired;
        try { acquired=mutex.WaitOne(TimeSpan.FromSeconds(30)); }
        catch(AbandonedMutexException) { acquired=true; }
        if(!acquired) throw new TimeoutException("Outra alteração está em andamento.");
        try{action();} finally{mutex.ReleaseMutex();}
    }
    /// <summary>
    /// Compares paths case-insensitively and reports overlap when they are equal or one sits under
    /// the other at a backslash. For example, C:\A overlaps C:\A\B but not C:\AB. Empty paths never
    /// overlap, so a record without a staging path blocks nothing.
    /// </summary>
    internal static bool Overlap(string a,string b)=>a.Length>0&&b.Length>0&&(a.Equals(b,StringComparison.OrdinalIgnoreCase)||a.StartsWith(b+@"\",StringComparison.OrdinalIgnoreCase)||b.StartsWith(a+@"\",StringComparison.OrdinalIgnoreCase));
}
