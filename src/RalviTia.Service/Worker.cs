/*
 * Runs as a hosted background service that mounts registered folders through WinFsp, keeps those
 * mounts in step with the registry file, and relocks folders that sit idle. ExecuteAsync waits out
 * any pending upgrade and prepares storage. It then wires the authorization broker, the
 * cancellation pipe, background jobs, virtual disks and the control channel together, and polls
 * about every 350 ms. SyncMounts remounts only when the registry hash or the policy signal
 * changes, and tray processes are checked at most every five seconds. The hosts dictionary is
 * shared by the poll loop and QuiesceFolder and is read and changed only under mountGate. On
 * shutdown all mounts are disposed before the other components are awaited and stopped, and saved
 * failures are rethrown at the end.
 */
using RalviTia.Admin;
using Microsoft.Extensions.Hosting;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using RalviTia.Service.VirtualDrives;

namespace RalviTia.Service;

internal sealed class Worker : BackgroundService
{
    /// <summary>
    /// Shared directory holding folders.json, policy-request.txt, policy-ack.txt, service.log and
    /// the unlock-request files read by the tray.
    /// </summary>
    private readonly string dataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RalviTiaWinFsp");
    private string StateFile => Path.Combine(dataDirectory, "folders.json");
    /// <summary>
    /// Fingerprint of the last applied registry plus signal; it is null at start, so the first
    /// successful sync always runs.
    /// </summary>
    private string? lastPolicy;
    /// <summary>
    /// Keyed by record Id; each entry keeps the mount path, the WinFsp host and the file system
    /// instance so the host can be disposed and the file system asked to release.
    /// </summary>
    private readonly Dictionary<string, (string Path, Fsp.FileSystemHost Host, Fsp.FileSystemBase Fs)> hosts = [];
    private readonly object mountGate = new();
    private readonly object promptFileLock = new();
    private readonly VaultKeyRing keys = new();
    private AuthorizationBroker? broker;
    private BackgroundJobManager? jobs;
    private VirtualDiskService? virtualDisks;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Directory.CreateDirectory(dataDirectory);
        // Storage is not touched while the installer reports an upgrade in progress.
        if (UpgradeCoordinator.Pending(dataDirectory))
        {
            Log("Atualização incompleta ou em andamento. Aguardando o instalador antes de montar as pastas.");
            while (UpgradeCoordinator.Pending(dataDirectory))
                await Task.Delay(500, stoppingToken);
        }
        // A failure here is logged and tolerated so the control channel still comes up, whereas an
        // exception from ReinforceAll below is unwrapped and ends ExecuteAsync.
        try { EncryptedProtection.Locked(() => StorageLayout.OrganizeAll(Log)); }
        catch (Exception e) { Log("Armazenamento indisponível: " + e.Message + ". O painel de manutenção continuará disponível."); }
        EncryptedProtection.Locked(() => StorageLayout.ReinforceAll(Log));
        try { StorageLayout.PinRegisteredAreas(Log); }
        catch (Exception e) { Log("Reserva de armazenamento: " + e.Message); }
        // Ids are resolved against the registry plus the virtual disks' active folders;
        // virtualDisks is still null until it is created below, so early lookups see only the
        // registry.
        broker = new AuthorizationBroker(
            id => ReadState().Concat(virtualDisks?.ActiveFolders ?? []).FirstOrDefault(x => x.Id == id),
            pid =>
            {
                using Process process = Process.GetProcessById(pid);
                return process.SessionId;
            },
            QueuePrompt,
            stoppingToken,
            finishedPrompt: FinishPrompt,
            readPasswordTimeout: () => TimeSpan.FromSeconds(AppSettings.Load().PasswordTimeoutSeconds));
        // Prompt files left by a previous run are removed before the listener and control channel
        // start.
        foreach (string old in Directory.EnumerateFiles(dataDirectory, "unlock-request-*.json")) File.Delete(old);
        var cancellation = ListenForCancellations(stoppingToken);
        jobs = new BackgroundJobManager(stoppingToken);
        jobs.RecoverStatuses();
        virtualDisks = new VirtualDiskService(broker, keys, stoppingToken);
        var removals = new FolderRemovalCoordinator(new WindowsFolderRemovalHost(jobs, QuiesceFolder));
        var control = new ServiceControl(broker, Log, keys, jobs, virtualDisks, removals).RunAsync(stoppingToken);
        Log("Serviço WinFsp iniciado. Versão " + typeof(Worker).Assembly.GetName().Version!.ToString(3) + ".");
        DateTimeOffset nextTray = DateTimeOffset.MinValue;
        Exception? failure = null;
        try
        {
            // Folders still marked unlocked at startup are relocked; this sits outside the
            // per-poll try, so a failed relock is caught as a loop failure and stops the service.
            foreach (ProtectedFolderRecord x in ReadState().Where(x => x.IsUnlocked))
                RunAdmin("relock-silent", x.Path);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Errors inside one poll are logged and the loop keeps running.
                try
                {
                    // While an upgrade is pending, mounting, pruning and relocking are skipped
                    // entirely.
                    if (UpgradeCoordinator.Pending(dataDirectory)) await Task.Delay(350, stoppingToken);
                    else
                    {
                    SyncMounts();
                    keys.Prune(ReadState().Concat(virtualDisks.ActiveFolders).ToList());
                    virtualDisks.CheckSpace();
                    // Zero disables idle relock; with a 15-minute timeout and last activity 16
                    // minutes ago, the folder is relocked silently.
                    foreach (ProtectedFolderRecord x in ReadState().Where(
                        x => x.IsUnlocked && x.IdleTimeoutMinutes > 0))
                        if (DateTimeOffset.UtcNow - broker.LastActivity(x) >= TimeSpan.FromMinutes(x.IdleTimeoutMinutes))
                            RunAdmin("relock-silent", x.Path);
                    if (DateTimeOffset.Now >= nextTray)
                    {
                        EnsureTrays();
                        nextTray = DateTimeOffset.Now.AddSeconds(5);
                    }
                    }
                }
                catch (Exception e) { Log("Falha: " + e); }
                await Task.Delay(350, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception e)
        {
            failure = e;
        }
        // Pending prompts for each mounted folder are cancelled before its host is disposed.
        lock (mountGate)
        {
            foreach (var host in hosts.Values)
            {
                broker.CancelFolder(host.Path);
                host.Host.Dispose();
            }
            hosts.Clear();
        }
        // Cancellation exceptions from the listener and control tasks are expected on shutdown and
        // ignored.
        try { await cancellation; } catch (OperationCanceledException) { }
        try { await control; } catch (OperationCanceledException) { }
        Exception? stopFailure = null;
        // Stop failures are held so the later cleanup still runs.
        try { await virtualDisks.StopAsync(); }
        catch (Exception e) { stopFailure = e; }
        Exception? jobsFailure = null;
        try { await jobs.StopAsync(); }
        catch (Exception e) { jobsFailure = e; }
        // Nested finally blocks ensure keys are disposed and leases closed even if an earlier stop
        // throws.
        try { await StorageScript.StopAsync(); }
        finally
        {
            try { keys.Dispose(); }
            finally { StorageAreaLeases.CloseAll(); }
        }
        // At most one held exception surfaces, in priority order: job stop, then virtual disk
        // stop, then the loop failure.
        if (jobsFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(jobsFailure).Throw();
        if (stopFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(stopFailure).Throw();
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Called by the folder removal flow to take a folder out of service. It first claims the mount
    /// with TryBeginUnmount; a folder that is not mounted skips the claim. It then marks the record
    /// RemovingCatalog and locked with a fresh token, both in memory and on disk, and drops its
    /// host and key. If any step after a successful claim throws, CancelUnmount returns the mount
    /// to use.
    /// </summary>
    private void QuiesceFolder(ProtectedFolderRecord record)
    {
        lock (mountGate)
        {
            bool owned = false;
            if (hosts.TryGetValue(record.Id, out var mounted))
            {
                owned = mounted.Fs is EncryptedFileSystem encrypted
                    ? encrypted.TryBeginUnmount()
                    : mounted.Fs is ProtectedFileSystem protectedFolder
                        ? protectedFolder.TryBeginUnmount()
                        : false;
                if (!owned)
                    throw new IOException("Há arquivos ou pedidos de abertura nesta pasta. Feche-os e repita a remoção. Nenhum dado foi apagado.");
            }
            try
            {
                var state = StateStore.Load();
                // Single throws when the Id is missing or duplicated, which the catch treats like
                // any other failure.
                var current = state.Single(r => r.Id == record.Id);
                if (current.Path != record.Path) throw new IOException("O cadastro mudou. Repita a conferência.");
                // Saving a phase other than Protected also keeps the next SyncMounts from mounting
                // the folder again.
                record.Phase = current.Phase = "RemovingCatalog";
                record.IsUnlocked = current.IsUnlocked = false;
                record.UnlockSessionId = current.UnlockSessionId = null;
                record.UnlockToken = current.UnlockToken = Guid.NewGuid().ToString("N");
                StateStore.Save(state);
                broker.CancelFolder(record.Path);
                if (hosts.TryGetValue(record.Id, out mounted))
                {
                    mounted.Host.Dispose();
                    hosts.Remove(record.Id);
                }
                keys.Remove(record.Id);
            }
            catch
            {
                // Only a claim made by this call is undone.
                if (owned && hosts.TryGetValue(record.Id, out mounted))
                {
                    if (mounted.Fs is EncryptedFileSystem encrypted) encrypted.CancelUnmount();
                    else if (mounted.Fs is ProtectedFileSystem protectedFolder) protectedFolder.CancelUnmount();
                }
                throw;
            }
        }
    }

    private void SyncMounts()
    {
        lock (mountGate) { SyncMountsLocked(); }
    }

    /// <summary>
    /// Work is skipped when the fingerprint is unchanged. Example: with no folders.json the hash is
    /// that of "[]", and with no signal file the suffix is "bootstrap", so editing either file
    /// triggers a resync.
    /// </summary>
    private void SyncMountsLocked()
    {
        byte[] state = File.Exists(StateFile) ? JsonFiles.ReadBytes(StateFile) : "[]"u8.ToArray();
        string signalPath = Path.Combine(dataDirectory, "policy-request.txt");
        string signal = File.Exists(signalPath) ? JsonFiles.ReadText(signalPath).Trim() : "bootstrap";
        string policy = Convert.ToHexString(SHA256.HashData(state)) + "|" + signal;
        if (policy == lastPolicy) return;
        List<ProtectedFolderRecord> roots = JsonSerializer.Deserialize<List<ProtectedFolderRecord>>(state)
        ?? throw new InvalidDataException("Cadastro inválido.");
        // One bad entry aborts the whole sync before any mount changes; lastPolicy is left as it
        // was, so the next poll tries again.
        if (roots.Any(x => x.Backend != "WinFsp" || !Path.IsPathFullyQualified(x.Path) ||
                           !Path.IsPathFullyQualified(x.StoragePath)))
            throw new InvalidDataException("Cadastro WinFsp contém entradas inválidas ou legadas.");
        Dictionary<string, ProtectedFolderRecord> wanted = roots
        .Where(x => x.Phase == "Protected")
        .ToDictionary(x => x.Id);
        // Keys are copied with ToArray so entries can be removed while looping.
        foreach (var key in hosts.Keys.Where(key => !wanted.ContainsKey(key)).ToArray())
        {
            broker.CancelFolder(hosts[key].Path);
            hosts[key].Host.Dispose();
            hosts.Remove(key);
        }
        var unavailable = new List<string>();
        foreach (ProtectedFolderRecord root in wanted.Values)
        {
            // A folder already mounted is kept as is, even if other fields of its record changed.
            if (hosts.ContainsKey(root.Id)) continue;
            // A failure for one folder is logged and its Id listed as unavailable; the other
            // folders still mount and the registry is not altered.
            try
            {
                if (!Directory.Exists(root.StoragePath))
                    throw new DirectoryNotFoundException("Dados reservados não encontrados: " + root.StoragePath);
                // The mount path must not already exist as a file or directory.
                if (Directory.Exists(root.Path) || File.Exists(root.Path))
                    throw new IOException("O caminho de montagem já existe: " + root.Path);
                if (root.IsEncrypted) EncryptedProtection.VerifyVault(root);
                else StorageIdentity.Verify(root, root.StoragePath);
                Fsp.FileSystemBase fs = !root.IsEncrypted
                    ? new ProtectedFileSystem(root, broker)
                    : new EncryptedFileSystem(root, broker, keys);
                var host = new Fsp.FileSystemHost(fs);
                int mounted;
                try { mounted = host.Mount(root.Path, null, true, 0); }
                catch { host.Dispose(); throw; }
                // A negative return is an NTSTATUS failure; the host is disposed here and also
                // when Mount throws.
                if (mounted < 0)
                {
                    host.Dispose();
                    throw new IOException($"WinFsp não montou {root.Path}: NTSTATUS 0x{mounted:X8}.");
                }
                hosts.Add(root.Id, (root.Path, host, fs));
                Log("Pasta montada: " + root.Path);
            }
            catch (Exception e) { unavailable.Add(root.Id); Log("Pasta indisponível, cadastro preservado: " + root.Path + ". " + e.Message); }
        }
        // The status is written before the acknowledgement, and lastPolicy is set only after both
        // succeed, so a write failure causes a retry on the next poll.
        StorageOrganizer.AtomicWrite(StateStore.PolicyStatusFile,
            JsonSerializer.SerializeToUtf8Bytes(new MountPolicyStatus(policy, unavailable)));
        string ackPath = Path.Combine(dataDirectory, "policy-ack.txt");
        // Writing to a temporary file and then moving it means a reader never sees a partial
        // acknowledgement.
        File.WriteAllText(ackPath + ".tmp", policy);
        File.Move(ackPath + ".tmp", ackPath, true);
        lastPolicy = policy;
    }

    /// <summary>
    /// A missing file yields an empty list, while a file holding JSON null throws.
    /// </summary>
    private List<ProtectedFolderRecord> ReadState() => File.Exists(StateFile)
        ? JsonSerializer.Deserialize<List<ProtectedFolderRecord>>(JsonFiles.ReadText(StateFile))
          ?? throw new InvalidDataException("Cadastro inválido.")
        : [];

    /// <summary>
    /// ProcessName arrives holding a process id as text and is replaced with that process's name,
    /// or null if parsing or lookup fails. The file name uses the session and the first 16 hex
    /// characters of the SHA-256 of the upper-cased path, so "C:\Dados" and "c:\dados" in one
    /// session share a file and a newer request overwrites the older one.
    /// </summary>
    private void QueuePrompt(UnlockRequest request, int session)
    {
        try
        {
            using Process process = Process.GetProcessById(int.Parse(request.ProcessName));
            request.ProcessName = process.ProcessName;
        }
        catch { request.ProcessName = null; }
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            request.Path.ToUpperInvariant()))).Substring(0, 16);
        string requestPath = Path.Combine(dataDirectory, $"unlock-request-{session}-{hash}.json");
        lock (promptFileLock)
        {
            File.WriteAllText(requestPath + ".tmp", JsonSerializer.Serialize(request));
            File.Move(requestPath + ".tmp", requestPath, true);
        }
        Log($"Pedido de senha: {request.Path}; sessão {session}.");
    }

    /// <summary>
    /// The file is deleted only if it still holds this RequestId, so a newer request for the same
    /// path that replaced it survives; IOException, including a file that is already gone, is
    /// ignored.
    /// </summary>
    private void FinishPrompt(UnlockRequest request, int session)
    {
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            request.Path.ToUpperInvariant()))).Substring(0, 16);
        string requestPath = Path.Combine(dataDirectory, $"unlock-request-{session}-{hash}.json");
        lock (promptFileLock)
        {
            try
            {
                UnlockRequest? current = JsonSerializer.Deserialize<UnlockRequest>(
                    JsonFiles.ReadText(requestPath));
                if (current?.RequestId == request.RequestId) File.Delete(requestPath);
            }
            catch (IOException) { }
        }
    }

    private async Task ListenForCancellations(CancellationToken token)
    {
        // O usuário interativo envia apenas o identificador do pedido a cancelar.
        // SYSTEM e administradores têm controle total; usuários só podem escrever,
        // e a sessão é obtida do processo cliente do pipe.
        var security = new PipeSecurity();
        // Inherited rules are dropped, so only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        // Network logons are denied, so the pipe refuses remote clients.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            PipeAccessRights.WriteData | PipeAccessRights.WriteExtendedAttributes |
            PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions |
            PipeAccessRights.Synchronize, AccessControlType.Allow));
        while (!token.IsCancellationRequested)
        {
            try
            {
                // One instance serves a single client at a time, and a new pipe is created for
                // each connection.
                using var pipe = NamedPipeServerStreamAcl.Create(
                    "RalviTiaWinFsp.Cancel",
                    PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, 1024, 1024, security);
                await pipe.WaitForConnectionAsync(token);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The client has 1.5 s to send all 32 bytes before the read is cancelled.
                deadline.CancelAfter(1500);
                // Connections whose client pid cannot be read are dropped without reading.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(),
                    out uint pid)) continue;
                using var client = Process.GetProcessById((int)pid);
                byte[] bytes = new byte[32];
                await pipe.ReadExactlyAsync(bytes, deadline.Token);
                string id = System.Text.Encoding.UTF8.GetString(bytes);
                // The id must be exactly 32 hex characters, and the session comes from the client
                // process rather than from the message.
                if (id.Length == 32 && id.All(Uri.IsHexDigit)) broker!.Cancel(id, client.SessionId);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception e) { Log("Cancelamento: " + e.Message); await Task.Delay(250, token); }
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeClientProcessId", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint pid);

    /// <summary>
    /// For each active session, a tray is started only when the launch policy allows it and no
    /// RalviTia.Tray process from the same executable path already runs in that session; processes
    /// that cannot be inspected count as not matching.
    /// </summary>
    private void EnsureTrays()
    {
        if (UpgradeCoordinator.Pending(dataDirectory)) return;
        string tray = Path.Combine(AppContext.BaseDirectory, "RalviTia.Tray.exe");
        if (!File.Exists(tray)) return;
        foreach (int session in SessionLauncher.GetActiveSessionIds())
        {
            bool pendingPassword = Directory.EnumerateFiles(dataDirectory,
                $"unlock-request-{session}-*.json").Any();
            bool suppressedByUser = WindowsSessionStartup.IsSuppressed(session);
            if (!TrayStartupPolicy.ShouldLaunch(
                SessionLauncher.StartsWithWindows(session), suppressedByUser, pendingPassword)) continue;
            bool already = Process.GetProcessesByName("RalviTia.Tray").Any(p =>
            {
                try { using (p) return p.SessionId == session &&
                    string.Equals(p.MainModule?.FileName, tray, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });
            if (!already) SessionLauncher.StartProcessInSession(session, tray);
        }
    }

    /// <summary>
    /// Waits up to 10 s; a timeout or a non-zero exit code raises IOException.
    /// </summary>
    private void RunAdmin(string command, string path)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RalviTia.Admin.exe"))
        { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add(command);
        info.ArgumentList.Add(path);
        using Process process = Process.Start(info) ?? throw new IOException("Componente administrativo não iniciou.");
        if (!process.WaitForExit(10000) || process.ExitCode != 0)
            throw new IOException("Não foi possível bloquear a pasta novamente.");
    }

    /// <summary>
    /// Entries carry a round-trip timestamp, and IOException while appending is ignored so logging
    /// cannot break the caller.
    /// </summary>
    private void Log(string text)
    {
        try { File.AppendAllText(Path.Combine(dataDirectory, "service.log"), $"{DateTimeOffset.Now:O} {text}\n"); }
        catch (IOException) { }
    }
}
