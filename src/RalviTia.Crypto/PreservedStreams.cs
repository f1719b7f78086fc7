/*
 * Limits extra file streams to two known names, each at most 64 KiB, and provides validation,
 * copying, comparison and wiping for such sets. Names are compared case-insensitively throughout.
 * Every operation except Clear validates its inputs first, so invalid sets throw
 * InvalidDataException instead of comparing unequal.
 */
using System.Security.Cryptography;

namespace RalviTia.Crypto;

internal static class PreservedStreams
{
    public const string DropboxName = "com.dropbox.attrs";
    public const string ZoneName = "Zone.Identifier";
    public const int MaxBytes = 64 * 1024;

    public static bool KnownName(string name)
        => string.Equals(name, DropboxName, StringComparison.OrdinalIgnoreCase)
           || string.Equals(name, ZoneName, StringComparison.OrdinalIgnoreCase);

    public static bool Supported(string name, long length)
        => KnownName(name) && length is >= 0 and <= MaxBytes;

    public static void Validate(IReadOnlyDictionary<string, byte[]> streams)
    {
        // The rules are: at most two entries, no names that differ only in case, no null values,
        // and only known names within the size limit.
        if (streams == null || streams.Count > 2 || streams.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != streams.Count ||
            streams.Any(x => x.Value == null || !Supported(x.Key, x.Value.Length)))
            throw new InvalidDataException("Metadados adicionais inválidos ou não suportados.");
    }

    public static Dictionary<string, byte[]> Copy(IReadOnlyDictionary<string, byte[]> streams)
    {
        Validate(streams);
        // Each array is cloned, so clearing or changing the copy leaves the source untouched.
        return streams.ToDictionary(x => x.Key, x => (byte[])x.Value.Clone(), StringComparer.OrdinalIgnoreCase);
    }

    public static bool Equal(IReadOnlyDictionary<string, byte[]> a, IReadOnlyDictionary<string, byte[]> b)
    {
        Validate(a);
        Validate(b);
        // Equal counts plus a match for every entry of a is enough, because duplicate names are
        // already rejected. FixedTimeEquals returns false when lengths differ.
        return a.Count == b.Count && a.All(x => b.Any(y => string.Equals(x.Key, y.Key, StringComparison.OrdinalIgnoreCase)
            && CryptographicOperations.FixedTimeEquals(x.Value, y.Value)));
    }

    public static void Clear(IReadOnlyDictionary<string, byte[]> streams)
    {
        foreach (var bytes in streams.Values) CryptographicOperations.ZeroMemory(bytes);
    }

    public static bool UnchangedSubset(IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyDictionary<string, byte[]> remaining)
    {
        Validate(expected);
        Validate(remaining);
        // Each remaining stream must equal its expected counterpart. An empty remaining set
        // returns true.
        return remaining.All(x => expected.Any(y => string.Equals(x.Key, y.Key, StringComparison.OrdinalIgnoreCase)
            && CryptographicOperations.FixedTimeEquals(x.Value, y.Value)));
    }
}
