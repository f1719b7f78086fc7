/*
 * Runs the virtual-disk side of the service. The constructor locks down a hidden mount folder,
 * builds the store, backend and coordinator, marks jobs cut off by a restart as paused, and starts
 * reconciliation without awaiting it. Handle checks a control request and then dispatches it by
 * command to the coordinator, answering with a code and either a message or JSON. Job-file writes
 * from the coordinator's status callback, from DiscardAll and from CheckSpace all take statusGate.
 * CheckSpace does nothing until startup has finished, and StopAsync waits for startup and runs one
 * shutdown at a time.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using RalviTia.Admin;
using RalviTia.VirtualDisks;

namespace RalviTia.Service.VirtualDrives;

[SupportedOSPlatform("windows6.1")]
internal sealed class VirtualDiskService
{
    private readonly VirtualDiskStore store;
    private readonly WindowsVirtualDiskBackend backend;
    private readonly VirtualDiskCoordinator coordinator;
    /// <summary>
    /// The reconciliation task started by the constructor. CheckSpace skips its work until this
    /// task completes, and StopAsync awaits it first.
    /// </summary>
    private readonly Task startup;
    /// <summary>
    /// Taken around every BackgroundJobFiles write or discard made by this class, so those calls
    /// never overlap.
    /// </summary>
    private readonly object statusGate = new();
    /// <summary>
    /// Lets only one StopAsync run at a time. A second call waits until the first has finished.
    /// </summary>
    private readonly SemaphoreSlim shutdownGate = new(1, 1);
    private DateTimeOffset nextSpaceCheck;
    /// <summary>
    /// Maps a record Id to the id of its open low-space warning job. The same job id is reused
    /// later to mark the warning Completed.
    /// </summary>
    private readonly Dictionary<string, string> spaceWarnings = [];

    public VirtualDiskService(AuthorizationBroker broker, VaultKeyRing keys, CancellationToken stop)
    {
        StateStore.EnsureInitialized();
        string root = Path.Combine(StateStore.DataDirectory, "VirtualMounts");
        Directory.CreateDirectory(root);
        // Stops if the mount folder is a reparse point, so the ACL and attributes set below are
        // never applied through a junction.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("A área de montagem virtual contém uma junção inesperada.");
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Protects the folder's access list and drops inherited rules, so only the two grants
        // added next take effect.
        security.SetAccessRuleProtection(true, false);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetOwner(administrators);
        // Gives Administrators and LocalSystem full control, inherited by subfolders and files.
        foreach (var sid in new[] { administrators, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        new DirectoryInfo(root).SetAccessControl(security);
        File.SetAttributes(root, FileAttributes.Directory | FileAttributes.Hidden | FileAttributes.System);
        store = new VirtualDiskStore(Path.Combine(StateStore.PrivateDirectory, "virtual-disks.json"));
        backend = new(broker, keys);
        coordinator = new(store, backend, SaveStatus, stop);
        // Any "vhd" job still flagged Active when the service is built was cut off by the previous
        // run. Its record is set to Paused rather than resumed automatically.
        var interrupted = BackgroundJobFiles.Load(true).Where(j => j.Kind == "vhd" && j.Active).Select(j => j.Id).ToHashSet();
        foreach (VirtualDiskRecord record in store.Load().Where(r => interrupted.Contains(r.JobId)))
            SaveStatus(record, "Paused", new("Serviço reiniciado; repita a ação em Unidades virtuais ou use Retomar criação", null), "A imagem e o cadastro foram preservados.");
        startup = coordinator.ReconcileAtStartup();
    }

    public List<ProtectedFolderRecord> ActiveFolders => backend.ActiveFolders;

    public async Task<ControlResponse> DiscardAll(string owner)
    {
        if (!SecretStore.CanProtect(owner)) return new(4, "Conclua a preparação inicial dessa conta antes de gerenciar unidades virtuais.");
        if (UpgradeCoordinator.Pending(StateStore.DataDirectory)) return new(1, "Atualização em andamento. Aguarde o instalador terminar.");
        // The discard callback takes statusGate, so it cannot overlap a SaveStatus write. The
        // count returned is whatever the coordinator reports.
        int count = await coordinator.DiscardAllAsync(owner, () => { lock (statusGate) return BackgroundJobFiles.DiscardVirtualDiskJobs(owner); });
        return new(0, $"{count} registro(s) de operações de unidades virtuais descartado(s). As imagens, os cadastros e as montagens existentes foram preservados. Criações incompletas podem ser retomadas na lista de unidades.");
    }

    /// <summary>
    /// The coordinator calls this for status changes. It writes a job entry keyed by the record's
    /// JobId.
    /// </summary>
    private void SaveStatus(VirtualDiskRecord r, string state, VirtualDiskProgress progress, string error)
    {
        lock (statusGate) BackgroundJobFiles.Save(new()
        {
            Id = r.JobId,
            FolderId = r.Id,
            Path = r.ImagePath,
            Kind = "vhd",
            OwnerSid = r.OwnerSid,
            State = state,
            Stage = progress.Stage,
            OverallPercent = progress.Percent,
            Error = error.Length > 1024 ? error[..1024] : error,
        });
    }

    public ControlResponse Handle(ControlRequest request, int session, string owner)
    {
        // Pattern matching against a Length property also rejects null, so Password,
        // NewFolderPassword and RecoveryKey must all be present, even if empty, for every command.
        if (request.Password is not { Length: <= 2048 } || request.NewFolderPassword is not { Length: <= 2048 } || request.RecoveryKey is not { Length: <= 128 } || request.VirtualDisk is not { } a) return new(1, "Solicitação de unidade inválida.");
        if (!SecretStore.CanProtect(owner)) return new(4, "Conclua a preparação inicial dessa conta com a senha mestra antes de gerenciar unidades virtuais.");
        // Every VirtualDisk field must be non-null for every command, including fields the command
        // does not use. Letter may be at most one character, and Partition must be between 0 and
        // 128.
        bool invalid = a.Id == null || a.ImagePath == null || a.Format == null || a.FileSystem == null || a.FileSystem.Length > 16 || a.VolumeLabel == null
            || a.VolumeLabel.Length > 32 || a.Encryption == null || a.BitLockerMode == null || a.BitLockerMode.Length > 16 || a.Letter == null || a.Challenge == null
            || a.Id.Length > 32 || a.ImagePath.Length > 1024 || a.Letter.Length > 1 || a.Challenge.Length > 32 || a.Partition is < 0 or > 128;
        if (invalid) return new(1, "Dados da unidade inválidos.");
        switch (request.Command)
        {
            case "vhd-capabilities":
                using (CancellationTokenSource script = new(TimeSpan.FromSeconds(15)))
                {
                    JsonElement result;
                    // Blocks on the script for at most 15 seconds. The filter turns only that
                    // timeout into the IOException; any other cancellation propagates unchanged.
                    try { result = StorageScript.Run(new { Action = "capabilities" }, script.Token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) when (script.IsCancellationRequested)
                    {
                        throw new IOException("A consulta dos recursos BitLocker não respondeu no prazo. Aguarde o Windows concluir a inicialização e tente Criar unidade novamente.");
                    }
                    // GetProperty throws if the script result has no BitLocker property.
                    var supported = result.GetProperty("BitLocker").GetBoolean();
                    return new(0, JsonSerializer.Serialize(new { BitLocker = supported }));
                }
            case "vhd-list":
                return new(0, JsonSerializer.Serialize(coordinator.Page(owner, a.Page)));
            case "vhd-get":
                {
                    var cached = coordinator.Find(a.Id!, owner);
                    // The volume and partition lists are emptied before serializing, which keeps
                    // the vhd-get reply small. Volumes are read page by page through vhd-volumes.
                    cached.Volumes = []; cached.KnownPartitions = [];
                    return new(0, JsonSerializer.Serialize(new VirtualDiskStatus(cached, coordinator.Busy(cached.Id))));
                }
            case "vhd-preview":
                {
                    // An empty Id means the caller gave only an image path, which is resolved to a
                    // record instead of looked up by Id.
                    VirtualDiskRecord previewed = a.Id!.Length == 0 ? coordinator.Resolve(a.ImagePath!, owner, session) : coordinator.Find(a.Id!, owner);
                    previewed.Session = session;
                    if (!previewed.Ready) return new(1, "A imagem tem uma criação pendente. Use Retomar criação antes de montar.");
                    // A preview is an attach started with empty password, recovery key and letter.
                    coordinator.Start(previewed, "attach", "", "", "");
                    return new(0, JsonSerializer.Serialize(new { previewed.Id }));
                }
            case "vhd-repair-prepare":
                return new(0, JsonSerializer.Serialize(coordinator.PrepareRepair(a.Id!, owner, session)));
            case "vhd-repair-confirm":
                coordinator.ConfirmRepair(a.Id!, owner, session, a.Challenge!);
                return new(0, "Correção iniciada; aguarde para escolher a montagem.");
            case "vhd-volumes":
                // Allows 17 pages of 8 entries. For example, page 2 returns volumes 16 to 23, and
                // HasMore is true when there are more than 24.
                if (a.Page is < 0 or > 16) return new(1, "Página de partições inválida.");
                {
                    VirtualDiskRecord found = coordinator.Find(a.Id!, owner);
                    return new(0, JsonSerializer.Serialize(new { Volumes = found.Volumes.Skip(a.Page * 8).Take(8), HasMore = found.Volumes.Count > a.Page * 8 + 8 }));
                }
            case "vhd-add": coordinator.Add(a.ImagePath!, owner, session); return new(0, "Imagem cadastrada. Use Anexar para consultar as partições; depois Montar conteúdo.");
            case "vhd-create": coordinator.Create(a, owner, session, request.NewFolderPassword, request.RecoveryKey); return new(0, "Criação iniciada em segundo plano.");
            case "vhd-delete-prepare": return new(0, JsonSerializer.Serialize(coordinator.PrepareDelete(a.Id!, owner, session)));
            case "vhd-delete-confirm": coordinator.ConfirmDelete(a.Id!, owner, session, a.Challenge!); return new(0, "Arquivo VHD excluído e cadastro removido.");
            case "vhd-forget": coordinator.Forget(a.Id!, owner); return new(0, "Cadastro removido. O arquivo foi mantido.");
            case "vhd-cancel": coordinator.Cancel(a.Id!, owner); return new(0, "Interrupção solicitada; imagem preservada.");
            case "vhd-unmount":
            case "vhd-refresh":
            case "vhd-attach":
            case "vhd-mount":
            case "vhd-eject":
            case "vhd-retry":
                {
                    VirtualDiskRecord found = coordinator.Find(a.Id!, owner);
                    found.Session = session;
                    if (request.Command == "vhd-mount") found.SelectedPartition = a.Partition;
                    // Strips the "vhd-" prefix, so "vhd-eject" becomes "eject". A retry instead
                    // replays the record's LastAction.
                    string action = request.Command == "vhd-retry" ? found.LastAction : request.Command[4..];
                    // Retrying a mount needs a drive letter. Without one, the user is sent back to
                    // Montar conteúdo to choose it again.
                    if (request.Command == "vhd-retry" && action == "mount" && a.Letter!.Length == 0)
                        return new(1, "Use Montar conteúdo para escolher novamente a letra e a partição.");
                    // A retried create uses NewFolderPassword; every other action uses Password.
                    coordinator.Start(found, action, action == "create" ? request.NewFolderPassword : request.Password, request.RecoveryKey, a.Letter);
                    return new(0, "Operação iniciada. Acompanhe a lista ou Progresso das operações.");
                }
            default: return new(1, "Comando de unidade desconhecido.");
        }
    }

    /// <summary>
    /// Runs at most once every five seconds, and only after startup reconciliation has completed.
    /// </summary>
    public void CheckSpace()
    {
        if (!startup.IsCompleted || DateTimeOffset.UtcNow < nextSpaceCheck) return;
        nextSpaceCheck = DateTimeOffset.UtcNow.AddSeconds(5);
        foreach (VirtualDiskRecord r in store.Load())
        {
            // A busy record is skipped, so its warning state stays as it was until a later check.
            if (coordinator.Busy(r.Id)) continue;
            // Warns only for dynamic images that are mounted, when the host disk has less than 256
            // MiB (268,435,456 bytes) free.
            bool warning = r.Mounted && r.Dynamic && backend.Available(r.ImagePath) < 256L * 1024 * 1024;
            // At most one open warning job per record. A new job id is issued only when no warning
            // is already recorded.
            if (warning && !spaceWarnings.ContainsKey(r.Id))
            {
                string id = Guid.NewGuid().ToString("N");
                spaceWarnings[r.Id] = id;
                lock (statusGate) BackgroundJobFiles.Save(new()
                {
                    Id = id,
                    FolderId = r.Id,
                    Path = r.ImagePath,
                    Kind = "vhd-space",
                    OwnerSid = r.OwnerSid,
                    State = "Warning",
                    Stage = "Pouco espaço no disco que guarda o VHD",
                    Error = "Há menos de 256 MB livres no disco físico. Salve e feche os arquivos e libere espaço. Um VHD dinâmico não reserva sua capacidade futura. A unidade não foi ejetada à força.",
                });
            }
            else if (!warning && spaceWarnings.Remove(r.Id, out string? old))
                lock (statusGate) BackgroundJobFiles.Save(new()
                {
                    Id = old,
                    FolderId = r.Id,
                    Path = r.ImagePath,
                    Kind = "vhd-space",
                    OwnerSid = r.OwnerSid,
                    State = "Completed",
                    Stage = "Aviso de espaço encerrado: espaço recuperado ou conteúdo desmontado",
                });
        }
    }
    public Task PrepareForUpgrade()
    {
        // Refuses unless the installer has already marked an upgrade as pending in the data
        // directory.
        if (!UpgradeCoordinator.Pending(StateStore.DataDirectory))
            throw new IOException("A atualização ainda não foi preparada pelo instalador.");
        return StopAsync();
    }
    public async Task StopAsync()
    {
        // A cancelled startup is ignored here; any other startup failure is thrown from StopAsync.
        try { await startup; } catch (OperationCanceledException) { }
        await shutdownGate.WaitAsync();
        try
        {
        await coordinator.StopAsync(async () =>
        {
            // The snapshot loaded here is passed to the backend, which may update these records
            // while shutting down.
            List<VirtualDiskRecord> records = store.Load();
            try { await backend.Shutdown(records); }
            finally
            {
            // Runs even if Shutdown throws. Each snapshot record replaces the stored entry with
            // the same Id; records removed from the store in the meantime are not added back.
            store.Change(all =>
            {
                foreach (VirtualDiskRecord r in records)
                {
                    int index = all.FindIndex(x => x.Id == r.Id);
                    if (index >= 0) all[index] = r;
                }
            });
            }
        });
        }
        finally { shutdownGate.Release(); }
    }
}
