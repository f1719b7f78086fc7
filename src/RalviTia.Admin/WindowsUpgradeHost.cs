/*
 * Lets the generic upgrade flow run against an installed Windows service. DescribePrevious records
 * the previous directory, service state and SHA-256 hashes in a ticket, which CloseTrays,
 * VerifyProgramsStopped and PreviousExecutablesMatch later consult. StopService asks the running
 * service over a named pipe to prepare its virtual disks, holds detached images under the state
 * lock, and stops the service. For previous versions in a narrow range, mounted unencrypted or
 * BitLocker records are first masked as unmounted, with their fields persisted through
 * UpgradeCoordinator and restored afterwards. Rollback reconfigures and restarts the previous
 * service through sc.exe.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;
using RalviTia.Crypto;
using RalviTia.VirtualDisks;

namespace RalviTia.Admin;

/// <summary>
/// Snapshot of one record's mount fields, plus the identity fields that Mask and Restore check so
/// they touch the same disk.
/// </summary>
internal sealed record WindowsMountUpgradeState(string Id, string OwnerSid, string ImageIdentity, string NativeId, long Capacity,
    bool Attached, bool Mounted, string Letter, string PreferredLetter, int NativeIdVersion = 0)
{
    /// <summary>
    /// Example: 3.1.2, 3.1.9 and 3.2.0 through 3.2.2 match, while 3.1.1, 3.2.3, 3.3.0 and any major
    /// version other than 3 do not.
    /// </summary>
    public static bool NeedsLegacyHandoff(Version version) =>
        version.Major == 3 && ((version.Minor == 1 && version.Build >= 2) || (version.Minor == 2 && version.Build <= 2));

    public static List<WindowsMountUpgradeState> Capture(IReadOnlyList<VirtualDiskRecord> records, ISet<string> activeUnits)
    {
        // The pattern binds as Ready and Mounted and (none or bitlocker), so records using other
        // encryption are never captured.
        List<VirtualDiskRecord> mounted = records.Where(r => r.Ready && r.Mounted && r.Encryption is "none" or "bitlocker").ToList();
        // Refuses only when something would be captured and any record, mounted or not, has an
        // active job; with nothing mounted, active jobs do not block.
        if (mounted.Count > 0 && records.Any(r => activeUnits.Contains(r.Id)))
            throw new IOException("A versão instalada ainda está executando uma operação de unidade virtual. Aguarde a conclusão ou use Interromper operação em Unidades virtuais e tente atualizar. Não é necessário ejetar os VHDs do Windows.");
        return mounted.Select(r => new WindowsMountUpgradeState(r.Id, r.OwnerSid, r.ImageIdentity, r.NativeId, r.Capacity,
            r.Attached, r.Mounted, r.Letter, r.PreferredLetter, r.NativeIdVersion)).ToList();
    }

    /// <summary>
    /// Capacity and native identity are compared too, so a record replaced or resized under the
    /// same Id is not masked or restored.
    /// </summary>
    private bool Matches(VirtualDiskRecord r) => r.Id == Id && r.OwnerSid == OwnerSid && r.ImageIdentity == ImageIdentity &&
        r.NativeId == NativeId && r.NativeIdVersion == NativeIdVersion && r.Capacity == Capacity;

    public void Mask(VirtualDiskRecord r)
    {
        // The throw propagates out of PreserveLegacyWindowsMounts, whose catch restores the saved
        // fields before rethrowing.
        if (!Matches(r)) throw new IOException("O cadastro mudou durante a preparação da atualização. Nenhuma imagem foi apagada; tente novamente.");
        // Only Mounted is cleared; Restore later puts back all four captured mount fields.
        r.Mounted = false;
    }

    public void Restore(VirtualDiskRecord r)
    {
        // A record that no longer matches keeps its current values and raises no error.
        if (!Matches(r)) return;
        r.Attached = Attached; r.Mounted = Mounted; r.Letter = Letter; r.PreferredLetter = PreferredLetter;
    }
}

/// <summary>Adapta a regra pura de atualização ao Windows instalado.</summary>
internal sealed class WindowsUpgradeHost(string targetDirectory, int installerPid) : IUpgradeHost
{
    /// <summary>
    /// Order matters: index 0 is the tray and index 2 the service executable, which SameImage,
    /// DescribePrevious, StopService and ConfigurePreviousService pick by index.
    /// </summary>
    private static readonly string[] Executables =
    [
        "RalviTia.Tray.exe",
        "RalviTia.Admin.exe",
        "RalviTia.Service.exe"
    ];

    public string DataDirectory => StateStore.DataDirectory;

    /// <summary>
    /// Kept as a full path without a trailing separator so Path.Combine results compare directly
    /// with process image paths.
    /// </summary>
    public string TargetDirectory { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory));

    /// <summary>
    /// Three-part version of the running assembly, for example 3.2.2, compared with the file
    /// versions of installed and new executables.
    /// </summary>
    public string TargetVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    public int InstallerPid => installerPid;

    /// <summary>
    /// Captured at construction; pid plus start time identifies the installer, so a reused pid with
    /// a different start time fails InstallerAlive.
    /// </summary>
    public long InstallerStarted { get; } = StartTime(installerPid);

    private static long StartTime(int pid)
    {
        using var process = Process.GetProcessById(pid);
        return process.StartTime.ToUniversalTime().Ticks;
    }

    public bool InstallerAlive(UpgradeTicket ticket)
    {
        try
        {
            // Any failure, such as the process no longer existing, counts as not alive.
            return StartTime(ticket.InstallerPid) == ticket.InstallerStarted;
        }
        catch
        {
            return false;
        }
    }

    public UpgradeTicket DescribePrevious()
    {
        StateStore.EnsureInitialized();
        // With no known service directory the ticket carries an empty directory and no hashes.
        string? previous = VaultFiles.ServiceDirectory();
        var ticket = new UpgradeTicket
        {
            PreviousDirectory = previous ?? "",
            PreviousServiceRunning = !VaultFiles.ServiceIsStopped()
        };
        if (previous is not null)
        {
            string serviceFile = Path.Combine(previous, Executables[2]);
            if (File.Exists(serviceFile))
            {
                FileVersionInfo? version = FileVersionInfo.GetVersionInfo(serviceFile);
                // Example: an installed service at 3.3.0 against target 3.2.2 aborts; equal or
                // older versions continue.
                if (new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart) >
                    Version.Parse(TargetVersion))
                    throw new IOException("Já existe uma versão mais nova instalada. A atualização não foi iniciada.");
            }
            // Only existing files are hashed, so PreviousExecutablesMatch later fails if any of
            // the three was missing here.
            foreach (string name in Executables)
            {
                string full = Path.Combine(previous, name);
                if (File.Exists(full)) ticket.PreviousHashes[name] = Hash(full);
            }
        }

        return ticket;
    }

    public void StopService()
    {
        // Returns before any masking, so an already stopped service gets neither preparation nor
        // mount restore.
        if (VaultFiles.ServiceIsStopped()) return;
        var unitStore = new VirtualDiskStore(Path.Combine(StateStore.PrivateDirectory, "virtual-disks.json"));
        bool unitsPresent = unitStore.Load().Count > 0;
        bool legacy = false; Version? previousVersion = null;
        // The previous version is read only when unit records exist; with none, no legacy handoff
        // happens.
        if (unitsPresent)
        {
            string? previous = VaultFiles.ServiceDirectory();
            if (previous is not null)
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(previous, Executables[2]));
                previousVersion = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
                legacy = ServiceUpgradePreparation.IsLegacyVersion(previousVersion);
            }
        }
        // Masking runs before the stop, and the finally block puts the captured fields back
        // whether the stop succeeds or throws.
        if (previousVersion is not null && WindowsMountUpgradeState.NeedsLegacyHandoff(previousVersion))
            PreserveLegacyWindowsMounts(unitStore);
        try
        {
            // ServiceUpgradePreparation receives the pipe preparation request, an image-holding
            // step and the actual stop as callbacks, and decides when each runs.
            ServiceUpgradePreparation.Stop(unitsPresent, legacy, () => PrepareVirtualDisks().GetAwaiter().GetResult(),
                () =>
                {
                    IDisposable? images = null;
                    WithStateLock(() =>
                    {
                        // Checked under the lock so images are held only while the upgrade is
                        // still pending.
                        if (!UpgradeCoordinator.Pending(DataDirectory)) throw new IOException("A preparação da atualização não está ativa.");
                        images = DetachedImageUpgradeGuard.Acquire(unitStore.Load(), WindowsDetachedImageUpgrade.Hold);
                    });
                    return images;
                }, VaultFiles.StopService);
        }
        finally { RestoreWindowsMounts(unitStore); }
    }

    private void PreserveLegacyWindowsMounts(VirtualDiskStore units)
    {
        try
        {
            WithStateLock(() =>
            {
                if (!UpgradeCoordinator.Pending(DataDirectory)) throw new IOException("Preparação da atualização ausente.");
                // Raw bytes are compared before and after a 350 ms pause; any difference means the
                // unit store was written meanwhile, and nothing is saved or masked.
                byte[] before = File.ReadAllBytes(Path.Combine(StateStore.PrivateDirectory, "virtual-disks.json"));
                List<VirtualDiskRecord> all = units.Load();
                var active = BackgroundJobFiles.Load().Where(j => j.Kind is "vhd" && j.Active).Select(j => j.FolderId).ToHashSet();
                List<WindowsMountUpgradeState> saved = WindowsMountUpgradeState.Capture(all, active);
                if (saved.Count == 0) return;
                Thread.Sleep(350);
                byte[] after = File.ReadAllBytes(Path.Combine(StateStore.PrivateDirectory, "virtual-disks.json"));
                if (!before.AsSpan().SequenceEqual(after))
                    throw new IOException("Uma operação de unidade virtual ainda está terminando. Aguarde sua conclusão e tente atualizar; os VHDs podem continuar anexados.");
                // States are persisted before masking, so RestoreWindowsMounts finds them even if
                // masking throws partway.
                UpgradeCoordinator.SaveWindowsMounts(DataDirectory, saved);
                // Single throws when an Id is missing or duplicated, which also ends in the catch
                // below.
                units.Change(all => { foreach (WindowsMountUpgradeState state in saved) state.Mask(all.Single(r => r.Id == state.Id)); });
            });
        }
        catch
        {
            // On any failure, whatever states were persisted are put back before the error
            // propagates.
            RestoreWindowsMounts(units);
            throw;
        }
    }

    private void RestoreWindowsMounts(VirtualDiskStore units)
    {
        // Works from the persisted states and returns at once when the coordinator has none.
        List<WindowsMountUpgradeState>? saved = UpgradeCoordinator.Read(DataDirectory)?.WindowsMounts;
        if (saved is not { Count: > 0 }) return;
        WithStateLock(() => units.Change(all =>
        {
            foreach (WindowsMountUpgradeState state in saved)
            {
                // Find instead of Single lets records removed meanwhile be skipped without error.
                VirtualDiskRecord? r = all.Find(r => r.Id == state.Id);
                if (r is not null) state.Restore(r);
            }
        }));
    }

    private static async Task PrepareVirtualDisks()
    {
        // One 90 second deadline covers connecting, writing and reading.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        using var pipe = new NamedPipeClientStream(".", "RalviTiaWinFsp.Control.v1",
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes |
            PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
            PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous, HandleInheritability.None);
        ControlResponse response;
        try
        {
            await pipe.ConnectAsync(deadline.Token);
            // The server end is checked with PipePeer.VerifyService before the request is written.
            PipePeer.VerifyService(pipe.SafePipeHandle);
            await ControlProtocol.WriteAsync(pipe, new ControlRequest { Command = "vhd-prepare-update" }, deadline.Token);
            response = await ControlProtocol.ReadAsync<ControlResponse>(pipe, deadline.Token);
        }
        catch (IOException ex)
        {
            // Only IOException is wrapped as a connection failure; other exceptions pass through
            // unchanged.
            throw new UpgradeControlConnectionException("O canal com o serviço foi encerrado antes da confirmação de que as unidades foram preparadas. Cancele a instalação, feche os arquivos das unidades virtuais e tente novamente. Nenhum executável foi substituído.", ex);
        }
        // A nonzero code means the service refused to prepare; its message is included in the
        // error.
        if (response.Code != 0) throw new IOException("A atualização não começou: " + response.Message + " Feche os arquivos nas unidades virtuais e tente novamente.");
    }

    public void CloseTrays(UpgradeTicket ticket)
    {
        // Only trays running the tray executable from the target or previous directory are closed;
        // others with the same name are left alone.
        foreach (Process process in Process.GetProcessesByName("RalviTia.Tray"))
        {
            using (process)
            {
                string? image;
                // Reading MainModule can fail; an exited process is skipped, a live unreadable one
                // stops the upgrade.
                try { image = process.MainModule?.FileName; }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    if (process.HasExited) continue;
                    throw new IOException("Não foi possível confirmar o encerramento de um painel. A atualização foi interrompida.", ex);
                }
                if (image is null)
                {
                    if (process.HasExited) continue;
                    throw new IOException("Não foi possível identificar um painel ativo. Feche-o antes de atualizar.");
                }
                if (!SameImage(image, TargetDirectory) && !(ticket.PreviousDirectory.Length > 0 && SameImage(image, ticket.PreviousDirectory))) continue;
                // Signals a per-process named event first; a missing event is ignored and the wait
                // below decides.
                try { using var quit = EventWaitHandle.OpenExisting(@"Local\RalviTiaWinFsp.Exit." + process.Id); quit.Set(); }
                catch (WaitHandleCannotBeOpenedException) { }
                // After 1.5 s without exit the tray is killed and given 5 more seconds before the
                // upgrade stops.
                if (!process.WaitForExit(1500)) { process.Kill(); process.WaitForExit(5000); if (!process.HasExited) throw new IOException("Feche o painel do RalviTia para continuar."); }
            }
        }
    }

    public void VerifyProgramsStopped(UpgradeTicket ticket)
    {
        string[] names = ["RalviTia.Tray", "RalviTia.Service", "RalviTia.Admin"];
        foreach (string name in names)
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    // The current process is skipped so it never waits on itself.
                    if (process.Id == Environment.ProcessId) continue;
                    string? image;
                    try { image = process.MainModule?.FileName; }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        if (process.HasExited) continue;
                        throw new IOException("Não foi possível conferir o encerramento completo do programa. A instalação foi interrompida.", ex);
                    }
                    if (image is null) { if (process.HasExited) continue; throw new IOException("Não foi possível identificar um processo ativo. A atualização foi interrompida."); }
                    // Only exact executable paths in the target or previous directory count,
                    // compared without regard to case.
                    if (!new[] { TargetDirectory, ticket.PreviousDirectory }.Where(d => d.Length > 0)
                            .Any(d => string.Equals(image, Path.Combine(d, name + ".exe"), StringComparison.OrdinalIgnoreCase))) continue;
                    // Unlike CloseTrays nothing is killed here; a matching process still running
                    // after 5 s aborts.
                    if (!process.WaitForExit(5000))
                        throw new IOException("Ainda há uma operação ou janela administrativa do RalviTia aberta. Aguarde sua conclusão, feche a janela e tente instalar novamente. Os arquivos do programa não foram substituídos.");
                }
            }
    }

    /// <summary>
    /// Only the image is made a full path; the directory is used as passed, so TargetDirectory is
    /// normalized and the ticket's previous directory is not.
    /// </summary>
    private static bool SameImage(string image, string directory) =>
        string.Equals(Path.GetFullPath(image), Path.Combine(directory, Executables[0]), StringComparison.OrdinalIgnoreCase);

    public void WithStateLock(Action action) => EncryptedProtection.Locked(action);

    public void ValidateCompatibility()
    {
        UpgradeCompatibility.ValidateFolders(StateStore.Load());
        SecretStore.Load();
    }

    public string BackupMetadata() => UpgradeFiles.BackupMetadata(DataDirectory, StateStore.BackupsDirectory);

    public void RelockState() => UpgradeFiles.Relock(StateStore.StateFile);

    public void ValidateNewExecutables()
    {
        foreach (string executable in Executables)
        {
            string full = Path.Combine(TargetDirectory, executable);
            // Each executable must exist and carry exactly the running assembly's three-part
            // version.
            if (!File.Exists(full)) throw new IOException("Atualização incompleta: " + executable);
            FileVersionInfo? version = FileVersionInfo.GetVersionInfo(full);
            string value = version.FileMajorPart + "." + version.FileMinorPart + "." + version.FileBuildPart;
            if (value != TargetVersion) throw new IOException("Os executáveis pertencem a versões diferentes. Execute novamente o instalador.");
        }
    }

    public bool PreviousExecutablesMatch(UpgradeTicket ticket)
    {
        // With no previous directory a match needs no recorded hashes; otherwise all three must be
        // recorded and rehash identically.
        if (ticket.PreviousDirectory.Length == 0) return ticket.PreviousHashes.Count == 0;
        return ticket.PreviousHashes.Count == Executables.Length && Executables.All(name =>
            ticket.PreviousHashes.TryGetValue(name, out string? expected) &&
            File.Exists(Path.Combine(ticket.PreviousDirectory, name)) &&
            Hash(Path.Combine(ticket.PreviousDirectory, name)) == expected);
    }

    public void ConfigurePreviousService(UpgradeTicket ticket)
    {
        // Points the service back at the previous service executable with automatic start; with no
        // previous directory nothing changes.
        if (ticket.PreviousDirectory.Length > 0)
            Sc("config", "RalviTiaWinFsp", "binPath=", "\"" + Path.Combine(ticket.PreviousDirectory, Executables[2]) + "\"", "start=", "auto");
    }

    public void StartPreviousService() => Sc("start", "RalviTiaWinFsp");

    private static string Hash(string file)
    {
        using FileStream stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static void Sc(params string[] args)
    {
        // sc.exe comes from the system directory, and ArgumentList keeps the quoted path as one
        // argument.
        string program = Path.Combine(Environment.SystemDirectory, "sc.exe");
        var info = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using Process process = Process.Start(info) ?? throw new IOException("O controle do serviço não iniciou.");
        // Fails when sc.exe runs past 15 s or exits nonzero, except that exit code 1056 is
        // accepted for start.
        if (!process.WaitForExit(15000) || (process.ExitCode != 0 && !(args[0] == "start" && process.ExitCode == 1056)))
            throw new IOException("Não foi possível restaurar o serviço anterior. Os cofres foram preservados.");
    }
}
