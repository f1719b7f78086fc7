/*
 * Wraps kernel32 volume and mount-point calls: it maps drive letters to devices, lists a volume's
 * mount paths, adds and removes mount points, opens an exclusive handle on a volume and reads disk
 * space. Most failing calls throw a Win32Exception with the last error, while a few listed error
 * codes mean nothing is mounted and give null instead. HideLetters ties these together: it lists
 * the volume's paths, refuses low letters, takes the handle from Lock unless the volume is
 * BitLocker-locked, and removes each letter through Remove, which first checks that the letter
 * still belongs to that volume.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RalviTia.Service.VirtualDrives;

internal static class NativeVolume
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumePathNamesForVolumeName(string volume, [Out] char[] paths, uint length, out uint required);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string mount, StringBuilder volume, int length);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetVolumeMountPoint(string mount, string volume);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool DeleteVolumeMountPoint(string mount);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle file, uint code, nint input, uint inputSize,
        nint output, uint outputSize, out uint returned, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle file);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpaceEx(string path, out ulong available, out ulong total, out ulong free);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDevice(string device, StringBuilder target, int length);

    /// <summary>
    /// Takes a bare letter such as "E" with no colon and returns what QueryDosDevice reports for
    /// "E:". Input that is not a single ASCII letter, or a failure with error 2 or 3, gives null,
    /// and any other error throws.
    /// </summary>
    public static string? DeviceAtLetter(string letter)
    {
        if (letter.Length != 1 || !char.IsAsciiLetter(letter[0])) return null;
        var target = new StringBuilder(32_768);
        if (QueryDosDevice(letter + ":", target, target.Capacity) != 0) return target.ToString();
        var error = Marshal.GetLastWin32Error();
        if (error is 2 or 3) return null;
        throw new Win32Exception(error);
    }

    /// <summary>
    /// Accepts only volume GUID paths. The 11-character prefix is compared ignoring case,
    /// volume[11..^2] cuts off that prefix and the closing "}\", and what is left must parse as a
    /// Guid. So "E:\" fails, and so does a GUID path without its trailing backslash.
    /// </summary>
    public static void Validate(string volume)
    {
        if (!volume.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase)
            || !volume.EndsWith("}\\", StringComparison.Ordinal)
            || !Guid.TryParse(volume[11..^2], out _))
            throw new IOException("O volume retornado pelo Windows é inválido.");
    }

    /// <summary>
    /// The API fills the buffer with null-terminated paths followed by an extra null, and the rest
    /// of the array stays zero. Splitting with empty entries removed therefore turns E:\, null,
    /// C:\Mounts\Data\, nulls into [E:\, C:\Mounts\Data\].
    /// </summary>
    public static string[] Paths(string volume)
    {
        Validate(volume);
        var buffer = new char[32_768];
        if (!GetVolumePathNamesForVolumeName(volume, buffer, (uint)buffer.Length, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public static string? VolumeAt(string mount)
    {
        var buffer = new StringBuilder(1_024);
        if (GetVolumeNameForVolumeMountPoint(mount, buffer, buffer.Capacity)) return buffer.ToString();
        var error = Marshal.GetLastWin32Error();
        if (error is 2 or 3 or 15 or 21 or 123 or 1167 or 4390) return null;
        throw new Win32Exception(error);
    }

    public static void Mount(string path, string volume)
    {
        Validate(volume);
        if (!SetVolumeMountPoint(path, volume)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Returns quietly when nothing is mounted at path, so calling it twice is harmless. It throws
    /// without deleting when the path now resolves to a different volume; the names are compared
    /// ignoring case.
    /// </summary>
    public static void Remove(string path, string expectedVolume)
    {
        var current = VolumeAt(path);
        if (current is null) return;
        if (!current.Equals(expectedVolume, StringComparison.OrdinalIgnoreCase))
            throw new IOException("A letra ou ponto de montagem passou a pertencer a outro volume. Nada foi removido.");
        if (!DeleteVolumeMountPoint(path)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public static void HideLetters(string volume, bool bitLockerLocked = false)
    {
        // Keeps only drive-letter roots of the form X:\ (three characters), so folder mount points
        // stay mounted.
        var changed = Paths(volume).Where(p => p.Length == 3 && p[1] == ':' && p[2] == '\\').ToArray();
        // This check runs over every letter before the empty check. A volume that also holds A:,
        // B: or C: is refused as a whole, and letters are compared upper-cased.
        if (changed.Any(p => char.ToUpperInvariant(p[0]) < 'D'))
            throw new IOException("A unidade usa uma letra reservada ou do sistema; a troca de montagem foi recusada.");
        if (changed.Length == 0) return;
        // The handle stays open until every letter has been removed. When the volume is
        // BitLocker-locked it is null, which using skips.
        using var exclusive = bitLockerLocked ? null : Lock(volume);
        foreach (var path in changed) Remove(path, volume);
    }

    /// <summary>
    /// Opens the volume, runs the device-control call and flushes the volume before returning the
    /// handle, which the caller owns and must dispose. Each failure disposes the handle before
    /// throwing, and a failed control call is reported as the volume being in use.
    /// </summary>
    public static SafeFileHandle Lock(string volume)
    {
        Validate(volume);
        // Trimming the backslash makes the path name the volume device rather than its root
        // directory.
        var handle = CreateFile(volume.TrimEnd('\\'), 0xC0000000u, 0x3u, 0, 0x3u, 0, 0);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }

        if (!DeviceIoControl(handle, 0x00090018u, 0, 0, 0, 0, out _, 0))
        {
            handle.Dispose();
            throw new IOException("Há arquivos ou programas usando o volume. Feche-os antes de desmontar ou substituir sua letra.");
        }

        if (!FlushFileBuffers(handle))
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }

        return handle;
    }

    /// <summary>
    /// GetDiskFreeSpaceEx returns available bytes first and total second. The tuple reverses that
    /// order and drops total free.
    /// </summary>
    public static (ulong Total, ulong Available) Space(string path)
    {
        if (!GetDiskFreeSpaceEx(path, out var available, out var total, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return (total, available);
    }
}
