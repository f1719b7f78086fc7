/*
 * Protects a folder without encryption by moving it to a reserved storage path and relying on the
 * WinFsp service to mount it back, and handles unlock, relock and unprotect for such folders.
 * Records live in the shared state list, and the folder ACLs are kept in a JSON backup file that
 * RestoreAndForget reapplies. Changes save the state and request a policy sync. WaitForPolicyAck
 * then polls for the service's acknowledgement of that exact state before data is moved or the
 * mount is trusted.
 */
using System.Diagnostics; using System.Text.Json; using RalviTia.Crypto;

namespace RalviTia.Admin;
internal static class FolderProtection
{
    private static readonly StringComparison Compare=StringComparison.OrdinalIgnoreCase;
    public static void Protect(string inputPath,string folderPassword,int? callerSession=null,string? callerSid=null,bool cloudRiskAcknowledged=false)
    {
        using var source=ValidateRoot(inputPath,callerSession,callerSid,cloudRiskAcknowledged:cloudRiskAcknowledged);
        string root=source.Path;
        StateStore.EnsureInitialized();
        // The master password and a running service are checked before anything is written.
        if(!SecretStore.HasMasterPassword()) throw new InvalidOperationException("Configure a senha mestra primeiro.");
        if(VaultFiles.ServiceIsStopped()) throw new InvalidOperationException("O serviço RalviTia WinFsp precisa estar iniciado.");
        var state=StateStore.Load();
        if(state.Any(x=>Overlap(x.Path,root)||Overlap(x.StoragePath,root)||Overlap(x.StagingPath,root))) throw new InvalidOperationException("O caminho se sobrepõe a uma proteção existente.");
        string id=Guid.NewGuid().ToString("N");
        var acl=VaultFiles.Snapshot(root,default,false,null);
        StorageDestinations dest=StorageLayout.Create(root,id,false);
        // Phase is not set here, so the record is saved in its default phase before the move. The
        // ACL backup file and folder password are written first, so a later failure can still be
        // undone.
        var record=new ProtectedFolderRecord{Id=id,Path=root,StoragePath=dest.Storage,BackupFile=StateStore.NewBackupFile(id),RootIdentity=StorageIdentity.Read(root),RootSddl=acl.Entries.Single(x=>x.RelativePath==".").Sddl,ProtectedAt=DateTimeOffset.Now,HasFolderPassword=!string.IsNullOrEmpty(folderPassword)};
        File.WriteAllText(record.BackupFile,JsonSerializer.Serialize(acl));SecretStore.SetFolderPassword(id,folderPassword);
        state.Add(record);StateStore.Save(state);
        bool moved=false;
        try
        {
            source.VerifyUnchanged();
            // moved is set only after Phase Protected is saved. The catch uses it to decide
            // whether an unmount must be confirmed before the data is moved back.
            Directory.Move(root,record.StoragePath);VaultFiles.Seal(record.StoragePath,default,true);record.StorageGuardVersion=1;record.Phase="Protected";StateStore.Save(state);moved=true;
            if(!WaitForPolicyAck(StateStore.RequestPolicySync(),record.Id)) throw new IOException("O serviço não confirmou a montagem WinFsp. Consulte service.log.");
        }
        catch(Exception ex)
        {
            record.Phase="Removing";record.IsUnlocked=false;StateStore.Save(state);
            // Data is moved back only if it was never moved, the service is stopped, or the
            // unmount was acknowledged. Otherwise the record stays in Removing and the data stays
            // in storage.
            if(!moved || VaultFiles.ServiceIsStopped() || WaitForPolicyAck(StateStore.RequestPolicySync()))
            {
                try { RestoreAndForget(state,record); }
                catch(Exception restoreEx){throw new IOException("A operação foi interrompida. Os dados foram preservados em "+record.StoragePath+". Use Desproteger para recuperar. Detalhe: "+restoreEx.Message,ex);}
            }
            else throw new IOException("Não foi possível confirmar a desmontagem. Os dados estão preservados em "+record.StoragePath+". Use Desproteger após conferir o serviço. "+ex.Message,ex);
            // After a successful rollback, the original error is rethrown.
            throw;
        }
    }

    /// <summary>
    /// Marks a Protected record as unlocked for one interactive session. Encrypted records need the
    /// beforeSave callback, whose changes go into the same save. Sessions of 0 or below are
    /// rejected, and the idle timeout is clamped to 0 through 10080 minutes, so 20000 becomes
    /// 10080.
    /// </summary>
    public static void Unlock(string inputPath,int idleTimeoutMinutes,int? sessionId=null,Action<ProtectedFolderRecord>? beforeSave=null)
    {
        var (state,record)=Find(inputPath);
        if(record.Phase!="Protected") throw new InvalidOperationException("Esta pasta está em recuperação. Use Desproteger.");
        if(record.IsEncrypted && beforeSave is null) throw new InvalidOperationException("Abra o cofre pelo serviço.");
        int session=sessionId??Process.GetCurrentProcess().SessionId;
        if(session<=0) throw new InvalidOperationException("Sessão interativa inválida.");
        record.IsUnlocked=true;record.UnlockSessionId=session;record.UnlockToken=Guid.NewGuid().ToString("N");
        record.IdleTimeoutMinutes=Math.Clamp(idleTimeoutMinutes,0,10080);
        record.LastActivityAt=DateTimeOffset.Now;
        if(beforeSave is not null) beforeSave(record);
        StateStore.Save(state);
    }

    public static void Relock(string inputPath)
    {
        var (state,record)=Find(inputPath);
        // Clears the session and activity time and rotates the token. It checks neither the phase
        // nor the encryption of the record.
        record.IsUnlocked=false;record.UnlockSessionId=null;record.LastActivityAt=null;record.UnlockToken=Guid.NewGuid().ToString("N");StateStore.Save(state);
    }

    public static void Unprotect(string inputPath)
    {
        var (state,record)=Find(inputPath);
        if(record.IsEncrypted) throw new InvalidOperationException("Use a restauração criptografada.");
        // The value returned by AdministrativeRecovery is held until the method returns.
        using var _ = VaultFiles.AdministrativeRecovery(record);
        record.Phase="Removing";record.IsUnlocked=false;record.UnlockSessionId=null;record.UnlockToken=Guid.NewGuid().ToString("N");StateStore.Save(state);
        // No data moves until the unmount is acknowledged or the service is stopped. On timeout
        // the record stays in Removing and its data stays in place.
        if(!VaultFiles.ServiceIsStopped() && !WaitForPolicyAck(StateStore.RequestPolicySync())) throw new IOException("A desmontagem não foi confirmada. Pare o serviço e tente Desproteger novamente. Os dados não foram removidos.");
        RestoreAndForget(state,record);
    }

    /// <summary>
    /// Handles data still in storage, which is moved back only if the original path is free, and
    /// data already at the original path, which is accepted only if it is not a reparse point left
    /// by the mount. If neither exists it throws and keeps both the record and the backup. The
    /// record is removed only after the ACLs are restored.
    /// </summary>
    private static void RestoreAndForget(List<ProtectedFolderRecord> state,ProtectedFolderRecord record)
    {
        if(Directory.Exists(record.StoragePath))
        {
            if(Directory.Exists(record.Path)||File.Exists(record.Path)) throw new IOException("O caminho original já existe: "+record.Path+". Não foi substituído nem mesclado. Confira se a montagem foi removida.");
            StorageIdentity.Verify(record,record.StoragePath);
            Directory.Move(record.StoragePath,record.Path);VaultFiles.Restore(record.Path,record.BackupFile);
        }
        else if(Directory.Exists(record.Path))
        {
            if((File.GetAttributes(record.Path)&FileAttributes.ReparsePoint)!=0) throw new IOException("O caminho ainda é um ponto de montagem. A recuperação foi interrompida.");
            StorageIdentity.Verify(record,record.Path);
            VaultFiles.Restore(record.Path,record.BackupFile);
        }
        else throw new IOException("Não encontrei os dados no caminho original nem no caminho reservado. Cadastro e backup foram preservados.");
        state.Remove(record);StateStore.Save(state);StateStore.RequestPolicySync();
        SecretStore.RemoveFolderPassword(record.Id);
        StorageLayout.RemoveEmptyItem(record.StoragePath);
    }

    /// <summary>
    /// Matches the normalised input case-insensitively against WinFsp-backed records and throws if
    /// none matches.
    /// </summary>
    private static (List<ProtectedFolderRecord> State,ProtectedFolderRecord Record) Find(string inputPath)
    { var state=StateStore.Load(); var record=state.FirstOrDefault(x=>x.Path.Equals(Normalize(inputPath),Compare) && x.Backend=="WinFsp")??throw new InvalidOperationException("Pasta não encontrada no cadastro WinFsp."); return(state,record); }

    /// <summary>
    /// The expected acknowledgement is the hex SHA-256 of the state file as it is now, plus the
    /// nonce, so only an acknowledgement of this exact state counts. The ack file is polled every
    /// 150 ms for up to 25 seconds, and read errors while it is being written are ignored. With a
    /// mountingId, the first matching acknowledgement returns the status file's confirmation at
    /// once, without further polling.
    /// </summary>
    internal static bool WaitForPolicyAck(string nonce, string? mountingId = null)
    {
        string expected = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonFiles.ReadBytes(StateStore.StateFile))) + "|" + nonce;
        var end = DateTime.UtcNow.AddSeconds(25);
        while(DateTime.UtcNow<end)
        {
            try { if(JsonFiles.ReadText(StateStore.PolicyAckFile).Trim()==expected)
                return mountingId is null || MountPolicyStatus.ConfirmsFolder(expected,mountingId,
                    File.Exists(StateStore.PolicyStatusFile)?JsonFiles.ReadText(StateStore.PolicyStatusFile):null); }
            catch(IOException){}
            catch(UnauthorizedAccessException){}
            Thread.Sleep(150);
        }
        return false;
    }
    /// <summary>
    /// Returns a lease that the caller disposes. Callers keep it so they can recheck the source
    /// with VerifyUnchanged before moving it.
    /// </summary>
    internal static IProtectionSourceLease ValidateRoot(string root,int? session=null,string? callerSid=null,CancellationToken token=default,bool cloudRiskAcknowledged=false)
    {
        return WindowsProtectionSafety.Open(root,session,callerSid,true,token,cloudRiskAcknowledged);
    }
    /// <summary>
    /// Follows the same rule as EncryptedProtection.Overlap: equal or nested at a backslash,
    /// case-insensitive, and empty paths never overlap.
    /// </summary>
    private static bool Overlap(string a,string b)=>a.Length>0&&b.Length>0&&(Under(a,b)||Under(b,a));
    private static bool Under(string a,string b)=>a.Equals(b,Compare)||a.StartsWith(b+@"\",Compare);
    /// <summary>
    /// Trims spaces, resolves to a full path and drops trailing separators, so " C:\Data\ " becomes
    /// C:\Data.
    /// </summary>
    private static string Normalize(string path)=>Path.GetFullPath(path.Trim()).TrimEnd('\\','/');
}
