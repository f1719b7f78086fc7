/*
 * Drives the Ptfs passthrough directly through its WinFsp callbacks against a temporary folder.
 * The tests cover create, write, read, listing, size change, rename, delete and concurrent I/O on
 * one handle. Storage maps each WinFsp path, which starts with a backslash, onto the root folder.
 * The helpers move data through unmanaged buffers, because the callbacks take raw pointers, and
 * they free each buffer in a finally block.
 */
using System.Runtime.InteropServices;
using System.Text;
using RalviTia.Service;
using FileInfo = Fsp.Interop.FileInfo;

namespace RalviTia.Tests;

// The passthrough that serves a protected folder's storage, driven as WinFsp would drive it.
public sealed class MountTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("ralvitia-mount-").FullName;
    private readonly Storage fs;

    public MountTests() => fs = new Storage(root);

    public void Dispose() => Directory.Delete(root, true);

    private sealed class Storage(string root) : Ptfs
    {
        /// <summary>
        /// Strips the leading backslashes and swaps the separators, so \docs\b.txt becomes
        /// root/docs/b.txt.
        /// </summary>
        public override string ConcatPath(string FileName) => Path.Combine(root, FileName.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar));
    }

    private int Write(object descriptor, string text, ulong offset, bool append = false, bool constrained = false)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var buffer = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            // The write's status must be 0. The helper returns the written count, not the buffer
            // length, so a constrained write that stops at end of file shows up as a smaller
            // number.
            Assert.Equal(0, fs.Write(null!, descriptor, buffer, offset, (uint)bytes.Length, append, constrained, out uint written, out _));
            return (int)written;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private string Read(object descriptor, ulong offset, uint length)
    {
        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            int status = fs.Read(null!, descriptor, buffer, offset, length, out uint read);
            // A non-zero status comes back as text, so tests can compare it with the expected
            // code.
            if (status != 0) return "status " + status.ToString("X8");
            var bytes = new byte[read];
            Marshal.Copy(buffer, bytes, 0, (int)read);
            return Encoding.UTF8.GetString(bytes);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private List<string> List(object directory, string? marker = null)
    {
        // context starts as null and carries the enumeration position between calls; a marker
        // makes the listing begin after that name.
        object context = null!;
        var names = new List<string>();
        while (fs.ReadDirectoryEntry(null!, directory, null!, marker!, ref context, out string name, out _)) names.Add(name);
        return names;
    }

    [Fact]
    public void FilesAreCreatedWrittenReadAndListed()
    {
        Assert.Equal(0, fs.Create("\\docs", 1, 0, 0, null!, 0, out _, out var folder, out FileInfo folderInfo, out _));
        Assert.NotEqual(0u, folderInfo.FileAttributes & 0x10);
        Assert.Equal(0, fs.Create("\\docs\\b.txt", 0, 0x120116, 0, null!, 0, out _, out var file, out _, out _));
        // olá! is 5 UTF-8 bytes. The append lands at the end whatever the offset, making 8 bytes,
        // and the constrained write at offset 6 stops at size 8, so only XY is written.
        Assert.Equal(5, Write(file, "olá!", 0));
        Assert.Equal(3, Write(file, "fim", 0, append: true));
        Assert.Equal(2, Write(file, "XYZ", 6, constrained: true));
        Assert.Equal("olá!fXY", Read(file, 0, 100));
        // Reading at offset 100, past the 8-byte end, gives a non-zero status rather than zero
        // bytes.
        Assert.Equal("status C0000011", Read(file, 100, 10));
        Assert.Equal(0, fs.SetFileSize(null!, file, 3, false, out FileInfo sized));
        Assert.Equal(3ul, sized.FileSize);
        fs.Close(null!, file);
        // Creating a file that already exists fails with a status instead of overwriting it.
        Assert.Equal(unchecked((int)0xC0000035), fs.Create("\\docs\\b.txt", 0, 0x120116, 0, null!, 0, out _, out _, out _, out _));
        File.WriteAllText(Path.Combine(root, "docs", "a.txt"), "a");
        // The listing includes . and .., and a.txt, which was written straight to disk; with the
        // marker a.txt, only later names follow.
        Assert.Equal([".", "..", "a.txt", "b.txt"], List(folder));
        Assert.Equal(["b.txt"], List(folder, "a.txt"));
        Assert.Equal(0, fs.Open("\\", 0, 0x120089, out _, out var top, out _, out _));
        Assert.Equal(["docs"], List(top));
        // Opening a file with the create-options value 1 throws rather than returning a status.
        Assert.Throws<DirectoryNotFoundException>(() => fs.Open("\\docs\\a.txt", 1, 0x120089, out _, out _, out _, out _));
    }

    [Fact]
    public void ConcurrentRequestsOnOneHandleKeepTheirOffsets()
    {
        Assert.Equal(0, fs.Create("\\n.txt", 0, 0x120116, 0, null!, 0, out _, out var file, out _, out _));
        // 100,000 writes of 8 bytes at offset i × 8 share one handle, and each read must return
        // its own record, so concurrent offsets on one handle must not interfere.
        Parallel.For(0, 100000, i => Write(file, $"{i:D7};", (ulong)i * 8));
        Parallel.For(0, 100000, i => Assert.Equal($"{i:D7};", Read(file, (ulong)i * 8, 8)));
        fs.Close(null!, file);
    }

    [Fact]
    public void RenameAndDeleteFollowTheRequest()
    {
        Directory.CreateDirectory(Path.Combine(root, "d"));
        File.WriteAllText(Path.Combine(root, "d", "x.txt"), "x");
        File.WriteAllText(Path.Combine(root, "y.txt"), "y");
        Assert.Equal(0, fs.Open("\\d", 0, 0x10000, out _, out var directory, out _, out _));
        // A non-empty directory cannot be deleted. Renaming onto an existing file fails without
        // the replace flag, and with it the target is overwritten.
        Assert.Equal(unchecked((int)0xC0000101), fs.CanDelete(null!, directory, "\\d"));
        Assert.Equal(unchecked((int)0xC0000035), fs.Rename(null!, null!, "\\y.txt", "\\d\\x.txt", false));
        Assert.Equal(0, fs.Rename(null!, null!, "\\y.txt", "\\d\\x.txt", true));
        Assert.Equal("y", File.ReadAllText(Path.Combine(root, "d", "x.txt")));
        Assert.Equal(0, fs.Open("\\d\\x.txt", 0, 0x10000, out _, out var file, out _, out _));
        // Cleanup with CleanupDelete removes the file. That empties the directory, so CanDelete
        // then returns 0, and the directory's own cleanup removes it.
        fs.Cleanup(null!, file, "\\d\\x.txt", Fsp.FileSystemBase.CleanupDelete);
        Assert.False(File.Exists(Path.Combine(root, "d", "x.txt")));
        Assert.Equal(0, fs.CanDelete(null!, directory, "\\d"));
        fs.Cleanup(null!, directory, "\\d", Fsp.FileSystemBase.CleanupDelete);
        Assert.False(Directory.Exists(Path.Combine(root, "d")));
    }
}
