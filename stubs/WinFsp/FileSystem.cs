// Stand-in for WinFsp's .NET API (winfsp-msil.dll), which ships with WinFsp and is not on NuGet.
// Only the members RalviTia.Service calls. WinFsp's driver is a device this machine lacks: Mount
// hands the host to the file system's Init and reports success; no file system appears in the OS.
using System;
using System.Security.AccessControl;
using Fsp.Interop;

namespace Fsp
{
    public class FileSystemBase
    {
        public const int STATUS_SUCCESS = 0;
        public const uint CleanupDelete = 1;
        private const int STATUS_INVALID_DEVICE_REQUEST = unchecked((int)0xC0000010);

        /// <summary>
        /// The id returned is this service's own process, whereas WinFsp's version returns the
        /// process that issued the file operation being handled.
        /// </summary>
        public static int GetOperationProcessId() => Environment.ProcessId;

        /// <summary>
        /// Only the Win32 codes listed here get their own status, and any other code falls to the
        /// single catch-all status, whereas WinFsp converts the full range of Win32 errors.
        /// </summary>
        public static int NtStatusFromWin32(uint Error) => Error switch
        {
            0 => STATUS_SUCCESS,
            2 => unchecked((int)0xC0000034),
            3 => unchecked((int)0xC000003A),
            5 => unchecked((int)0xC0000022),
            32 => unchecked((int)0xC0000043),
            80 or 183 => unchecked((int)0xC0000035),
            112 => unchecked((int)0xC000007F),
            145 => unchecked((int)0xC0000101),
            _ => unchecked((int)0xC0000001)
        };

        public virtual int ExceptionHandler(Exception ex) => unchecked((int)0xC00000E9);
        public virtual int Init(object Host) => STATUS_SUCCESS;
        public virtual int GetVolumeInfo(out VolumeInfo VolumeInfo) { VolumeInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int GetSecurityByName(string FileName, out uint FileAttributes, ref byte[] SecurityDescriptor) { FileAttributes = 0; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Create(string FileName, uint CreateOptions, uint GrantedAccess, uint FileAttributes, byte[] SecurityDescriptor, ulong AllocationSize,
            out object FileNode, out object FileDesc, out FileInfo FileInfo, out string NormalizedName)
        { FileNode = FileDesc = null; FileInfo = default; NormalizedName = null; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Open(string FileName, uint CreateOptions, uint GrantedAccess,
            out object FileNode, out object FileDesc, out FileInfo FileInfo, out string NormalizedName)
        { FileNode = FileDesc = null; FileInfo = default; NormalizedName = null; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Overwrite(object FileNode, object FileDesc, uint FileAttributes, bool ReplaceFileAttributes, ulong AllocationSize, out FileInfo FileInfo)
        { FileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual void Cleanup(object FileNode, object FileDesc, string FileName, uint Flags) { }
        public virtual void Close(object FileNode, object FileDesc) { }
        public virtual int Read(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length, out uint BytesTransferred)
        { BytesTransferred = 0; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Write(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length, bool WriteToEndOfFile, bool ConstrainedIo,
            out uint BytesTransferred, out FileInfo FileInfo)
        { BytesTransferred = 0; FileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Flush(object FileNode, object FileDesc, out FileInfo FileInfo) { FileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int GetFileInfo(object FileNode, object FileDesc, out FileInfo FileInfo) { FileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int SetBasicInfo(object FileNode, object FileDesc, uint FileAttributes, ulong CreationTime, ulong LastAccessTime, ulong LastWriteTime, ulong ChangeTime,
            out FileInfo FileInfo)
        { FileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int SetFileSize(object FileNode, object FileDesc, ulong NewSize, bool SetAllocationSize, out FileInfo FileInfo)
        { FileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int CanDelete(object FileNode, object FileDesc, string FileName) => STATUS_INVALID_DEVICE_REQUEST;
        public virtual int Rename(object FileNode, object FileDesc, string FileName, string NewFileName, bool ReplaceIfExists) => STATUS_INVALID_DEVICE_REQUEST;
        public virtual int GetSecurity(object FileNode, object FileDesc, ref byte[] SecurityDescriptor) => STATUS_INVALID_DEVICE_REQUEST;
        public virtual int SetSecurity(object FileNode, object FileDesc, AccessControlSections Sections, byte[] SecurityDescriptor) => STATUS_INVALID_DEVICE_REQUEST;
        public virtual bool ReadDirectoryEntry(object FileNode, object FileDesc, string Pattern, string Marker, ref object Context,
            out string FileName, out FileInfo FileInfo)
        { FileName = null; FileInfo = default; return false; }
        public virtual bool GetStreamEntry(object FileNode, object FileDesc, ref object Context,
            out string StreamName, out ulong StreamSize, out ulong StreamAllocationSize)
        { StreamName = null; StreamSize = StreamAllocationSize = 0; return false; }
    }

    public class FileSystemHost : IDisposable
    {
        private readonly FileSystemBase fileSystem;
        private bool mounted;

        public FileSystemHost(FileSystemBase FileSystem) { fileSystem = FileSystem; }

        /// <summary>
        /// These settings are only stored here and nothing reads them back, whereas in WinFsp they
        /// fill the volume parameters that the driver uses when mounting.
        /// </summary>
        public ushort SectorSize { get; set; }
        public ushort SectorsPerAllocationUnit { get; set; }
        public ushort MaxComponentLength { get; set; }
        public uint FileInfoTimeout { get; set; }
        public uint DirInfoTimeout { get; set; }
        public uint SecurityTimeout { get; set; }
        public uint StreamInfoTimeout { get; set; }
        public uint IrpTimeout { get; set; }
        public bool CaseSensitiveSearch { get; set; }
        public bool CasePreservedNames { get; set; }
        public bool UnicodeOnDisk { get; set; }
        public bool PersistentAcls { get; set; }
        public bool NamedStreams { get; set; }
        public bool PostCleanupWhenModifiedOnly { get; set; }
        public bool FlushAndPurgeOnCleanup { get; set; }
        public bool PassQueryDirectoryPattern { get; set; }
        public string FileSystemName { get; set; }

        public int Mount(string MountPoint, byte[] SecurityDescriptor = null, bool Synchronized = false, uint DebugLog = 0)
        {
            if (mounted) return unchecked((int)0xC0000010);
            int result = fileSystem.Init(this);
            mounted = result >= 0;
            return result;
        }

        /// <summary>
        /// Dispose here only clears the mounted flag so that Mount can run again, whereas WinFsp's
        /// Dispose also unmounts and removes the file system.
        /// </summary>
        public void Dispose() => mounted = false;
    }
}

namespace Fsp.Interop
{
    public struct FileInfo
    {
        public uint FileAttributes;
        public ulong AllocationSize;
        public ulong FileSize;
        public ulong CreationTime;
        public ulong LastAccessTime;
        public ulong LastWriteTime;
        public ulong ChangeTime;
        public ulong IndexNumber;
        public uint HardLinks;
    }

    public struct VolumeInfo
    {
        public ulong TotalSize;
        public ulong FreeSize;
        private string label;

        public void SetVolumeLabel(string Value) => label = Value;
    }
}
