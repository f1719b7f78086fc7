/*
 * Splits a path into a base name and an optional alternate data stream name. Forms accepted are
 * "name", "name:stream" and "name:stream:$DATA". Forward slashes are first turned into
 * backslashes, and the base name is passed to VaultStore.Parts.
 */
namespace RalviTia.Crypto;

internal sealed record NamedDataPath(string BaseName, string? StreamName)
{
    public static NamedDataPath Parse(string path)
    {
        path = path.Replace('/', '\\');
        int separator = path.IndexOf(':');
        if (separator < 0)
        {
            VaultStore.Parts(path);
            return new NamedDataPath(path, null);
        }
        // A colon before the last backslash is refused. For example, "C:\x" has its colon at index
        // 1 and its last backslash at index 2, so it throws.
        if (separator < path.LastIndexOf('\\')) throw new UnauthorizedAccessException("Caminho de fluxo inválido.");
        string baseName = path[..separator];
        VaultStore.Parts(baseName);
        string streamName = path[(separator + 1)..];
        int typeSeparator = streamName.IndexOf(':');
        if (typeSeparator >= 0)
        {
            if (!string.Equals(streamName[typeSeparator..], ":$DATA", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Tipo de fluxo inválido.");
            streamName = streamName[..typeSeparator];
            // "file::$DATA" names the default stream, so it yields a null stream name.
            if (streamName.Length == 0) return new NamedDataPath(baseName, null);
        }
        if (streamName.Length == 0 || streamName.Length > 255 || streamName.Any(x => x < ' ' || "<>:\"|?*\\/".Contains(x)))
            throw new UnauthorizedAccessException("Nome de fluxo inválido.");
        return new NamedDataPath(baseName, streamName);
    }
}
