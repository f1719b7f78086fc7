/*
 * Maps WinFsp callbacks onto ordinary .NET file and directory calls inside the folder that
 * ConcatPath points to. Open and Create build a FileDesc holding either a FileStream or a
 * DirectoryInfo. WinFsp passes that descriptor back to later callbacks such as Read, Write,
 * SetBasicInfo, Cleanup and Close, which report metadata through Describe. Exceptions thrown by
 * the .NET calls reach ExceptionHandler, which turns them into NTSTATUS codes. A directory listing
 * keeps a sorted snapshot in the enumeration Context and resumes from a marker.
 */
using System.Runtime.InteropServices;
using Fsp;
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;

namespace RalviTia.Service;

// Passthrough base of the protected folders: serves the files of the storage
// folder that ConcatPath resolves. Derived file systems add authorization.
internal abstract class Ptfs : FileSystemBase
{
    private const int StatusEndOfFile = unchecked((int)0xC0000011);
    private const int StatusObjectNameCollision = unchecked((int)0xC0000035);
    private const int StatusFileIsADirectory = unchecked((int)0xC00000BA);
    private const int StatusNotADirectory = unchecked((int)0xC0000103);
    /// <summary>
    /// CreateOptions bits that demand a directory or a non-directory. Open and Create test them.
    /// </summary>
    private const uint FileDirectoryFile = 0x1, FileNonDirectoryFile = 0x40;

    /// <summary>
    /// Per-open state: Stream for files, DirInfo for directories. Later callbacks tell the two
    /// apart by which one is null.
    /// </summary>
    internal sealed class FileDesc
    {
        public FileStream? Stream;
        public DirectoryInfo? DirInfo;
        public FileInfo Info()
        {
            // Builds a fresh FileInfo from the stream's path and refreshes it, so attributes and
            // times show changes made since the open. The size comes from the open stream.
            FileSystemInfo item = DirInfo ?? (FileSystemInfo)new System.IO.FileInfo(Stream!.Name);
            item.Refresh();
            return Describe(item, Stream is null ? 0 : (ulong)Stream.Length);
        }
    }

    /// <summary>
    /// AllocationSize rounds up to whole 4096-byte units: 5000 bytes gives 8192, and 0 gives 0.
    /// ChangeTime reuses the last write time.
    /// </summary>
    private static FileInfo Describe(FileSystemInfo item, ulong size) => new()
    {
        FileAttributes = (uint)item.Attributes,
        FileSize = size,
        AllocationSize = (size + 4095) / 4096 * 4096,
        CreationTime = (ulong)item.CreationTimeUtc.ToFileTimeUtc(),
        LastAccessTime = (ulong)item.LastAccessTimeUtc.ToFileTimeUtc(),
        LastWriteTime = (ulong)item.LastWriteTimeUtc.ToFileTimeUtc(),
        ChangeTime = (ulong)item.LastWriteTimeUtc.ToFileTimeUtc(),
        HardLinks = 1
    };

    /// <summary>
    /// Maps a volume-relative name such as \a\b to a path in storage. A lone \ gives the storage
    /// root, which GetVolumeInfo and ReadDirectoryEntry rely on.
    /// </summary>
    public abstract string ConcatPath(string FileName);

    public override int Init(object Host)
    {
        var host = (FileSystemHost)Host;
        // A 4096-byte sector with one sector per unit matches the rounding in Describe.
        host.SectorSize = 4096;
        host.SectorsPerAllocationUnit = 1;
        host.MaxComponentLength = 255;
        host.CasePreservedNames = true;
        host.UnicodeOnDisk = true;
        host.NamedStreams = true;
        host.PostCleanupWhenModifiedOnly = true;
        host.FlushAndPurgeOnCleanup = true;
        return STATUS_SUCCESS;
    }

    /// <summary>
    /// An IOException whose HResult starts with 0x8007 carries a Win32 code in its low 16 bits, and
    /// NtStatusFromWin32 converts that code. Exceptions not matched here get one catch-all status.
    /// </summary>
    public override int ExceptionHandler(Exception ex) => ex switch
    {
        UnauthorizedAccessException => unchecked((int)0xC0000022),
        FileNotFoundException => unchecked((int)0xC0000034),
        DirectoryNotFoundException => unchecked((int)0xC000003A),
        IOException io when (io.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            => NtStatusFromWin32((uint)(io.HResult & 0xFFFF)),
        _ => unchecked((int)0xC00000E9)
    };

    public override int GetVolumeInfo(out VolumeInfo VolumeInfo)
    {
        // Reports the size and free space of the whole drive holding the storage root, not of the
        // folder alone.
        var drive = new DriveInfo(Path.GetPathRoot(ConcatPath("\\"))!);
        VolumeInfo = new VolumeInfo { TotalSize = (ulong)drive.TotalSize, FreeSize = (ulong)drive.AvailableFreeSpace };
        return STATUS_SUCCESS;
    }

    public override int Open(string FileName, uint CreateOptions, uint GrantedAccess,
        out object FileNode, out object FileDesc, out FileInfo FileInfo, out string NormalizedName)
    {
        string path = ConcatPath(FileName);
        var desc = new FileDesc();
        // An existing directory opens as DirInfo unless the caller demanded a non-directory. Any
        // other path opens as a file, and a missing file reaches ExceptionHandler as
        // FileNotFoundException.
        if (Directory.Exists(path))
        {
            if ((CreateOptions & FileNonDirectoryFile) != 0) { FileNode = FileDesc = null!; FileInfo = default; NormalizedName = null!; return StatusFileIsADirectory; }
            desc.DirInfo = new DirectoryInfo(path);
        }
        else
        {
            // Asking for a directory where none exists is reported as a missing directory.
            if ((CreateOptions & FileDirectoryFile) != 0) throw new DirectoryNotFoundException();
            // Sharing read, write and delete lets several opens coexist and lets Cleanup or Rename
            // act on a file that is still open elsewhere.
            desc.Stream = new FileStream(path, FileMode.Open, Access(GrantedAccess), FileShare.ReadWrite | FileShare.Delete);
        }
        FileNode = null!;
        FileDesc = desc;
        FileInfo = desc.Info();
        NormalizedName = null!;
        return STATUS_SUCCESS;
    }

    public override int Create(string FileName, uint CreateOptions, uint GrantedAccess, uint FileAttributes, byte[] SecurityDescriptor,
        ulong AllocationSize, out object FileNode, out object FileDesc, out FileInfo FileInfo, out string NormalizedName)
    {
        string path = ConcatPath(FileName);
        var desc = new FileDesc();
        FileNode = FileDesc = null!;
        FileInfo = default;
        NormalizedName = null!;
        // Any existing name, whether file or directory, is a collision. CreateNew also fails if a
        // file appears between this check and the open.
        if (Directory.Exists(path) || File.Exists(path)) return StatusObjectNameCollision;
        if ((CreateOptions & FileDirectoryFile) != 0)
            desc.DirInfo = Directory.CreateDirectory(path);
        else
            desc.Stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        // Zero means no attributes were requested. For a directory, the Directory bit is kept in
        // the value written.
        if (FileAttributes != 0)
            File.SetAttributes(path, (FileAttributes)FileAttributes | (desc.DirInfo is null ? 0 : System.IO.FileAttributes.Directory));
        FileDesc = desc;
        FileInfo = desc.Info();
        return STATUS_SUCCESS;
    }

    private static FileAccess Access(uint granted)
        => (granted & 0x40000006u) != 0 ? FileAccess.ReadWrite : FileAccess.Read; // GENERIC_WRITE, FILE_WRITE_DATA, FILE_APPEND_DATA

    /// <summary>
    /// Only file streams hold a handle. Directory descriptors have nothing to release.
    /// </summary>
    public override void Close(object FileNode, object FileDesc) => ((FileDesc)FileDesc).Stream?.Dispose();

    public override int GetFileInfo(object FileNode, object FileDesc, out FileInfo FileInfo)
    {
        FileInfo = ((FileDesc)FileDesc).Info();
        return STATUS_SUCCESS;
    }

    public override int Flush(object FileNode, object FileDesc, out FileInfo FileInfo)
    {
        // A descriptor that is not a FileDesc, such as null, returns success without flushing
        // anything.
        if (FileDesc is not FileDesc desc) { FileInfo = default; return STATUS_SUCCESS; }
        desc.Stream?.Flush(true);
        FileInfo = desc.Info();
        return STATUS_SUCCESS;
    }

    public override int Read(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length, out uint BytesTransferred)
    {
        var stream = ((FileDesc)FileDesc).Stream ?? throw new IOException("O caminho é uma pasta.", unchecked((int)0x80070005));
        BytesTransferred = 0;
        // Reading at or past the end returns end-of-file, but short reads are fine: a 10-byte file
        // read at offset 8 with Length 4096 copies 2 bytes.
        if (Offset >= (ulong)stream.Length) return StatusEndOfFile;
        var bytes = new byte[Length];
        int read = RandomAccess.Read(stream.SafeFileHandle, bytes, (long)Offset);
        Marshal.Copy(bytes, 0, Buffer, read);
        BytesTransferred = (uint)read;
        return STATUS_SUCCESS;
    }

    public override int Write(object FileNode, object FileDesc, IntPtr Buffer, ulong Offset, uint Length, bool WriteToEndOfFile, bool ConstrainedIo,
        out uint BytesTransferred, out FileInfo FileInfo)
    {
        var desc = (FileDesc)FileDesc;
        var stream = desc.Stream ?? throw new IOException("O caminho é uma pasta.", unchecked((int)0x80070005));
        // Appending writes at the current length and ignores Offset.
        long offset = WriteToEndOfFile ? stream.Length : (long)Offset;
        // Constrained I/O cannot extend the file. With length 100, offset 90 and Length 50, only
        // 10 bytes are written; at offset 120, none are.
        long length = ConstrainedIo ? Math.Clamp(stream.Length - offset, 0, Length) : Length;
        var bytes = new byte[length];
        Marshal.Copy(Buffer, bytes, 0, bytes.Length);
        RandomAccess.Write(stream.SafeFileHandle, bytes, offset);
        BytesTransferred = (uint)bytes.Length;
        FileInfo = desc.Info();
        return STATUS_SUCCESS;
    }

    public override int Overwrite(object FileNode, object FileDesc, uint FileAttributes, bool ReplaceFileAttributes, ulong AllocationSize, out FileInfo FileInfo)
    {
        var desc = (FileDesc)FileDesc;
        var stream = desc.Stream ?? throw new IOException("O caminho é uma pasta.", unchecked((int)0x80070005));
        // Truncates the file to zero, then either replaces the attributes or ORs the requested
        // ones into the current set.
        stream.SetLength(0);
        var current = File.GetAttributes(stream.Name);
        File.SetAttributes(stream.Name, ReplaceFileAttributes ? (FileAttributes)FileAttributes : current | (FileAttributes)FileAttributes);
        FileInfo = desc.Info();
        return STATUS_SUCCESS;
    }

    public override int SetBasicInfo(object FileNode, object FileDesc, uint FileAttributes, ulong CreationTime, ulong LastAccessTime, ulong LastWriteTime,
        ulong ChangeTime, out FileInfo FileInfo)
    {
        var desc = (FileDesc)FileDesc;
        FileSystemInfo item = desc.DirInfo ?? (FileSystemInfo)new System.IO.FileInfo(desc.Stream!.Name);
        // uint.MaxValue leaves the attributes alone, and a zero time leaves that time alone.
        // ChangeTime is not written, and Describe reports the last write time in its place.
        if (FileAttributes != uint.MaxValue) item.Attributes = (FileAttributes)FileAttributes | (desc.DirInfo is null ? 0 : System.IO.FileAttributes.Directory);
        if (CreationTime != 0) item.CreationTimeUtc = DateTime.FromFileTimeUtc((long)CreationTime);
        if (LastAccessTime != 0) item.LastAccessTimeUtc = DateTime.FromFileTimeUtc((long)LastAccessTime);
        if (LastWriteTime != 0) item.LastWriteTimeUtc = DateTime.FromFileTimeUtc((long)LastWriteTime);
        FileInfo = desc.Info();
        return STATUS_SUCCESS;
    }

    public override int SetFileSize(object FileNode, object FileDesc, ulong NewSize, bool SetAllocationSize, out FileInfo FileInfo)
    {
        var desc = (FileDesc)FileDesc;
        var stream = desc.Stream ?? throw new IOException("O caminho é uma pasta.", unchecked((int)0x80070005));
        // A plain size change sets the exact length. An allocation request only shrinks a file
        // longer than NewSize, because the reported allocation is always derived from the size.
        if (!SetAllocationSize || (ulong)stream.Length > NewSize) stream.SetLength((long)NewSize);
        FileInfo = desc.Info();
        return STATUS_SUCCESS;
    }

    public override int CanDelete(object FileNode, object FileDesc, string FileName)
    {
        string path = ConcatPath(FileName);
        // A directory with any entry gets an error status. Files and empty directories pass.
        return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any() ? unchecked((int)0xC0000101) : STATUS_SUCCESS;
    }

    public override void Cleanup(object FileNode, object FileDesc, string FileName, uint Flags)
    {
        // Deletion happens only at cleanup with the delete flag set. A file's handle is closed
        // first, and then its path is deleted.
        if ((Flags & CleanupDelete) == 0) return;
        var desc = (FileDesc)FileDesc;
        if (desc.DirInfo is not null) desc.DirInfo.Delete();
        else
        {
            desc.Stream!.Dispose();
            File.Delete(desc.Stream.Name);
        }
    }

    public override int Rename(object FileNode, object FileDesc, string FileName, string NewFileName, bool ReplaceIfExists)
    {
        string from = ConcatPath(FileName), to = ConcatPath(NewFileName);
        // A directory rename fails whenever the target exists, whatever ReplaceIfExists says. A
        // file may replace only another file, and only when ReplaceIfExists is set.
        if (Directory.Exists(from))
        {
            if (Directory.Exists(to) || File.Exists(to)) return StatusObjectNameCollision;
            Directory.Move(from, to);
        }
        else
        {
            if (Directory.Exists(to)) return StatusObjectNameCollision;
            if (File.Exists(to) && !ReplaceIfExists) return StatusObjectNameCollision;
            File.Move(from, to, ReplaceIfExists);
        }
        return STATUS_SUCCESS;
    }

    public override bool ReadDirectoryEntry(object FileNode, object FileDesc, string Pattern, string Marker, ref object Context,
        out string FileName, out FileInfo FileInfo)
    {
        var desc = (FileDesc)FileDesc;
        if (desc.DirInfo is null) throw new IOException("O caminho não é uma pasta.", unchecked((int)0x8007010B));
        // The first call of an enumeration builds a sorted snapshot and stores it in Context, so
        // later calls walk the same list even if the folder changes.
        if (Context is not DirectoryCursor cursor)
        {
            var entries = new List<(string Name, FileSystemInfo Item)>();
            // Only directories deeper than the storage root list . and .., so the volume root
            // shows neither.
            if (desc.DirInfo.FullName.Length > ConcatPath("\\").Length)
            {
                entries.Add((".", desc.DirInfo));
                entries.Add(("..", desc.DirInfo.Parent!));
            }
            entries.AddRange(desc.DirInfo.EnumerateFileSystemInfos().Select(x => (x.Name, x)));
            // The marker search below depends on this ordinal order.
            entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            cursor = new DirectoryCursor(entries);
            if (Marker is not null)
                cursor.Index = entries.FindIndex(x => string.CompareOrdinal(x.Name, Marker) > 0) is int next and >= 0 ? next : entries.Count;
            Context = cursor;
        }
        if (cursor.Index >= cursor.Entries.Count)
        {
            FileName = null!;
            FileInfo = default;
            return false;
        }
        var (name, item) = cursor.Entries[cursor.Index++];
        FileName = name;
        // Directories report size 0, and files report their Length.
        FileInfo = Describe(item, item is System.IO.FileInfo file ? (ulong)file.Length : 0);
        return true;
    }

    private sealed class DirectoryCursor(List<(string Name, FileSystemInfo Item)> entries)
    {
        public readonly List<(string Name, FileSystemInfo Item)> Entries = entries;
        public int Index;
    }
}
