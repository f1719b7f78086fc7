using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RalviTia.Admin;

namespace RalviTia;

// A folder's identity is its volume serial number and NTFS file index: it
// survives renames and moves on the same volume, and changes when the folder
// is replaced by another one under the same name.
internal static class StorageIdentity
{
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);

    public static string Read(string path)
    {
        using var handle = StorageAreaLeases.Pin(path);
        return Of(handle);
    }

    public static string Of(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandle(handle, out var info)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // Volume serial and 64-bit file index as 8 and 16 hex digits. For example, volume
        // 0x1234ABCD with index 0:0x1F4 gives "1234ABCD-00000000000001F4".
        return $"{info.Volume:X8}-{info.IndexHigh:X8}{info.IndexLow:X8}";
    }

    public static void Verify(ProtectedFolderRecord record, string path)
    {
        // An encrypted folder's vault storage has its own identity. Any other path, including the
        // storage path of an unencrypted record, is checked against the root's.
        string expected = record.IsEncrypted && path.Equals(record.StoragePath, StringComparison.OrdinalIgnoreCase)
            ? record.VaultIdentity : record.RootIdentity;
        // An empty stored identity never counts as a match, so a record without one fails instead
        // of passing.
        if (expected.Length == 0 || Read(path) != expected)
            throw new IOException("A identidade da pasta mudou: " + path + ". A operação foi interrompida e os dados foram preservados.");
    }

    /// <summary>
    /// Field order and widths follow BY_HANDLE_FILE_INFORMATION. Reordering them shifts the index
    /// fields that Of reads.
    /// </summary>
    private struct FileInformation
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
}
