using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using RalviTia.Admin;
using RalviTia.Crypto;
using RalviTia.Service.VirtualDrives;

namespace RalviTia.Service;

// Server of the control pipe RalviTiaWinFsp.Control.v1. Clients are answered at
// once, one request each, each by an instance of its own: the caller's session and
// account belong to the request being answered, and so does the vault key its
// password opened.
internal sealed class ServiceControl : IControlOperations
{
    private readonly AuthorizationBroker broker;
    private readonly Action<string> log;
    private readonly VaultKeyRing keys;
    private readonly BackgroundJobManager jobs;
    private readonly VirtualDiskService virtualDisks;
    private readonly FolderRemovalCoordinator removals;
    private readonly ControlCommandHandler handler;
    private string callerSid = "";
    private int callerSession;
    private bool cloudRiskAcknowledged;
    /// <summary>
    /// Set only by VerifyFolder for an encrypted folder, and zeroed when AnswerAsync finishes.
    /// </summary>
    private byte[]? verifiedKey;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeFileHandle token);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    public ServiceControl(AuthorizationBroker broker, Action<string> log, VaultKeyRing keys, BackgroundJobManager jobs,
        VirtualDiskService virtualDisks, FolderRemovalCoordinator removals)
    {
        this.broker = broker;
        this.log = log;
        this.keys = keys;
        this.jobs = jobs;
        this.virtualDisks = virtualDisks;
        this.removals = removals;
        handler = new ControlCommandHandler(this, broker);
    }

    public async Task RunAsync(CancellationToken token)
    {
        var security = new PipeSecurity();
        // Inherited rules are dropped, so only the rules below apply.
        security.SetAccessRuleProtection(true, false);
        // The Network deny refuses remote clients even when they also belong to Users.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // Users may read, write and wait on the pipe, but get none of the other rights that SYSTEM
        // and Administrators hold.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        var serving = new List<Task>();
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A fresh instance for each connection; MaxAllowedServerInstances lets served
                // clients keep theirs while the next one waits.
                var pipe = NamedPipeServerStreamAcl.Create("RalviTiaWinFsp.Control.v1", PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 64 * 1024, 64 * 1024, security);
                try { await pipe.WaitForConnectionAsync(token); }
                catch { pipe.Dispose(); throw; }
                // Finished tasks are dropped so the list only holds requests still being served.
                serving.RemoveAll(x => x.IsCompleted);
                // Each client gets its own ServiceControl, so the caller fields of concurrent
                // requests never mix.
                serving.Add(Task.Run(() => new ServiceControl(broker, log, keys, jobs, virtualDisks, removals).ServeAsync(pipe, token)));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception e) { log("Canal de controle: " + e.Message); }
        }
        // Shutdown waits for requests already being answered.
        await Task.WhenAll(serving);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        using (pipe)
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The 15-second limit covers only reading the request; answering and writing use
                // the service token alone.
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                var request = await ControlProtocol.ReadAsync<ControlRequest>(pipe, deadline.Token);
                // Session and account come from the process at the other end of the pipe, never
                // from the request body.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint pid)) throw new Win32Exception(Marshal.GetLastWin32Error());
                int session;
                using (var client = Process.GetProcessById((int)pid)) session = client.SessionId;
                var response = await AnswerAsync(request, session, AccountOf(pid));
                await ControlProtocol.WriteAsync(pipe, response, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception e) { log("Canal de controle: " + e.Message); }
    }

    private static string AccountOf(uint pid)
    {
        IntPtr process = OpenProcess(0x1000u, false, pid);
        if (process == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (!OpenProcessToken(process, 8u, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
            using (token)
            using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
                return identity.User?.Value ?? throw new UnauthorizedAccessException("Conta do cliente não identificada.");
        }
        finally { CloseHandle(process); }
    }

    internal async Task<ControlResponse> AnswerAsync(ControlRequest request, int session, string sid)
    {
        callerSession = session;
        callerSid = sid;
        // The acknowledgement must be given again within each request.
        cloudRiskAcknowledged = false;
        try
        {
            switch (request.Command)
            {
                case "vhd-discard-all":
                    return await virtualDisks.DiscardAll(sid);
                case "vhd-prepare-update":
                    await virtualDisks.PrepareForUpgrade();
                    return new(0, "Unidades virtuais preparadas para a atualização.");
                // The exact vhd- commands above must stay before this prefix case, since the first
                // matching case wins.
                case string command when command.StartsWith("vhd-", StringComparison.Ordinal):
                    return virtualDisks.Handle(request, session, sid);
                default:
                    return handler.Handle(request, session);
            }
        }
        catch (Exception e) { return new(1, e.Message); }
        finally
        {
            // The unlocked key never outlives the request that verified it.
            if (verifiedKey is not null) CryptographicOperations.ZeroMemory(verifiedKey);
            verifiedKey = null;
        }
    }

    /// <summary>
    /// Succeeds only after VerifyFolder unlocked an encrypted vault during this same request.
    /// </summary>
    private byte[] VerifiedKey() => verifiedKey ?? throw new UnauthorizedAccessException("Informe a senha do cofre.");

    public ProtectedFolderRecord? Find(string path)
    {
        string normalized = ProtectionPathPolicy.NormalizeInput(path);
        // Only WinFsp records match, and paths are compared case-insensitively after
        // normalization.
        return StateStore.Load().FirstOrDefault(x => x.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase) && x.Backend == "WinFsp")
            ?? throw new IOException("Pasta não encontrada no cadastro.");
    }

    public bool VerifyMaster(string password) => SecretStore.VerifyMaster(password);

    public bool VerifyFolder(ProtectedFolderRecord folder, string password)
    {
        // A plain folder accepts its own password or the master password. An encrypted vault opens
        // only with its own password, and only a CryptographicException counts as a wrong
        // password.
        if (!folder.IsEncrypted) return SecretStore.VerifyFolder(folder.Id, password) || SecretStore.VerifyMaster(password);
        EncryptedProtection.VerifyVault(folder);
        try { verifiedKey = VaultHeader.Load(folder.StoragePath).Unlock(password); return true; }
        catch (CryptographicException) { return false; }
    }

    public void Protect(string path, string folderPassword)
        => FolderProtection.Protect(path, folderPassword, callerSession, callerSid, cloudRiskAcknowledged);

    public void ProtectEncrypted(ControlRequest request, int session)
    {
        // A new 32-byte key is zeroed here whether registration and job start succeed or throw.
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var folder = EncryptedProtection.Register(request.Path, request.NewFolderPassword, request.RecoveryKey, key, session,
                request.EconomizeSpace, callerSid, cloudRiskAcknowledged);
            jobs.Start(folder, key, owner: callerSid);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public void Unlock(string path, int idleMinutes, int session)
    {
        // A key is required only if an encrypted folder is actually unlocked.
        byte[]? key = verifiedKey;
        EncryptedProtection.Locked(() => FolderProtection.Unlock(path, idleMinutes, session, folder =>
        {
            if (folder.IsEncrypted) keys.Install(folder, key ?? throw new UnauthorizedAccessException("Informe a senha do cofre."));
        }));
    }

    public void Relock(string path)
    {
        var folder = Find(path)!;
        EncryptedProtection.Locked(() => FolderProtection.Relock(folder.Path));
        keys.Remove(folder.Id);
    }

    public void Unprotect(string path, bool economizeSpace = false)
    {
        var folder = Find(path)!;
        if (!folder.IsEncrypted)
        {
            FolderProtection.Unprotect(folder.Path);
            return;
        }
        // Refused while a job runs. The key leaves the ring before decryption is queued.
        if (jobs.IsRunning(folder.Id)) throw new IOException("Esta pasta já está sendo processada.");
        keys.Remove(folder.Id);
        EncryptedProtection.Update(folder.Id, x =>
        {
            // Only a Protected folder gets a new decrypt job; any other phase is just flagged for
            // restore.
            if (x.Phase == "Protected") { x.JobKind = "decrypt"; x.JobStage = "Queued"; x.JobId = Guid.NewGuid().ToString("N"); }
            else x.RestoreRequested = true;
            x.JobSessionId = callerSession;
            x.ReleaseRestoredData = economizeSpace;
        });
        jobs.Start(EncryptedProtection.Read(folder.Id), VerifiedKey(), owner: callerSid);
    }

    public void CompleteVerifiedRestoration(string path)
        => jobs.Start(Find(path)!, VerifiedKey(), verifiedCompletion: true, owner: callerSid);

    public void ResumeJob(string path, int session)
    {
        var folder = Find(path)!;
        EncryptedProtection.Update(folder.Id, x => x.JobSessionId = session);
        jobs.Start(EncryptedProtection.Read(folder.Id), VerifiedKey(), owner: callerSid);
    }

    public void CancelJob(string path, int session)
    {
        var folder = Find(path)!;
        // A running job is paused with true; otherwise a restore is queued and started.
        if (jobs.IsRunning(folder.Id))
        {
            jobs.Pause(folder.Id, true);
            return;
        }
        EncryptedProtection.Update(folder.Id, x => { x.RestoreRequested = true; x.JobSessionId = session; });
        jobs.Start(EncryptedProtection.Read(folder.Id), VerifiedKey(), owner: callerSid);
    }

    public void PauseJob(string path, int session) => jobs.Pause(Find(path)!.Id, false);

    public int ClearJobHistory() => jobs.ClearHistory(callerSid);

    public bool CanProtect() => SecretStore.CanProtect(callerSid);

    public void PrepareProtection(string password) => SecretStore.PrepareProtection(callerSid);

    public void SetCloudRiskAcknowledgement(bool value) => cloudRiskAcknowledged = value;

    public void SaveSettings(int timeoutSeconds)
        => StorageOrganizer.AtomicWrite(AppSettings.FilePath, JsonSerializer.SerializeToUtf8Bytes(new AppSettings { PasswordTimeoutSeconds = timeoutSeconds }));

    public void SuppressTray(int session) => WindowsSessionStartup.Suppress(session);

    public void ResumeTray(int session) => WindowsSessionStartup.Resume(session);

    public FolderRemovalPreview PrepareFolderRemoval(string path, bool deleteRemnants)
        => removals.Prepare(ProtectionPathPolicy.NormalizeInput(path), deleteRemnants, callerSid, callerSession);

    public string ConfirmFolderRemoval(string path, string token, bool deleteRemnants)
        => removals.Confirm(ProtectionPathPolicy.NormalizeInput(path), token, deleteRemnants, callerSid, callerSession);
}
