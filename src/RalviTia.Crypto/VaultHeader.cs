/*
 * Keeps the vault's 32-byte data key sealed under several slots and persists them as a JSON header
 * file. Each password slot derives a key with PBKDF2-SHA256 from the password and its own 32-byte
 * salt. The recovery slot uses the raw 32 bytes of a recovery key. Validate requires exactly one
 * of a Master slot or a MasterRecovery slot. Seal and Open pair each slot with a context string
 * built from the vault Id and the slot purpose, so Id must be set before any slot is wrapped.
 * Writes go through a flushed temporary file that is then moved into place.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviTia.Crypto;
/// <summary>
/// Both values are base64 text; the recovery slot leaves Salt empty.
/// </summary>
internal sealed class KeySlot { public string Salt { get; set; } = ""; public string WrappedKey { get; set; } = ""; }
internal sealed class VaultHeader
{
    /// <summary>
    /// Validate accepts headers with a lower Format, and UpgradeToLatest rewrites them to this
    /// value.
    /// </summary>
    public const int LatestFormat = 5;
    public int Format { get; set; } = 1;
    public string Id { get; set; } = "";
    /// <summary>
    /// Validate rejects any other count, so this value is fixed for every slot.
    /// </summary>
    public int Iterations { get; set; } = 600000;
    public KeySlot Master { get; set; } = new();
    public MasterRecoverySlot? MasterRecovery { get; set; }
    public KeySlot? Folder { get; set; }
    public KeySlot Recovery { get; set; } = new();
    public static string HeaderPath(string root) => Path.Combine(root, "cofre.json");
    /// <summary>
    /// Produces "PP2-" followed by 64 uppercase hex digits from 32 random bytes, in eight
    /// dash-separated groups of eight.
    /// </summary>
    public static string NewRecoveryKey()
        => "PP2-" + string.Join('-', Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).Chunk(8).Select(x => new string(x)));
    private static byte[]? RecoveryBytes(string value)
    {
        if (!value.StartsWith("PP2-", StringComparison.OrdinalIgnoreCase)) return null;
        // Dashes and spaces are stripped before the length check, so grouping does not matter;
        // anything but exactly 64 hex digits yields null rather than an exception.
        string hex = value[4..].Replace("-", "").Replace(" ", "").Trim();
        return hex.Length == 64 && hex.All(Uri.IsHexDigit) ? Convert.FromHexString(hex) : null;
    }
    public static VaultHeader Create(string id, byte[] key, string master, string folder, string recovery)
    {
        // Only the master password is required; an empty folder password leaves Folder null.
        if (!Guid.TryParseExact(id, "N", out _) || key.Length != 32 || string.IsNullOrEmpty(master))
            throw new ArgumentException("Dados do cofre inválidos.");
        // Id is set in the initializer because Wrap binds each slot's context string to it.
        var header = new VaultHeader { Id = id, Format = LatestFormat };
        header.Master = header.Wrap(key, master, "master");
        if (!string.IsNullOrEmpty(folder)) header.Folder = header.Wrap(key, folder, "folder");
        byte[] recoveryKey = RecoveryBytes(recovery) ?? throw new ArgumentException("Chave de recuperação inválida.");
        // The recovery key bytes serve directly as the sealing key, with no derivation, and are
        // zeroed afterwards.
        try { header.Recovery.WrappedKey = Convert.ToBase64String(CryptoEnvelope.Seal(recoveryKey, key, id + "/key/recovery")); }
        finally { CryptographicOperations.ZeroMemory(recoveryKey); }
        return header;
    }
    private KeySlot Wrap(byte[] key, string password, string purpose)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(32);
        // Uses the instance Iterations, so reopening the slot needs the same count, which Validate
        // pins.
        byte[] slotKey = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        try { return new KeySlot { Salt = Convert.ToBase64String(salt), WrappedKey = Convert.ToBase64String(CryptoEnvelope.Seal(slotKey, key, Id + "/key/" + purpose)) }; }
        finally { CryptographicOperations.ZeroMemory(slotKey); }
    }
    public static VaultHeader CreateWithMasterRecovery(string id, byte[] key, MasterRecoveryKey master, string folder, string recovery)
    {
        if (!Guid.TryParseExact(id, "N", out _) || key.Length != 32 || string.IsNullOrWhiteSpace(folder) || folder.Length < 4)
            throw new ArgumentException("Informe uma senha de pasta com pelo menos 4 caracteres.");
        // Master is set to null so that Validate sees only the MasterRecovery slot; unlike Create,
        // this path validates before returning.
        var header = new VaultHeader { Id = id, Format = LatestFormat, Master = null!, MasterRecovery = master.Wrap(id, key) };
        header.Folder = header.Wrap(key, folder, "folder");
        byte[] recoveryKey = RecoveryBytes(recovery) ?? throw new ArgumentException("Chave de recuperação inválida.");
        try { header.Recovery.WrappedKey = Convert.ToBase64String(CryptoEnvelope.Seal(recoveryKey, key, id + "/key/recovery")); }
        finally { CryptographicOperations.ZeroMemory(recoveryKey); }
        header.Validate();
        return header;
    }
    public void Validate()
    {
        if (Format is < 1 or > LatestFormat || Iterations != 600000 ||
            !Guid.TryParseExact(Id, "N", out _) || Recovery == null ||
            (Master == null) == (MasterRecovery == null) ||
            (MasterRecovery != null && Format < 4)) throw new InvalidDataException("Formato do cofre não reconhecido.");
        MasterRecovery?.Validate();
        // Each wrapped key must decode to 96 bytes and each password slot salt to 32 bytes; the
        // recovery slot skips the salt check because it has no salt.
        foreach (var slot in new[] { Master, Folder, Recovery })
            if (slot != null && (Convert.FromBase64String(slot.WrappedKey).Length != 96 ||
                (!ReferenceEquals(slot, Recovery) && Convert.FromBase64String(slot.Salt).Length != 32)))
                throw new InvalidDataException("Cabeçalho de chaves inválido.");
    }
    public byte[] Unlock(string password)
    {
        Validate();
        byte[]? recovery = RecoveryBytes(password);
        // Text that parses as a recovery key is tried on the recovery slot first; if that fails,
        // the same text still goes on to the password slots.
        if (recovery != null) { try { return Open(recovery, Recovery, "recovery"); } catch (CryptographicException) { } finally { CryptographicOperations.ZeroMemory(recovery); } }
        foreach (var (slot, purpose) in new[] { (Folder, "folder"), (Master, "master") })
        {
            if (slot == null) continue;
            // Each attempt costs a full PBKDF2 run, so a wrong password pays for the folder and
            // master derivations in turn.
            byte[] slotKey = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(slot.Salt), Iterations, HashAlgorithmName.SHA256, 32);
            try { return Open(slotKey, slot, purpose); } catch (CryptographicException) { } finally { CryptographicOperations.ZeroMemory(slotKey); }
        }
        // Failures from every slot are swallowed, so the caller gets one message whichever slot
        // was tried.
        if (MasterRecovery != null) { try { return MasterRecovery.Unlock(Id, password); } catch (CryptographicException) { } }
        throw new CryptographicException("Senha ou chave de recuperação incorreta.");
    }
    private byte[] Open(byte[] key, KeySlot slot, string purpose)
    {
        byte[] data = CryptoEnvelope.Open(key, Convert.FromBase64String(slot.WrappedKey), Id + "/key/" + purpose);
        // Any plaintext that is not exactly 32 bytes is zeroed and rejected.
        if (data.Length != 32) { CryptographicOperations.ZeroMemory(data); throw new CryptographicException("Chave inválida."); }
        return data;
    }
    public static VaultHeader Load(string root)
    {
        // The size cap is checked from file metadata before the stream opens, so an oversized
        // header is never parsed.
        if (new FileInfo(HeaderPath(root)).Length > 16 * 1024) throw new InvalidDataException("Cabeçalho grande demais.");
        using var stream = new FileStream(HeaderPath(root), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        var header = JsonSerializer.Deserialize<VaultHeader>(stream) ?? throw new InvalidDataException("Cabeçalho ausente.");
        header.Validate();
        return header;
    }
    public static void UpgradeToLatest(string root, string expectedId)
    {
        // The named mutex is keyed by vault id and, on Windows, placed in the Global namespace, so
        // upgrades of the same vault from any session run one at a time.
        using var ownership = new Mutex(false, (OperatingSystem.IsWindows() ? "Global\\" : "") + "RalviTiaWinFsp.Header." + expectedId);
        bool owned;
        // An abandoned mutex still grants ownership, so a holder that died does not block
        // upgrades.
        try { owned = ownership.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { owned = true; }
        if (!owned) throw new TimeoutException("O cabeçalho está ocupado.");
        try
        {
            var header = Load(root);
            if (header.Id != expectedId) throw new InvalidDataException("O cabeçalho não pertence ao cofre.");
            // Returning here still releases the mutex through the outer finally.
            if (header.Format == LatestFormat) return;
            string active = HeaderPath(root), backup = Path.Combine(root, "cofre-formato-" + header.Format + ".json.bak");
            // The pre-upgrade copy is written once for each old format, through a temp file moved
            // into place so the backup is never partial; an existing backup is left untouched.
            if (!File.Exists(backup))
            {
                string temp = backup + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var source = new FileStream(active, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                    using (var destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { source.CopyTo(destination); destination.Flush(true); }
                    File.Move(temp, backup);
                }
                finally { File.Delete(temp); }
            }
            // Only Format changes; slots and salts are written back as loaded.
            header.Format = LatestFormat;
            string newVersion = active + ".upgrade-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(newVersion, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { JsonSerializer.Serialize(stream, header); stream.Flush(true); }
                // The overwriting move replaces the active header in one step, and the Delete in
                // finally does nothing once the temp has been moved.
                File.Move(newVersion, active, true);
            }
            finally { File.Delete(newVersion); }
        }
        finally { ownership.ReleaseMutex(); }
    }
    public void Save(string root)
    {
        Validate();
        string active = HeaderPath(root);
        // Save only creates a header; an existing file raises an error, and the non-overwriting
        // Move also fails if another writer creates it in the meantime.
        if (File.Exists(active)) throw new IOException("O cabeçalho existente não foi substituído.");
        string temporary = active + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(stream, this); stream.Flush(true); }
            File.Move(temporary, active);
        }
        finally { File.Delete(temporary); }
    }
}
