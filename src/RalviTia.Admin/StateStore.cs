/*
 * Owns the paths under the common application data folder, the JSON catalog of protected folders,
 * and the request side of the policy handshake. MountPolicyStatus reads the service's answer.
 * StorageAreaLeases keeps open handles on storage areas in a process-wide table. Catalog and
 * request writes go through StorageOrganizer.AtomicWrite.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace RalviTia.Admin;

// The catalog of protected folders and the policy handshake with the service:
// each change writes policy-request.txt with a nonce; the service answers in
// policy-ack.txt with the catalog hash and that nonce, and lists the folders it
// could not mount in the policy status.
internal static class StateStore
{
    /// <summary>
    /// Computed once at type initialization. The other paths are derived from it on each access.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalviTiaWinFsp");
    public static string PrivateDirectory => Path.Combine(DataDirectory, "Private");
    public static string BackupsDirectory => Path.Combine(DataDirectory, "Backups");
    public static string StateFile => Path.Combine(DataDirectory, "folders.json");
    public static string PolicyAckFile => Path.Combine(DataDirectory, "policy-ack.txt");
    public static string PolicyStatusFile => Path.Combine(DataDirectory, "policy-status.json");
    private static string PolicyRequestFile => Path.Combine(DataDirectory, "policy-request.txt");

    public static void EnsureInitialized()
    {
        StorageOrganizer.NoLinks(DataDirectory);
        Directory.CreateDirectory(DataDirectory);
        foreach (string directory in new[] { PrivateDirectory, BackupsDirectory })
            if (!StorageOrganizer.Exists(directory)) new DirectoryInfo(directory).Create(VaultAccess.Directory(false));
        // Writes an empty catalog when none exists, so later reads find a valid file.
        if (!File.Exists(StateFile)) Save([]);
    }

    public static List<ProtectedFolderRecord> Load()
    {
        // A missing catalog reads as an empty list.
        if (!File.Exists(StateFile)) return [];
        var state = JsonSerializer.Deserialize<List<ProtectedFolderRecord>>(JsonFiles.ReadText(StateFile))
            ?? throw new InvalidDataException("Cadastro inválido.");
        // Null entries, ids that are not 32-digit "N" GUIDs, and duplicate ids all reject the
        // whole catalog.
        if (state.Any(x => x is null || !Guid.TryParseExact(x.Id, "N", out _)) || state.Select(x => x.Id).Distinct().Count() != state.Count)
            throw new InvalidDataException("Cadastro contém identificadores inválidos.");
        return state;
    }

    public static void Save(List<ProtectedFolderRecord> state)
        => StorageOrganizer.AtomicWrite(StateFile, JsonSerializer.SerializeToUtf8Bytes(state, new JsonSerializerOptions { WriteIndented = true }));

    public static string RequestPolicySync()
    {
        // 16 random bytes become 32 uppercase hex characters.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Overwrites any earlier request. The caller keeps the returned nonce to match against the
        // acknowledgement.
        StorageOrganizer.AtomicWrite(PolicyRequestFile, System.Text.Encoding.UTF8.GetBytes(nonce));
        return nonce;
    }

    public static string NewBackupFile(string id)
    {
        EnsureInitialized();
        // Timestamps have one-second resolution, so two backups for the same id within one second
        // get the same name, such as id-acl-20240101120000.json.
        return Path.Combine(BackupsDirectory, id + "-acl-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".json");
    }
}

internal sealed record MountPolicyStatus(string Policy, List<string> Unavailable)
{
    /// <summary>
    /// Confirms only when the policy matches and the folder is not listed as unavailable. Null
    /// input, malformed JSON or a missing Unavailable list all give false.
    /// </summary>
    public static bool ConfirmsFolder(string expectedPolicy, string folderId, string? statusJson)
    {
        if (statusJson is null) return false;
        try
        {
            var status = JsonSerializer.Deserialize<MountPolicyStatus>(statusJson);
            return status is { Unavailable: not null } && status.Policy == expectedPolicy && !status.Unavailable.Contains(folderId);
        }
        catch (JsonException) { return false; }
    }
}

// Open handles without delete sharing keep the RalviTia.Dados areas from being
// renamed or removed while the service runs. Pin opens such a handle on a
// folder or file that is not a link.
internal static class StorageAreaLeases
{
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    /// <summary>
    /// Keyed case-insensitively and shared by the whole process. Every access is under a lock on
    /// this dictionary.
    /// </summary>
    private static readonly Dictionary<string, SafeFileHandle> leases = new(StringComparer.OrdinalIgnoreCase);

    internal static SafeFileHandle Pin(string path)
    {
        var handle = CreateFile(path, 0x80u, 3u, IntPtr.Zero, 3u, 0x02000000u | 0x00200000u, IntPtr.Zero);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Não foi possível reservar " + path);
        // Attributes are checked after the open succeeds. A reparse point closes the handle and
        // throws, so links are never leased.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            handle.Dispose();
            throw new IOException("Links e junções não são aceitos no armazenamento: " + path);
        }
        return handle;
    }

    public static void Acquire(string area)
    {
        lock (leases)
        {
            // Acquiring an area that is already leased does nothing and opens no second handle.
            if (leases.ContainsKey(area)) return;
            leases.Add(area, Pin(area));
        }
    }

    public static void Release(string area)
    {
        lock (leases)
            if (leases.Remove(area, out var handle)) handle.Dispose();
    }

    public static void CloseAll()
    {
        lock (leases)
        {
            // Closes every handle, then empties the table, so areas can be acquired again later.
            foreach (var handle in leases.Values) handle.Dispose();
            leases.Clear();
        }
    }
}
