/*
 * Keeps the master recovery key, the accounts allowed to protect folders, and per-folder password
 * verifiers in one JSON file. Every change is a locked read-modify-write: the file is re-read, the
 * change is applied, and the result is written atomically. Reads take no lock and validate the
 * whole file each time, so one corrupt entry makes every operation throw InvalidDataException.
 * Passing a file path redirects all of this elsewhere, and then directory setup and the master
 * marker are skipped.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RalviTia.Crypto;

namespace RalviTia.Admin;

// The master password is never stored: the master recovery key seals its
// private half with it, and opening that key verifies the password. Folder
// passwords are kept only as salted PBKDF2 verifiers. The file lives in the
// private directory, readable by SYSTEM and administrators only.
internal static class SecretStore
{
    /// <summary>
    /// PBKDF2-SHA256 rounds for folder verifiers. The count is not stored per entry, so changing it
    /// would make every existing verifier fail to match.
    /// </summary>
    private const int Iterations = 600_000;
    /// <summary>
    /// Serializes writers within this process only. Reads do not take it.
    /// </summary>
    private static readonly object gate = new();

    public static string FilePath => Path.Combine(StateStore.PrivateDirectory, "secrets.json");
    public static string MasterMarker => Path.Combine(StateStore.DataDirectory, "master.configured");

    private sealed class Secrets
    {
        public int Format { get; set; } = 1;
        public MasterRecoveryKey? Master { get; set; }
        public List<string> Accounts { get; set; } = [];
        public Dictionary<string, Verifier> Folders { get; set; } = [];
    }

    private sealed record Verifier(string Salt, string Hash);

    public static void Load(string? file = null) => Read(file);

    public static bool HasMasterPassword(string? file = null) => Read(file).Master is not null;

    public static void SetMasterPassword(string password, string? file = null)
    {
        lock (gate)
        {
            var secrets = Read(file);
            // A second master password is refused, so an existing recovery key is never replaced
            // here.
            if (secrets.Master is not null) throw new InvalidOperationException("A senha mestra já está configurada.");
            secrets.Master = MasterRecoveryKey.Create(password);
            Write(secrets, file);
        }
        // The marker is written outside the lock, only after the secrets file has been saved. It
        // holds the UTC time in round-trip "O" format.
        if (file is null) StorageOrganizer.AtomicWrite(MasterMarker, System.Text.Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToString("O")));
    }

    public static bool VerifyMaster(string password, string? file = null)
    {
        var master = Read(file).Master;
        // A missing master or an empty password returns false without any key work.
        if (master is null || string.IsNullOrEmpty(password)) return false;
        // VerifyPassword signals a wrong password by throwing CryptographicException, which
        // becomes false here.
        try { master.VerifyPassword(password); return true; }
        catch (CryptographicException) { return false; }
    }

    public static MasterRecoveryKey MasterRecovery(string? file = null)
        => Read(file).Master ?? throw new InvalidOperationException("Configure a senha mestra primeiro.");

    /// <summary>
    /// An empty SID never qualifies. SIDs are compared case-insensitively.
    /// </summary>
    public static bool CanProtect(string ownerSid, string? file = null)
        => ownerSid.Length > 0 && Read(file).Accounts.Contains(ownerSid, StringComparer.OrdinalIgnoreCase);

    public static void PrepareProtection(string ownerSid, string? file = null)
    {
        // Lengths 1 to 256 match what Read accepts, so a stored account never makes the file
        // invalid.
        if (ownerSid.Length is 0 or > 256) throw new ArgumentException("Conta inválida.");
        Change(file, secrets => { if (!secrets.Accounts.Contains(ownerSid, StringComparer.OrdinalIgnoreCase)) secrets.Accounts.Add(ownerSid); });
    }

    public static void SetFolderPassword(string id, string password, string? file = null)
    {
        // An empty password removes the folder's verifier instead of storing one.
        if (string.IsNullOrEmpty(password)) { RemoveFolderPassword(id, file); return; }
        // A fresh 32-byte salt and a 32-byte hash are kept as base64. Read rejects any entry where
        // either does not decode to 32 bytes.
        var salt = RandomNumberGenerator.GetBytes(32);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        Change(file, secrets => secrets.Folders[id] = new(Convert.ToBase64String(salt), Convert.ToBase64String(hash)));
    }

    public static void RemoveFolderPassword(string id, string? file = null) => Change(file, secrets => secrets.Folders.Remove(id));

    public static bool VerifyFolder(string id, string password, string? file = null)
    {
        // An unknown folder id or an empty password returns false.
        if (string.IsNullOrEmpty(password) || !Read(file).Folders.TryGetValue(id, out var verifier)) return false;
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(verifier.Salt), Iterations, HashAlgorithmName.SHA256, 32);
        // The comparison takes the same time wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(actual, Convert.FromBase64String(verifier.Hash));
    }

    private static void Change(string? file, Action<Secrets> change)
    {
        lock (gate)
        {
            var secrets = Read(file);
            change(secrets);
            Write(secrets, file);
        }
    }

    private static Secrets Read(string? file)
    {
        file ??= FilePath;
        // A missing file reads as empty secrets with no master, so HasMasterPassword returns false
        // and the first write creates the file.
        if (!File.Exists(file)) return new();
        try
        {
            var secrets = JsonSerializer.Deserialize<Secrets>(JsonFiles.ReadText(file));
            // Requires format 1, non-null lists, accounts of 1 to 256 characters, and folder keys
            // that are 32-digit "N" GUIDs without hyphens.
            if (secrets is not { Format: 1, Accounts: not null, Folders: not null } ||
                secrets.Accounts.Any(x => x is not { Length: > 0 and <= 256 }) ||
                secrets.Folders.Any(x => !Guid.TryParseExact(x.Key, "N", out _) || x.Value is null ||
                    Convert.FromBase64String(x.Value.Salt).Length != 32 || Convert.FromBase64String(x.Value.Hash).Length != 32))
                throw new InvalidDataException("Cadastro de segredos inválido.");
            secrets.Master?.Validate();
            return secrets;
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentNullException)
        { throw new InvalidDataException("Cadastro de segredos inválido.", e); }
    }

    private static void Write(Secrets secrets, string? file)
    {
        // Only the default location needs the shared data directories set up before writing.
        if (file is null) StateStore.EnsureInitialized();
        StorageOrganizer.AtomicWrite(file ?? FilePath, JsonSerializer.SerializeToUtf8Bytes(secrets));
    }
}
