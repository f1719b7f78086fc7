/*
 * Lists, checks, copies and rewrites the named alternate data streams of a file through the Win32
 * stream enumeration API, and PreservedStreams decides which names and sizes pass. Streams is the
 * shared enumerator behind Validate and Read. Restore writes a map back, and Delete removes one
 * stream through the path:name syntax.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using RalviTia.Crypto;

namespace RalviTia.Admin;

// Alternate data streams of NTFS files. Only the streams the vault preserves
// (PreservedStreams) are accepted; any other stream stops the conversion.
internal sealed class NtfsStreams : IPreservedStreamAccess
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstStreamW(string path, int level, out StreamData data, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextStreamW(IntPtr find, out StreamData data);
    [DllImport("kernel32.dll")] private static extern bool FindClose(IntPtr find);

    public NtfsStreams(int vaultFormat)
    {
        // Only checks that the format lies between 1 and VaultHeader.LatestFormat. The value is
        // not kept.
        if (vaultFormat is < 1 or > VaultHeader.LatestFormat) throw new InvalidDataException("Formato do cofre não reconhecido.");
    }

    /// <summary>
    /// Running total of stream bytes over every Validate call on this instance. The checked
    /// addition throws on overflow.
    /// </summary>
    public long ValidatedBytes { get; private set; }

    public void Validate(string path, CancellationToken token)
    {
        foreach (var (name, length) in Streams(path))
        {
            token.ThrowIfCancellationRequested();
            if (!PreservedStreams.Supported(name, length))
                throw new IOException("O arquivo ou subpasta tem um fluxo NTFS adicional não suportado (" + name + ") e não foi convertido: " + path);
            ValidatedBytes = checked(ValidatedBytes + length);
        }
    }

    public Dictionary<string, byte[]> Read(string path, CancellationToken token)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, length) in Streams(path))
        {
            token.ThrowIfCancellationRequested();
            if (!PreservedStreams.Supported(name, length))
                throw new IOException("Fluxo NTFS não suportado (" + name + "): " + path);
            // The path:name form opens the named stream itself, so each value holds only that
            // stream's bytes.
            result[name] = File.ReadAllBytes(path + ":" + name);
        }
        // Each stream has already passed on its own; this checks the whole set once more.
        PreservedStreams.Validate(result);
        return result;
    }

    public void Restore(string path, IReadOnlyDictionary<string, byte[]> expected, CancellationToken token)
    {
        // The check runs before any write, so an invalid set writes no stream. Streams that are on
        // the file but absent from expected are left alone.
        PreservedStreams.Validate(expected);
        foreach (var stream in expected)
        {
            token.ThrowIfCancellationRequested();
            // FileMode.Create truncates an existing stream, and Flush(true) pushes each stream to
            // disk before the next one is written.
            using var file = new FileStream(path + ":" + stream.Key, FileMode.Create, FileAccess.Write, FileShare.None);
            file.Write(stream.Value);
            file.Flush(true);
        }
    }

    public void Delete(string path, string name, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!PreservedStreams.KnownName(name)) throw new NotSupportedException("Esse fluxo NTFS não é suportado.");
        File.Delete(path + ":" + name);
    }

    private static List<(string Name, long Length)> Streams(string path)
    {
        var result = new List<(string, long)>();
        var find = FindFirstStreamW(path, 0, out var data, 0);
        // On failure, code 38 yields an empty list and any other code throws with the path in the
        // message.
        if (find == new IntPtr(-1))
        {
            int error = Marshal.GetLastWin32Error();
            return error == 38 ? result : throw new Win32Exception(error, "Não foi possível listar os fluxos NTFS de " + path);
        }
        try
        {
            do
            {
                // Names come as ":name:$DATA"; the unnamed "::$DATA" is the file's content.
                string[] parts = data.Name.Split(':');
                if (parts.Length != 3 || parts[2] != "$DATA") throw new IOException("Fluxo NTFS inesperado: " + path);
                // For ":meta:$DATA" the split gives "", "meta" and "$DATA". An empty middle part
                // marks the unnamed stream, which is skipped.
                if (parts[1].Length > 0) result.Add((parts[1], data.Size));
            }
            while (FindNextStreamW(find, out data));
            // The loop ends when FindNextStreamW fails. Only code 38 counts as a normal end, and
            // FindClose runs either way.
            int error = Marshal.GetLastWin32Error();
            if (error != 38) throw new Win32Exception(error);
        }
        finally { FindClose(find); }
        return result;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StreamData
    {
        public long Size;
        /// <summary>
        /// An inline fixed-size buffer keeps the struct in the native layout, so the name is
        /// marshalled in place.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)] public string Name;
    }
}
