/*
 * Manages VHD images for protected drives: creating, attaching, mounting, unmounting, ejecting,
 * deleting and refreshing them. State for each record is kept in concurrent dictionaries keyed by
 * record Id: WinFsp mounts of folder vaults, cached attach handles, volumes mounted into an
 * internal directory, and create results waiting for a first mount. Most public operations take an
 * ImageSafety path lease and compare the image's file identity with the record. Partitions are
 * then read through one StorageScript run whose JSON "Volumes" are deserialized and validated.
 * "pasta" content is served by an EncryptedFileSystem over a vault reached through the internal
 * mount directory, while BitLocker and plain volumes are mounted straight on the chosen letter.
 */
using Fsp;
using Microsoft.Win32.SafeHandles;
using RalviTia.Admin;
using RalviTia.Crypto;
using RalviTia.VirtualDisks;
using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace RalviTia.Service.VirtualDrives;

internal sealed class WindowsVirtualDiskBackend : IVirtualDiskBackend
{
    /// <summary>
    /// Passed to each EncryptedFileSystem built in Mount, and told to cancel the folder's work when
    /// CloseOwnMount tears the mount down.
    /// </summary>
    private AuthorizationBroker broker;
    /// <summary>
    /// Holds the vault key installed for each mounted folder. The key is removed whenever a mount
    /// fails or is closed.
    /// </summary>
    private VaultKeyRing keys;
    /// <summary>
    /// A record has an entry only while this process serves its vault through WinFsp. Forget,
    /// KeepOwnMount, HiddenRoot and Refresh all read it to decide whether the content is in use.
    /// </summary>
    private readonly ConcurrentDictionary<string, RuntimeMount> mounts = new();
    /// <summary>
    /// Handles opened with the false flag and kept across calls. Closed entries are reopened on
    /// demand, and entries are disposed by ReleaseHandles, eject and Shutdown.
    /// </summary>
    private readonly ConcurrentDictionary<string, SafeFileHandle> attachedHandles = new();
    /// <summary>
    /// Volume path that HiddenRoot mounted under MountDirectory for the record. It is needed to
    /// remove that mount point on eject, Forget, a changed file or Shutdown.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> volumes = new();
    /// <summary>
    /// True only inside Shutdown. While set, readability checks are skipped, and Unmount passes it
    /// to Refresh as systemScan.
    /// </summary>
    private bool shuttingDown;
    /// <summary>
    /// NativeId stored after a Create that requested a mount letter. PrepareContentMount consumes
    /// it once to skip the partition query. Refresh, Forget and any detected file change discard
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> preparedForMount = new();
    /// <summary>
    /// Names of the descriptor file and the vault folder at the root of a folder-encrypted volume.
    /// Create writes them, and Mount and CompleteProtection look for the descriptor.
    /// </summary>
    private const string DescriptorName = ".RalviTia.VHD.json";
    private const string VaultName = ".RalviTia.cofre";

    public WindowsVirtualDiskBackend(AuthorizationBroker broker, VaultKeyRing keys)
    { this.broker = broker; this.keys = keys; }

    /// <summary>
    /// Builds a new list from the current mounts, so callers get a snapshot rather than a live
    /// view.
    /// </summary>
    public List<ProtectedFolderRecord> ActiveFolders => mounts.Values.Select(x => x.Folder).ToList();

    /// <summary>
    /// Validates the path, then reads free space on its root. The checked cast throws
    /// OverflowException if the value does not fit in a long.
    /// </summary>
    public long Available(string path)
    {
        VirtualDiskPolicy.ValidateImagePath(path);
        return checked((long)NativeVolume.Space(Path.GetPathRoot(path)!).Available);
    }

    /// <summary>
    /// Read-only inspection that changes no record. The probe record exists only to run the
    /// readability check for this owner and session.
    /// </summary>
    public ImageInformation Inspect(string path, string owner, int session)
    {
        VirtualDiskPolicy.ValidateImagePath(path);
        var probe = new VirtualDiskRecord { ImagePath = path, OwnerSid = owner, Session = session };
        using var _ = ImageSafety.LeasePath(path);
        ImageSafety.CheckReadable(probe);
        using var h = NativeVirtualDisk.Open(path, true);
        var i = NativeVirtualDisk.Information(h, path);
        // A non-null physical path means Windows currently has the image attached.
        return new ImageInformation(ImageSafety.ReadIdentity(path), i.NativeId, i.Capacity, NativeVirtualDisk.PhysicalPath(h) is not null, i.NativeIdVersion, "");
    }

    /// <summary>
    /// Each call is a single StorageScript run. initialize switches the action to "initialize" and
    /// turns ScanProtection off. Stage strings are wrapped as progress only when report is given. A
    /// missing "Volumes" array yields an empty list, and an invalid volume path throws before
    /// anything is returned.
    /// </summary>
    private static async Task<List<VirtualDiskVolume>> QueryVolumes(
        VirtualDiskRecord r,
        SafeFileHandle handle,
        CancellationToken token,
        bool initialize = false,
        bool forceProtection = false,
        Action<VirtualDiskProgress>? report = null,
        bool prepareMount = false,
        string password = "",
        string expectedVolume = "",
        string occupiedVolume = "")
    {
        var json = await StorageScript.Run(new { Action = initialize ? "initialize" : "volumes", Disk = NativeVirtualDisk.Number(handle),
            Initialize = initialize, r.FileSystem, r.VolumeLabel, ScanProtection = !initialize, ForceProtection = forceProtection, r.Encryption,
            r.SelectedPartition, r.KnownPartitions, PrepareMount = prepareMount, Password = password, ExpectedVolume = expectedVolume, OccupiedVolume = occupiedVolume }, token,
            stage => report?.Invoke(new VirtualDiskProgress(stage)));
        var result = JsonSerializer.Deserialize<List<VirtualDiskVolume>>(json.GetProperty("Volumes")) ?? [];
        foreach (var v in result) NativeVolume.Validate(v.VolumePath);
        return result;
    }

    /// <summary>
    /// Attaches the image and refreshes its partition list without mounting anything. If this
    /// process already serves the vault, KeepOwnMount is given the mount's own letter, so only the
    /// session and device checks can reject it.
    /// </summary>
    public async Task Attach(VirtualDiskRecord r, Action<VirtualDiskProgress> report, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (mounts.TryGetValue(r.Id, out var own) && KeepOwnMount(r, own.Folder.Path[..1], report)) return;
        using var _ = ImageSafety.LeasePath(r.ImagePath);
        report(new("Conferindo anexação da imagem ao Windows"));
        var h = OpenAttached(r);
        r.Volumes = await QueryVolumes(r, h, token, report: report);
        // Protection is settled before auto-selection and the stale-letter check so that later
        // reads of Volumes see final values.
        CompleteProtection(r, r.Volumes);
        // With no selection and exactly one volume, that volume is chosen. For example, a single
        // volume on partition 2 sets SelectedPartition to 2.
        if (r.SelectedPartition == 0 && r.Volumes.Count == 1) r.SelectedPartition = r.Volumes[0].Partition;
        // A record marked mounted that this process does not serve is trusted only if its letter
        // still resolves to the selected volume.
        if (!mounts.ContainsKey(r.Id) && r.Mounted && r.Letter.Length == 1)
        {
            var actual = NativeVolume.VolumeAt(r.Letter + ":\\"); var selected = r.Volumes.SingleOrDefault(v => v.Partition == r.SelectedPartition)?.VolumePath;
            // If the letter is free, no volume matches the selection, or the letter points
            // elsewhere, the record is reset to unmounted with no letter.
            if (actual is null || !actual.Equals(selected, StringComparison.OrdinalIgnoreCase)) { r.Mounted = false; r.Letter = ""; }
        }
        report(new("VHD anexado; escolha a partição e a letra para montar o conteúdo"));
    }

    /// <summary>
    /// Handles both a fresh creation and a resumed one. A missing file is created, while an
    /// existing file is reused only if the record already holds its file identity. Every step
    /// re-checks file and native identity before the partition is initialized and protected.
    /// </summary>
    public async Task Create(VirtualDiskRecord r, string password, string recovery, Action<VirtualDiskProgress> report, CancellationToken token)
    {
        using var lease = ImageSafety.LeasePath(r.ImagePath);
        if (!File.Exists(r.ImagePath))
        {
            ImageSafety.CheckCreatable(r);
            // Free space is measured again here because it may have changed since the size was
            // chosen. Nothing is written if the capacity now exceeds the allowed maximum.
            if (r.Capacity > VirtualDiskPolicy.MaximumCapacity(Available(r.ImagePath), r.Format, r.FileSystem))
                throw new IOException("O espaço livre mudou e o tamanho excede o limite permitido. A imagem não foi criada.");
            r.NativeId = r.Id;
            report(new("Criando VHD " + (r.Dynamic ? "dinâmico" : "pré-alocado")));
            // Guid.ParseExact with "N" requires Id to be 32 hex digits. The callback stores the
            // file identity as soon as the new file can be read, so a creation that fails later
            // can still be recognised as resumable.
            var information = await Task.Run(() => NativeVirtualDisk.Create(r.ImagePath, Guid.ParseExact(r.Id, "N"), r.Capacity,
                r.Dynamic, report, () => { r.ImageIdentity = ImageSafety.ReadIdentity(r.ImagePath); report(new VirtualDiskProgress("Imagem nova identificada; criação em andamento")); }, token), token);
            // systemScan true skips the readability check and only compares the file identity.
            VerifyFileIdentity(r, true);
            VirtualDiskIdentity.CaptureCreated(r, new ImageInformation(ImageSafety.ReadIdentity(r.ImagePath), information.NativeId,
                information.Capacity, false, information.NativeIdVersion, ""));
            var info = new FileInfo(r.ImagePath);
            // Grants the owner SID full control. SecurityIdentifier throws if OwnerSid is not a
            // valid SID string.
            var acl = info.GetAccessControl(); acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(r.OwnerSid), FileSystemRights.FullControl, AccessControlType.Allow));
            info.SetAccessControl(acl);
            // Re-read after the ACL change so later identity checks compare against the file as it
            // now stands.
            r.ImageIdentity = ImageSafety.ReadIdentity(r.ImagePath);
            report(new("Imagem criada; preparando partição"));
        }
        else if (r.ImageIdentity.Length == 0)
            throw new IOException("O destino já existe, mas sua criação não pôde ser identificada no cadastro. Ele foi preservado e não será formatado. Inspecione a imagem pelo Windows ou escolha outro arquivo.");
        // Both the new and the resumed paths meet here.
        VerifyFileIdentity(r);
        (string NativeId, long Capacity, int NativeIdVersion, string LegacyNativeId) known;
        using (var probe = NativeVirtualDisk.Open(r.ImagePath, true))
        {
            known = NativeVirtualDisk.Information(probe, r.ImagePath);
            // A resumed image must still have the capacity recorded at creation. Otherwise it is
            // left untouched.
            if (known.Capacity != r.Capacity) throw new IOException("O tamanho da criação pendente foi alterado. A imagem foi preservada.");
            VirtualDiskIdentity.CaptureCreated(r, new ImageInformation(ImageSafety.ReadIdentity(r.ImagePath), known.NativeId, known.Capacity, false, known.NativeIdVersion, ""));
        }
        var handle = OpenAttached(r);

        report(new VirtualDiskProgress($"Preparando partição {r.FileSystem} da imagem nova"));
        // Runs the "initialize" action, which is expected to produce exactly one data volume, as
        // checked below.
        r.Volumes = await QueryVolumes(r, handle, token, true, report: report);
        VerifyFileIdentity(r);
        var current = NativeVirtualDisk.Information(handle, r.ImagePath);
        VirtualDiskIdentity.CaptureCreated(r, new ImageInformation(ImageSafety.ReadIdentity(r.ImagePath), current.NativeId, current.Capacity,
            true, current.NativeIdVersion, ""));
        if (r.Volumes.Count != 1) throw new IOException("A imagem nova não contém a partição de dados esperada.");
        r.SelectedPartition = r.Volumes[0].Partition;
        var v = r.Volumes[0];
        // Folder encryption: the volume is mounted under the internal directory and the vault is
        // built there.
        if (r.Encryption == "pasta")
        {
            var root = await HiddenRoot(r, v.VolumePath, token);
            report(new("Criando cofre criptografado dentro do VHD"));
            // Only the two program files and the system folders Windows creates on a volume may
            // already exist. Any other entry stops creation before anything is encrypted.
            var allowed = new HashSet<string>([DescriptorName, VaultName, "System Volume Information", "$RECYCLE.BIN"], StringComparer.OrdinalIgnoreCase);
            if (Directory.EnumerateFileSystemEntries(root).Any(p => !allowed.Contains(Path.GetFileName(p))))
                throw new IOException("A imagem recebeu arquivos fora do cofre. Eles foram preservados; a criação não os criptografou.");
            var vaultPath = Path.Combine(root, VaultName);
            Directory.CreateDirectory(vaultPath);
            RejectLink(vaultPath);
            // With no header this is a first run. The vault folder must then be empty, and a
            // random 32-byte master key is sealed by the password, the recovery secret and the
            // master recovery.
            if (!File.Exists(VaultHeader.HeaderPath(vaultPath)))
            {
                if (Directory.EnumerateFileSystemEntries(vaultPath).Any()) throw new IOException("A área do cofre já contém arquivos desconhecidos.");
                var masterKey = RandomNumberGenerator.GetBytes(32);
                // The store is opened once with the true flag and disposed. The key is zeroed in
                // finally even if saving fails.
                try { VaultHeader.CreateWithMasterRecovery(r.Id, masterKey, SecretStore.MasterRecovery(), password, recovery).Save(vaultPath); using (new VaultStore(vaultPath, r.Id, masterKey, true)) { } }
                finally { CryptographicOperations.ZeroMemory(masterKey); }
            }
            // Runs on both the first and the resumed path. The vault must belong to this record,
            // and both the password and the recovery secret must unlock the same key, compared in
            // constant time.
            var header = VaultHeader.Load(vaultPath);
            if (header.Id != r.Id) throw new IOException("O cofre não pertence à criação pendente. A imagem foi preservada.");
            var key = header.Unlock(password);
            try
            {
                using (new VaultStore(vaultPath, header.Id, key, false))
                {
                    var recoveryKey = header.Unlock(recovery);
                    try { if (!CryptographicOperations.FixedTimeEquals(key, recoveryKey)) throw new CryptographicException(); }
                    finally { CryptographicOperations.ZeroMemory(recoveryKey); }
                }
            }
            finally { CryptographicOperations.ZeroMemory(key); }
            var descriptorPath = Path.Combine(root, DescriptorName);
            if (!File.Exists(descriptorPath))
            {
                // The descriptor is written to a uniquely named temporary file, flushed to disk
                // and then moved into place. File.Delete does not throw for a missing file, so the
                // finally is harmless after a successful move.
                var temporaryDescriptor = descriptorPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var descriptor = new FileStream(temporaryDescriptor, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { JsonSerializer.Serialize(descriptor, new Descriptor(1, header.Id)); descriptor.Flush(true); }
                    File.Move(temporaryDescriptor, descriptorPath);
                }
                finally { File.Delete(temporaryDescriptor); }
            }
            // The vault folder keeps its existing attributes plus Hidden and System. The
            // descriptor's attributes are replaced by exactly Hidden and System.
            File.SetAttributes(vaultPath, File.GetAttributes(vaultPath) | FileAttributes.Hidden | FileAttributes.System);
            File.SetAttributes(descriptorPath, FileAttributes.Hidden | FileAttributes.System);
        }
        else if (r.Encryption == "bitlocker")
        {
            report(new("Ativando BitLocker com senha e recuperação"));
            // The enable result is the first status. The loop polls once a second until
            // ConversionStatus is 1, aborting if the volume is reported locked.
            var enabled = await BitLocker(r, v, "bitlocker-enable", password, recovery, token, report);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (enabled.GetProperty("Locked").GetBoolean()) throw new IOException("A unidade foi bloqueada durante a criação. Use Retomar criação e informe a senha original.");
                var percent = enabled.GetProperty("Percent").GetInt32();
                // Clamped so 100% is never shown before conversion ends. For example, Percent 100
                // with status 2 reports 99.
                report(new("Criptografando a unidade com BitLocker", Math.Clamp(percent, 0, 99)));
                if (enabled.GetProperty("ConversionStatus").GetInt32() == 1) break;
                await Task.Delay(1000, token);
                enabled = await BitLocker(r, v, "bitlocker-status", "", "", token, report);
            }
            // The new BitLocker volume is left locked, which matches the Locked flag set below.
            await BitLocker(r, v, "bitlocker-lock", "", "", token, report);
        }
        VerifyFileIdentity(r);
        // Captures the final native identity with attached true, after all protection work on the
        // image is done.
        using (var probe = NativeVirtualDisk.Open(r.ImagePath, true))
        {
            var last = NativeVirtualDisk.Information(probe, r.ImagePath);
            VirtualDiskIdentity.CaptureCreated(r, new ImageInformation(ImageSafety.ReadIdentity(r.ImagePath), last.NativeId, last.Capacity, true, last.NativeIdVersion, ""));
        }
        // Every volume takes the record's encryption mode. Only BitLocker volumes are marked
        // locked, since a folder vault's raw volume is not.
        foreach (var volume in r.Volumes) { volume.Protection = r.Encryption; volume.Locked = r.Encryption == "bitlocker"; }
        VirtualDiskProtectionCache.Remember(r, r.Volumes);
        // Lets the first Mount after creation skip the partition query, as long as NativeId is
        // unchanged by then.
        if (r.MountAfterCreateLetter.Length == 1) preparedForMount[r.Id] = r.NativeId;
        report(new("Unidade criada e cadastrada"));
    }

    /// <summary>
    /// RejectLink refuses any path carrying the reparse-point attribute. MountDirectory is a folder
    /// for each record under the data directory, ending with a separator.
    /// </summary>
    private static void RejectLink(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Um link foi encontrado na área do cofre."); }    private string MountDirectory(VirtualDiskRecord r) => Path.Combine(StateStore.DataDirectory, "VirtualMounts", r.Id) + Path.DirectorySeparatorChar;

    /// <summary>
    /// Mounts the volume on the record's internal directory and returns that directory. The work is
    /// synchronous despite the Task result. The parent folder must not be a link, and a fresh mount
    /// point must be empty.
    /// </summary>
    private Task<string> HiddenRoot(VirtualDiskRecord r, string volume, CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); NativeVolume.Validate(volume); var root = MountDirectory(r); Directory.CreateDirectory(root); RejectLink(Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!);
        var current = NativeVolume.VolumeAt(root);
        if (current is null)
        {
            if (Directory.EnumerateFileSystemEntries(root).Any()) throw new IOException("O diretório de montagem interna não está vazio.");
            NativeVolume.Mount(root, volume);
        }
        else if (!current.Equals(volume, StringComparison.OrdinalIgnoreCase))
        {
            var old = r.Volumes.SingleOrDefault(v => v.VolumePath.Equals(current, StringComparison.OrdinalIgnoreCase));
            if (old is null || r.Mounted || mounts.ContainsKey(r.Id)) throw new IOException("A montagem interna pertence a outro volume ou ainda está em uso.");
            // The old volume is locked for the removal unless it is a BitLocker volume known to be
            // locked. A null resource in using is allowed and disposes nothing.
            using (old.Protection == "bitlocker" && old.LockStateKnown && old.Locked ? null : NativeVolume.Lock(current))
                NativeVolume.Remove(root, current);
            NativeVolume.Mount(root, volume);
        }
        // Recorded so eject, Forget and Shutdown can later remove this mount point.
        volumes[r.Id] = volume; return Task.FromResult(root);
    }
    /// <summary>
    /// ExistingHandle requires the image to be attached. NewVolume is true only for program-created
    /// records that are not yet Ready.
    /// </summary>
    private async Task<JsonElement> BitLocker(VirtualDiskRecord r, VirtualDiskVolume v, string action, string password, string recovery, CancellationToken token, Action<VirtualDiskProgress>? report = null)
    {
        var h = ExistingHandle(r);
        return await StorageScript.Run(new { Action = action, Disk = NativeVirtualDisk.Number(h), v.Partition, v.VolumePath, NewVolume = r.CreatedByProgram && !r.Ready,
            EncryptionMethod = VirtualDiskPolicy.BitLockerEncryptionMethod(r.BitLockerMode), Password = password, Recovery = recovery }, token, stage => report?.Invoke(new VirtualDiskProgress(stage)));
    }

    /// <summary>
    /// Makes one partition's content available on a drive letter. A vault descriptor selects a
    /// WinFsp mount of the decrypted folder; otherwise the volume is mounted directly, after a
    /// BitLocker unlock if one is needed. The record's mount fields are updated only at the end,
    /// after a mount has succeeded.
    /// </summary>
    public async Task Mount(VirtualDiskRecord r, string letter, string password, Action<VirtualDiskProgress> report, CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); letter = VirtualDiskPolicy.Letter(letter);
        if (KeepOwnMount(r, letter, report)) return;
        using var lease = ImageSafety.LeasePath(r.ImagePath);
        var (volume, prepared) = await PrepareContentMount(r, letter, password, report, token);
        var target = letter + ":\\"; r.VolumeLabel = volume.Label;
        var content = volume.VolumePath;
        var descriptor = Path.Combine(content, DescriptorName);

        report(new("Montando conteúdo da unidade"));
        // The descriptor is looked up on the raw volume root. Its presence decides the vault path
        // regardless of the recorded encryption mode.
        if (File.Exists(descriptor))
        {
            // The "pasta" hint is remembered before the password check, so it survives the error
            // raised below.
            volume.Protection = "pasta"; VirtualDiskProtectionCache.Remember(r, [volume]);
            if (string.IsNullOrEmpty(password)) throw new IOException("Esta partição contém um cofre do RalviTia. Repita Montar conteúdo e informe a senha ou recuperação.");
            // From here on, paths point into the internal mount. The descriptor must not be a link
            // and must be at most 4096 bytes before it is parsed.
            content = await HiddenRoot(r, volume.VolumePath, token); descriptor = Path.Combine(content, DescriptorName); RejectLink(descriptor);
            if (new FileInfo(descriptor).Length > 4096) throw new IOException("Identificação do cofre inválida.");
            var descriptorData = JsonSerializer.Deserialize<Descriptor>(File.ReadAllBytes(descriptor)) ?? throw new IOException("Identificação do cofre ausente.");
            if (descriptorData.Format != 1 || !Guid.TryParseExact(descriptorData.VaultId, "N", out _)) throw new IOException("Formato de cofre VHD não reconhecido.");
            // A vault Id that is already mounted or registered as a folder is refused, so the same
            // vault is never open twice.
            if (ActiveFolders.Any(x => x.Id == descriptorData.VaultId) || StateStore.Load().Any(x => x.Id == descriptorData.VaultId)) throw new IOException("Uma cópia desse mesmo cofre já está montada ou cadastrada como pasta. Desmonte-a antes de abrir a outra.");
            var vault = Path.Combine(content, VaultName); RejectLink(vault);
            var header = VaultHeader.Load(vault);
            if (header.Id != descriptorData.VaultId) throw new IOException("O cabeçalho não pertence a esse cofre.");
            var derived = header.Unlock(password);
            try
            {
                // Opening and closing the store with the derived key is done before any letter is
                // removed from the raw volume.
                using (new VaultStore(vault, header.Id, derived, false)) { }
                report(new("Retirando a letra do volume bruto, mantendo o VHD anexado"));
                NativeVolume.HideLetters(volume.VolumePath);
                var folder = VirtualVolumeSession.Open(header.Id, target, vault, StorageIdentity.Read(vault), content, r.ImagePath,
                    r.Session, volume.Label);
                var file = new EncryptedFileSystem(folder, broker, keys); var host = new FileSystemHost(file);
                var mount = new RuntimeMount(folder, file, host, volume.VolumePath);
                // TryAdd loses if another call mounted this record first. The host is then
                // disposed without having been mounted.
                if (!mounts.TryAdd(r.Id, mount)) { host.Dispose(); keys.Remove(folder.Id); throw new IOException("A unidade já está montada."); }
                try
                {
                    keys.Install(folder, derived);
                    // A negative result is an NTSTATUS failure printed as unsigned hex. For
                    // example, -1 appears as 0xFFFFFFFF.
                    var mounted = host.Mount(letter + ":", null, true);
                    if (mounted < 0) throw new IOException($"WinFsp recusou a letra: NTSTATUS 0x{(uint)mounted:X8}.");
                    // The device behind the letter is stored so KeepOwnMount and Refresh can tell
                    // later whether the letter still belongs to this mount.
                    mount.Device = NativeVolume.DeviceAtLetter(letter) ?? throw new IOException("O Windows não confirmou a letra do cofre.");
                }
                catch { mounts.TryRemove(r.Id, out _); host.Dispose(); keys.Remove(folder.Id); throw; }
                r.Encryption = "pasta";
            }
            finally { CryptographicOperations.ZeroMemory(derived); }
        }
        else
        {
            // A record registered as a vault whose descriptor is gone is never mounted as plain
            // content.
            if (r.Encryption == "pasta") throw new IOException("A identificação do cofre não foi encontrada. Os arquivos foram preservados.");
            if (volume.Protection == "bitlocker")
            {
                if (string.IsNullOrEmpty(password)) throw new IOException("Informe a senha ou recuperação BitLocker para montar.");
                // A prepared mount skipped the partition query, so it unlocks here. Otherwise the
                // query already tried the password, and the volume must report a known, unlocked
                // state.
                if (prepared) await BitLocker(r, volume, "bitlocker-unlock", password, "", token, report);
                else if (volume.Locked || !volume.LockStateKnown) throw new IOException("O Windows não confirmou o desbloqueio BitLocker. Use Atualizar status antes de repetir.");
                r.Encryption = "bitlocker";
            }
            else { if (r.Encryption == "bitlocker") throw new IOException("O recurso necessário para desbloquear o BitLocker não está disponível nesse Windows."); r.Encryption = "none"; }
            // The letter is checked again just before use. It is mounted if free, accepted if it
            // already holds this volume, and refused otherwise.
            token.ThrowIfCancellationRequested(); var actualTarget = NativeVolume.VolumeAt(target);
            if (actualTarget is null) NativeVolume.Mount(target, volume.VolumePath);
            else if (!actualTarget.Equals(volume.VolumePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("A letra escolhida passou a pertencer a outra unidade. A montagem não foi substituída.");
        }
        // The cache and record change only after the content is mounted. The chosen letter also
        // becomes the preferred one.
        volume.Protection = r.Encryption; volume.Locked = false; VirtualDiskProtectionCache.Remember(r, [volume]);
        r.Letter = r.PreferredLetter = letter; r.Mounted = true;
        report(new("Conteúdo montado em " + target));
    }
    /// <summary>
    /// Refresh first brings the record up to date without demanding a native match. An own WinFsp
    /// mount must close cleanly, which throws while files are open. BitLocker volumes whose lock
    /// state is unknown stop the operation before any letter is removed.
    /// </summary>
    public async Task Unmount(VirtualDiskRecord r, bool eject, Action<VirtualDiskProgress> report, CancellationToken token)
    {
        using var lease = ImageSafety.LeasePath(r.ImagePath);
        await Refresh(r, report, token, shuttingDown, false);
        report(new(eject ? "Ejetando VHD" : "Desmontando conteúdo; mantendo o VHD anexado"));
        if (!r.Attached) { report(new("Imagem já desanexada; arquivo liberado")); return; }
        if (r.Letter.Length == 1) r.PreferredLetter = r.Letter;
        if (mounts.ContainsKey(r.Id)) CloseOwnMount(r);
        // Eject affects every volume, while a plain unmount affects only the selected partition.
        var affected = eject ? r.Volumes : r.Volumes.Where(v => v.Partition == r.SelectedPartition).ToList();
        if (affected.Any(v => v.Protection == "bitlocker" && !v.LockStateKnown))
            throw new IOException("O componente BitLocker não permitiu conferir o bloqueio. A unidade foi preservada; confira os componentes do Windows antes de desmontar ou ejetar.");
        foreach (var volume in affected) NativeVolume.HideLetters(volume.VolumePath, volume.Locked);
        r.Mounted = false; r.Letter = "";
        if (eject && volumes.TryGetValue(r.Id, out var mountedVolume)) { NativeVolume.Remove(MountDirectory(r), mountedVolume); volumes.TryRemove(r.Id, out _); }
        // Unlocked BitLocker volumes are locked after their letters are gone.
        foreach (var volume in affected.Where(v => v.Protection == "bitlocker" && !v.Locked)) { await BitLocker(r, volume, "bitlocker-lock", "", "", token, report); volume.Locked = true; }
        if (eject)
        {
            var attached = ExistingHandle(r); List<SafeFileHandle> locks = [];
            // The remaining unlocked volumes are held locked during detach, and the locks are
            // released whether or not detach succeeds.
            try { foreach (var volume in affected.Where(v => !v.Locked)) locks.Add(NativeVolume.Lock(volume.VolumePath)); NativeVirtualDisk.Detach(attached); }
            finally { foreach (var item in locks) item.Dispose(); } attached.Dispose(); attachedHandles.TryRemove(r.Id, out _);
            // A fresh probe confirms the detach. If the image is still attached, the volume list
            // is kept and an error is raised.
            var probe = NativeVirtualDisk.Open(r.ImagePath, true); try { r.Attached = NativeVirtualDisk.PhysicalPath(probe) is not null; if (r.Attached) throw new IOException("Outro programa ainda mantém o VHD anexado. O conteúdo foi desmontado e o cadastro foi conservado."); r.Volumes = []; } finally { probe?.Dispose(); }
        }
    }

    /// <summary>
    /// Refuses while content is mounted. Otherwise it drops the pending mount and releases the
    /// internal mount and cached handle.
    /// </summary>
    public void Forget(VirtualDiskRecord r)
    {
        if (mounts.ContainsKey(r.Id) || r.Mounted) throw new IOException("Desmonte primeiro o conteúdo.");
        preparedForMount.TryRemove(r.Id, out _);
        ReleaseHandles(r);
    }

    /// <summary>
    /// The identity must match and the image must be detached before the record is forgotten and
    /// the exact file is deleted.
    /// </summary>
    public void Delete(VirtualDiskRecord r)
    {
        VerifyIdentity(r);
        using (var probe = NativeVirtualDisk.Open(r.ImagePath, true))
            if (NativeVirtualDisk.PhysicalPath(probe) is not null) throw new IOException("O VHD está anexado. Ejete-o antes de apagar o arquivo.");
        Forget(r);
        using var _ = ImageSafety.LeasePath(r.ImagePath, false);
        ImageSafety.DeleteExact(r);
    }

    /// <summary>
    /// Suspends served mounts, removes internal mount points for records in the list, then clears
    /// all internal mount entries and disposes every cached handle. The flag is reset in finally.
    /// </summary>
    public Task Shutdown(IEnumerable<VirtualDiskRecord> records)
    {
        shuttingDown = true;
        try
        {
            VirtualDiskShutdown.SuspendOwnMounts(records, mounts.ContainsKey, CloseOwnMount);
            // Entries whose record is not in the list are not unmounted, but they are still
            // cleared below.
            foreach (var volume in volumes.ToArray()) { var r = records.FirstOrDefault(x => x.Id == volume.Key); if (r is not null) NativeVolume.Remove(MountDirectory(r), volume.Value); }
            volumes.Clear(); foreach (var handle in attachedHandles.Values) handle.Dispose(); attachedHandles.Clear();
        }
        finally { shuttingDown = false; }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Verifies identity, allowing the file identity to be refreshed. The cached handle is reused
    /// or reopened, and Attach is called again on every use.
    /// </summary>
    private SafeFileHandle OpenAttached(VirtualDiskRecord r)
    {
        VerifyIdentity(r, true);
        if (!shuttingDown) ImageSafety.CheckReadable(r, true);
        if (!attachedHandles.TryGetValue(r.Id, out var h) || h.IsClosed) attachedHandles[r.Id] = h = NativeVirtualDisk.Open(r.ImagePath, false);
        NativeVirtualDisk.Attach(h);
        r.Attached = true; return h;
    }

    /// <summary>
    /// Works out which volume to mount and whether the stored create result can stand in for a
    /// partition query. The letter is checked both before and after the query, since the query may
    /// change volume state.
    /// </summary>
    private async Task<(VirtualDiskVolume Volume, bool Prepared)> PrepareContentMount(VirtualDiskRecord r, string letter, string password, Action<VirtualDiskProgress> report, CancellationToken token)
    {
        var target = letter + ":\\";
        var occupied = NativeVolume.VolumeAt(target);
        // A letter that resolves to no volume but exists as a directory is taken by something
        // else.
        if (occupied is null && Directory.Exists(target)) throw new IOException("A letra escolhida está ocupada por outra unidade.");
        // TryRemove consumes the stored value, so it is used at most once. It counts only while
        // NativeId is unchanged, and afterwards only if the image is still attached with exactly
        // one volume.
        var prepared = preparedForMount.TryRemove(r.Id, out var nativeId) && nativeId == r.NativeId;
        if (prepared)
        {
            VerifyIdentity(r, true);
            using var probe = NativeVirtualDisk.Open(r.ImagePath, true);
            prepared = NativeVirtualDisk.PhysicalPath(probe) is not null && r.Volumes.Count == 1;
        }
        var originallyAssigned = r.Volumes.SingleOrDefault(v => v.Partition == r.SelectedPartition)?.VolumePath;
        // The letter may already hold the selected volume, but no other volume.
        if (occupied is not null && originallyAssigned is not null && !occupied.Equals(originallyAssigned, StringComparison.OrdinalIgnoreCase))
            throw new IOException("A letra escolhida está ocupada por outra unidade.");
        var handle = OpenAttached(r);
        if (!prepared)
        {
            report(new("Conferindo partição e desbloqueio em uma única etapa"));
            // One script run checks the partition and tries the unlock, given the expected and
            // occupying volumes.
            r.Volumes = await QueryVolumes(r, handle, token, report: report, prepareMount: true, password: password,
                expectedVolume: originallyAssigned ?? "", occupiedVolume: occupied ?? "");
            CompleteProtection(r, r.Volumes);
            VirtualDiskReconciliation.Apply(r, true, r.Volumes);
        }
        // A mounted flag without a served mount is stale and is cleared. A real served mount is
        // refused.
        if (r.Mounted && !mounts.ContainsKey(r.Id)) { r.Mounted = false; r.Letter = ""; }
        if (r.Mounted || mounts.ContainsKey(r.Id)) throw new IOException("O conteúdo dessa imagem já está montado.");
        var volume = r.Volumes.SingleOrDefault(v => v.Partition == r.SelectedPartition)
            ?? throw new IOException("Selecione uma partição dessa imagem antes de montar.");
        // The file system is adopted only when the volume reports a recognised one.
        if (volume.FileSystem is not ("" or "RAW" or "Unknown")) r.FileSystem = volume.FileSystem;
        occupied = NativeVolume.VolumeAt(target);
        if ((occupied is not null && !occupied.Equals(volume.VolumePath, StringComparison.OrdinalIgnoreCase)) || (occupied is null && Directory.Exists(target)))
            throw new IOException("A letra escolhida está ocupada por outra unidade.");
        return (volume, prepared);
    }

    /// <summary>
    /// Returns false when this process serves no mount for the record. Otherwise the letter,
    /// session and device must all still match, and the record is restored to mounted "pasta" on
    /// that letter.
    /// </summary>
    private bool KeepOwnMount(VirtualDiskRecord r, string letter, Action<VirtualDiskProgress> report)
    {
        if (!mounts.TryGetValue(r.Id, out var own)) return false;
        VerifyIdentity(r); var owner = own.Folder.Path[..1];
        if (owner != letter || own.Folder.UnlockSessionId != r.Session) throw new IOException("O cofre já está desbloqueado em " + owner + ":. Use essa unidade ou desmonte-a antes de escolher outra letra ou sessão.");
        if (NativeVolume.DeviceAtLetter(owner) != own.Device) throw new IOException("A letra da montagem existente mudou. Use Atualizar status para conferir o estado antes de montar novamente.");
        r.Mounted = r.Attached = true; r.Letter = r.PreferredLetter = owner; r.Encryption = "pasta";
        report(new("Cofre já desbloqueado em " + owner + ":")); return true;
    }

    /// <summary>
    /// Throws VirtualDiskMetadataChangedException when the file or native identity no longer
    /// matches the record. The legacy id is read when NativeIdVersion is 0 or 2.
    /// </summary>
    public void VerifyIdentity(VirtualDiskRecord r, bool allowFileIdentityRefresh = false)
    {
        using var _ = ImageSafety.LeasePath(r.ImagePath);
        if (!shuttingDown) ImageSafety.CheckReadable(r);
        using var copy = HoldChangedCopy(r);
        using var probe = NativeVirtualDisk.Open(r.ImagePath, true, copy is not null);
        var info = NativeVirtualDisk.Information(probe, r.ImagePath, r.NativeIdVersion is 0 or 2);
        if (!CompareCurrentImage(r, new ImageInformation(ImageSafety.ReadIdentity(r.ImagePath), info.NativeId, info.Capacity,
            NativeVirtualDisk.PhysicalPath(probe) is not null, info.NativeIdVersion, info.LegacyNativeId), allowFileIdentityRefresh))
            throw new VirtualDiskMetadataChangedException(r.MetadataChangeDetail + " Use Corrigir antes de montar novamente. O arquivo e o cadastro foram preservados.");
    }

    /// <summary>
    /// Returns null while the file identity is unchanged. A changed file is refused while still
    /// attached or served. Otherwise it is held open with read sharing, which keeps writers out
    /// during the checks.
    /// </summary>
    private IDisposable? HoldChangedCopy(VirtualDiskRecord r)
    {
        if (ImageSafety.ReadIdentity(r.ImagePath) == r.ImageIdentity) return null;
        if (mounts.ContainsKey(r.Id) || (attachedHandles.TryGetValue(r.Id, out var handle) && !handle.IsClosed && NativeVirtualDisk.PhysicalPath(handle) is not null))
            throw new IOException("A cópia local da imagem mudou enquanto a unidade anterior ainda está em uso. Desmonte e ejete essa unidade antes de atualizar o cadastro. Os dados foram preservados.");
        try { return new FileStream(r.ImagePath, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33)
        { throw new IOException("A cópia atualizada da imagem ainda está em uso ou sendo gravada. Ejete a unidade e aguarde a sincronização terminar antes de tentar novamente. Os dados e o cadastro foram preservados.", ex); }
    }

    /// <summary>
    /// The comparison runs first. A changed file then drops the pending mount and releases handles
    /// whether or not it matched.
    /// </summary>
    private bool CompareCurrentImage(VirtualDiskRecord r, ImageInformation actual, bool allowFileIdentityRefresh)
    {
        var fileChanged = r.ImageIdentity != actual.Identity;
        var matches = VirtualDiskIdentity.Compare(r, actual, allowFileIdentityRefresh);
        if (fileChanged) { preparedForMount.TryRemove(r.Id, out _); ReleaseHandles(r); }
        return matches;
    }

    /// <summary>
    /// Compares only the file identity, and never adopts a different file.
    /// </summary>
    private void VerifyFileIdentity(VirtualDiskRecord r, bool systemScan = false)
    {
        if (!systemScan && !shuttingDown) ImageSafety.CheckReadable(r);
        if (ImageSafety.ReadIdentity(r.ImagePath) != r.ImageIdentity)
            throw new IOException("O arquivo da imagem foi trocado. Corrigir não adota automaticamente um arquivo diferente. Confira o caminho; os dados foram preservados.");
    }

    /// <summary>
    /// Reopens the cached handle if needed and throws when the image is not attached.
    /// </summary>
    private SafeFileHandle ExistingHandle(VirtualDiskRecord r)
    {
        VerifyFileIdentity(r);
        if (!attachedHandles.TryGetValue(r.Id, out var h) || h.IsClosed) attachedHandles[r.Id] = h = NativeVirtualDisk.Open(r.ImagePath, false);
        return NativeVirtualDisk.PhysicalPath(h) is null ? throw new IOException("A imagem já está desanexada. Use Atualizar status.") : h;
    }
    /// <summary>
    /// Applies cached hints first. A volume that is not BitLocker and has a recognised file system
    /// becomes "pasta" if the descriptor exists; otherwise "auto" resolves to "none". The results
    /// are cached again.
    /// </summary>
    private static void CompleteProtection(VirtualDiskRecord r, List<VirtualDiskVolume> values)
    {
        VirtualDiskProtectionCache.ApplyHints(r, values);
        foreach (var v in values) if (v.Protection != "bitlocker" && v.FileSystem is not ("RAW" or "Unknown" or "") && File.Exists(Path.Combine(v.VolumePath, DescriptorName))) v.Protection = "pasta"; else if (v.Protection == "auto") v.Protection = "none";
        VirtualDiskProtectionCache.Remember(r, values);
    }
    /// <summary>
    /// Device stays empty until the WinFsp mount has succeeded.
    /// </summary>
    private sealed record RuntimeMount(ProtectedFolderRecord Folder, EncryptedFileSystem FileSystem, FileSystemHost Host, string Volume) { public string Device { get; set; } = ""; }
    /// <summary>
    /// Content of the descriptor file; Format 1 is the only version accepted.
    /// </summary>
    private sealed record Descriptor(int Format, string VaultId);

    /// <summary>
    /// Does nothing without a served mount. If files are open, unmounting is refused. If teardown
    /// fails, the unmount is cancelled so the mount stays usable.
    /// </summary>
    private void CloseOwnMount(VirtualDiskRecord r)
    {
        if (!mounts.TryGetValue(r.Id, out var own)) return;
        if (!own.FileSystem.TryBeginUnmount()) throw new IOException("Há arquivos abertos nessa unidade. Feche-os antes de desmontar ou corrigir.");
        try { own.Host.Dispose(); mounts.TryRemove(r.Id, out _); broker.CancelFolder(own.Folder.Path); keys.Remove(own.Folder.Id); }
        catch { own.FileSystem.CancelUnmount(); throw; }
    }
    /// <summary>
    /// The handle is disposed in finally, even if removing the internal mount throws.
    /// </summary>
    private void ReleaseHandles(VirtualDiskRecord r)
    {
        try { if (volumes.TryGetValue(r.Id, out var v)) { NativeVolume.Remove(MountDirectory(r), v); volumes.TryRemove(r.Id, out _); } }
        finally { if (attachedHandles.TryRemove(r.Id, out var h)) h.Dispose(); }
    }

    /// <summary>
    /// A missing file that was never ready and has no identity is reconciled as detached without
    /// probing. Otherwise the record is compared and reconciled with what Windows reports. The own
    /// mount is kept only if its letter still shows the same device.
    /// </summary>
    public async Task Refresh(VirtualDiskRecord r, Action<VirtualDiskProgress> report, CancellationToken token, bool systemScan = false, bool requireNativeMatch = true, bool forceProtection = false)
    {
        preparedForMount.TryRemove(r.Id, out _);
        using var lease = ImageSafety.LeasePath(r.ImagePath);
        if (!File.Exists(r.ImagePath) && !r.Ready && r.ImageIdentity.Length == 0)
        { VirtualDiskReconciliation.Apply(r, false, []); return; }
        if (!systemScan && !shuttingDown) ImageSafety.CheckReadable(r);
        using var copy = HoldChangedCopy(r);
        using var probe = NativeVirtualDisk.Open(r.ImagePath, true, copy is not null);
        var info = NativeVirtualDisk.Information(probe, r.ImagePath, r.NativeIdVersion is 0 or 2);
        var attached = NativeVirtualDisk.PhysicalPath(probe) is not null;
        CompareCurrentImage(r, new ImageInformation(
            ImageSafety.ReadIdentity(r.ImagePath), info.NativeId, info.Capacity, attached, info.NativeIdVersion, info.LegacyNativeId), true);
        if (!attached)
        {
            // CloseOwnMount throws while files are open, so a detached image with open files does
            // not reach reconciliation.
            CloseOwnMount(r); VirtualDiskReconciliation.Apply(r, false, []); ReleaseHandles(r);
        }
        else
        {
            // The volume query reuses the probe handle, because the image is known to be attached
            // here.
            var values = await QueryVolumes(r, probe, token, forceProtection: forceProtection, report: report);
            CompleteProtection(r, values);
            var mountedLetter = "";
            if (mounts.TryGetValue(r.Id, out var own) && NativeVolume.DeviceAtLetter(own.Folder.Path[..1]) == own.Device)
                mountedLetter = own.Folder.Path[..1];
            else if (own is not null) CloseOwnMount(r);
            VirtualDiskReconciliation.Apply(r, true, values, mountedLetter);
        }
        report(new(r.Phase));
        // The comparison result is ignored above. A metadata change is reported here only when a
        // native match is required.
        if (requireNativeMatch && r.MetadataChanged) throw new VirtualDiskMetadataChangedException(r.MetadataChangeDetail + " Use Corrigir para conferir os dados do cadastro. Nenhum arquivo foi substituído.");
    }
}
