/*
 * Reads a state file whole into memory, after refusing reparse points and anything over
 * MaximumLength. It also offers a UTF-8 text view of the same bytes.
 */
using System.Text;

namespace RalviTia;

// Bounded reads of the state files: links are refused and large files are not loaded.
internal static class JsonFiles
{
    public const int MaximumLength = 8 * 1024 * 1024;

    public static byte[] ReadBytes(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Links não são aceitos: " + path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        if (stream.Length > MaximumLength) throw new InvalidDataException("Arquivo de dados grande demais: " + path);
        var bytes = new byte[stream.Length];
        int read = 0, count;
        while (read < bytes.Length && (count = stream.Read(bytes, read, bytes.Length - read)) > 0) read += count;
        // If the file shrank while it was being read, only the bytes actually read are returned.
        return read == bytes.Length ? bytes : bytes.AsSpan(0, read).ToArray();
    }

    /// <summary>
    /// A leading byte order mark is removed from the decoded text.
    /// </summary>
    public static string ReadText(string path) => Encoding.UTF8.GetString(ReadBytes(path)).TrimStart('\uFEFF');
}
