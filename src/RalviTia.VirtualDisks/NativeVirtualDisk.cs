/*
 * Each public method calls virtdisk.dll directly and turns any nonzero result into an IOException
 * through Check. Create starts an asynchronous creation tied to an event and to overlapped memory,
 * then polls it for progress and cancellation. It then reopens the new image read-only and returns
 * the same tuple as Information. Attach, Detach, PhysicalPath and Number take an open image
 * handle, and Attach and Number rely on PhysicalPath to tell whether the disk is attached.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RalviTia.VirtualDisks;

// VHD and VHDX images through virtdisk.dll. Information answers the image's
// permanent identifier (VHDX: virtual disk ID, information version 14; VHD:
// identifier, version 2), its virtual capacity, the version used and, when
// asked, the legacy identifier of a VHDX.
internal static class NativeVirtualDisk
{
    private static readonly Guid Microsoft = new("EC984AEC-A0F9-47E9-901F-71415A66345B");

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int OpenVirtualDisk(ref StorageType type, string path, uint access, uint flags, ref OpenParameters parameters, out SafeFileHandle handle);
    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int CreateVirtualDisk(ref StorageType type, string path, uint access, IntPtr security, uint flags, uint providerFlags,
        ref CreateParameters parameters, IntPtr overlapped, out SafeFileHandle handle);
    [DllImport("virtdisk.dll")] private static extern int GetVirtualDiskInformation(SafeFileHandle handle, ref uint size, byte[] information, IntPtr used);
    [DllImport("virtdisk.dll")] private static extern int GetVirtualDiskOperationProgress(SafeFileHandle handle, IntPtr overlapped, out Progress progress);
    [DllImport("virtdisk.dll")] private static extern int AttachVirtualDisk(SafeFileHandle handle, IntPtr security, uint flags, uint providerFlags, ref AttachParameters parameters, IntPtr overlapped);
    [DllImport("virtdisk.dll")] private static extern int DetachVirtualDisk(SafeFileHandle handle, uint flags, uint providerFlags);
    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)] private static extern int GetVirtualDiskPhysicalPath(SafeFileHandle handle, ref uint size, char[]? path);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CancelIoEx(SafeFileHandle handle, IntPtr overlapped);

    public static SafeFileHandle Open(string path, bool readOnly, bool allowChangedCopy = false)
    {
        // allowChangedCopy combined with a writable open is rejected before any native call.
        if (allowChangedCopy && !readOnly) throw new ArgumentException("Uma cópia alterada só pode ser aberta para conferência.");
        var type = Type(path);
        var parameters = new OpenParameters { Version = 1, RWDepth = 1 };
        Check(OpenVirtualDisk(ref type, path, readOnly ? 0x00080000u : 0x003F0000u, 0, ref parameters, out var handle), path);
        return handle;
    }

    public static (string NativeId, long Capacity, int NativeIdVersion, string LegacyNativeId) Information(SafeFileHandle handle, string path, bool legacyIdentifier = false)
    {
        // Query 1 carries the capacity at byte 8. The checked cast throws OverflowException for
        // values above long.MaxValue instead of wrapping to a negative number.
        long capacity = checked((long)BitConverter.ToUInt64(Query(handle, 1, path), 8));
        // Query 6 carries the device type at byte 8, the same value Type sets: 2 for .vhd and 3
        // for .vhdx.
        uint device = BitConverter.ToUInt32(Query(handle, 6, path), 8);
        // Reads the 16 identifier bytes at offset 8 of the given query and formats them as 32 hex
        // digits without dashes.
        string Id(int version) => new Guid(Query(handle, version, path).AsSpan(8, 16)).ToString("N");
        if (device == 2) return (Id(2), capacity, 2, "");
        if (device != 3) throw new IOException("Formato de imagem virtual não reconhecido: " + path);
        // The version-2 identifier of a VHDX is queried only when legacyIdentifier is true;
        // otherwise the last field is empty.
        return (Id(14), capacity, 14, legacyIdentifier ? Id(2) : "");
    }

    public static (string NativeId, long Capacity, int NativeIdVersion, string LegacyNativeId) Create(string path, Guid id, long capacity, bool dynamic,
        Action<VirtualDiskProgress> report, Action created, CancellationToken token)
    {
        var type = Type(path);
        // The checked conversion makes a negative capacity throw OverflowException before anything
        // is created. The sector size is fixed at 512 bytes.
        var parameters = new CreateParameters { Version = 2, UniqueId = id, MaximumSize = checked((ulong)capacity), SectorSizeInBytes = 512 };
        using var done = new ManualResetEvent(false);
        // The overlapped structure sits in unmanaged memory so the native operation can write to
        // it while this method waits, and it signals the ManualResetEvent above.
        IntPtr overlapped = Marshal.AllocHGlobal(Marshal.SizeOf<NativeOverlapped>());
        try
        {
            Marshal.StructureToPtr(new NativeOverlapped { EventHandle = done.SafeWaitHandle.DangerousGetHandle() }, overlapped, false);
            int result = CreateVirtualDisk(ref type, path, 0, IntPtr.Zero, dynamic ? 0u : 1u, 0, ref parameters, overlapped, out var handle);
            // Results 0 and 997 both go on to the wait; any other result throws through Check
            // before the handle is used.
            if (result is not (0 or 997)) Check(result, path);
            using (handle)
            {
                bool cancelled = false;
                try
                {
                    // Runs after the native call has started and before the first wait, so it also
                    // runs when creation later fails or is cancelled.
                    created();
                    while (!done.WaitOne(500))
                    {
                        // Cancellation is requested at most once. cancelled records whether
                        // CancelIoEx accepted the request, and that later forces an
                        // OperationCanceledException.
                        if (token.IsCancellationRequested && !cancelled) cancelled = CancelIoEx(handle, overlapped);
                        // Example: CurrentValue 750 of CompletionValue 1000 gives 75. The clamp
                        // keeps reports at 99 or below, so 100 is never shown before the operation
                        // ends.
                        if (GetVirtualDiskOperationProgress(handle, overlapped, out var progress) == 0 && progress.CompletionValue > 0)
                            report(new(dynamic ? "Criando VHD dinâmico" : "Reservando o espaço do VHD pré-alocado",
                                (int)Math.Clamp(progress.CurrentValue * 100 / progress.CompletionValue, 0, 99)));
                    }
                }
                // The handle, the event and the overlapped memory stay until the native operation ends.
                finally { if (!done.WaitOne(0)) { CancelIoEx(handle, overlapped); done.WaitOne(); } }
                Check(GetVirtualDiskOperationProgress(handle, overlapped, out var final), path);
                // A status of 995 or an accepted cancel ends as cancellation; any other nonzero
                // final status throws through Check.
                if (final.OperationStatus == 995 || cancelled) throw new OperationCanceledException(token);
                Check((int)final.OperationStatus, path);
            }
        }
        finally { Marshal.FreeHGlobal(overlapped); }
        using var image = Open(path, true);
        return Information(image, path);
    }

    public static void Attach(SafeFileHandle handle)
    {
        // An already attached disk is left alone, so repeated calls do nothing.
        if (PhysicalPath(handle) is not null) return;
        var parameters = new AttachParameters { Version = 1 };
        // Permanent: the disk stays attached if the service stops; no automatic letter is given.
        Check(AttachVirtualDisk(handle, IntPtr.Zero, 0x4u | 0x2u, 0, ref parameters, IntPtr.Zero), "");
    }

    public static void Detach(SafeFileHandle handle) => Check(DetachVirtualDisk(handle, 0, 0), "");

    public static string? PhysicalPath(SafeFileHandle handle)
    {
        // 520 bytes is 260 characters; the native call takes the size in bytes alongside the char
        // array.
        uint size = 520;
        var path = new char[size / 2];
        int result = GetVirtualDiskPhysicalPath(handle, ref size, path);
        // These three results are returned as null rather than thrown, and Attach and Number read
        // null as not attached.
        if (result is 2 or 55 or 1167) return null;
        Check(result, "");
        return new string(path).TrimEnd('\0');
    }

    public static int Number(SafeFileHandle handle)
    {
        string path = PhysicalPath(handle) ?? throw new IOException("A imagem não está anexada.");
        int start = path.Length;
        while (start > 0 && char.IsAsciiDigit(path[start - 1])) start--;
        return start < path.Length ? int.Parse(path[start..]) : throw new IOException("Disco físico não reconhecido: " + path);
    }

    private static StorageType Type(string path) => new()
    {
        DeviceId = Path.GetExtension(path).ToLowerInvariant() switch { ".vhd" => 2u, ".vhdx" => 3u, _ => throw new ArgumentException("Escolha um arquivo VHD ou VHDX.") },
        VendorId = Microsoft
    };

    private static byte[] Query(SafeFileHandle handle, int version, string path)
    {
        var buffer = new byte[1024];
        // The requested information version goes into the first four bytes, and callers read the
        // answer from offset 8 of the same 1024-byte buffer.
        BitConverter.TryWriteBytes(buffer.AsSpan(0, 4), version);
        uint size = (uint)buffer.Length;
        Check(GetVirtualDiskInformation(handle, ref size, buffer, IntPtr.Zero), path);
        return buffer;
    }

    private static void Check(int error, string path)
    {
        // The HResult puts 0x8007 in the high half and the low 16 bits of the code below it, so
        // error 5 gives 0x80070005. The path is appended in parentheses when one is given.
        if (error != 0) throw new IOException(new Win32Exception(error).Message + (path.Length > 0 ? " (" + path + ")" : ""), unchecked((int)0x80070000) | (error & 0xffff));
    }

    [StructLayout(LayoutKind.Sequential)] private struct StorageType { public uint DeviceId; public Guid VendorId; }
    [StructLayout(LayoutKind.Sequential)] private struct OpenParameters { public int Version; public uint RWDepth; public Guid Unused; public int Unused2; }
    [StructLayout(LayoutKind.Sequential)] private struct AttachParameters { public int Version; public int Reserved; }
    [StructLayout(LayoutKind.Sequential)] private struct Progress { public uint OperationStatus; public ulong CurrentValue, CompletionValue; }

    /// <summary>
    /// Create sets only Version, UniqueId, MaximumSize and SectorSizeInBytes; every other field
    /// stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CreateParameters
    {
        public int Version, Padding;
        public Guid UniqueId;
        public ulong MaximumSize;
        public uint BlockSizeInBytes, SectorSizeInBytes, PhysicalSectorSizeInBytes;
        public IntPtr ParentPath, SourcePath;
        public uint OpenFlags;
        public StorageType ParentType, SourceType;
        public Guid ResiliencyGuid;
    }
}
