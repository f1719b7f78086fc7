/*
 * Turns the configuration of cloud sync clients into normalized local folder paths that protection
 * is blocked for. Dropbox reads JSON and Nextcloud reads INI text; both throw
 * CloudInspectionException when the data can't be understood, rather than return an incomplete
 * list. TryReadConfiguration wraps a read and records an unavailable client in the current
 * CloudDiscoveryNotes scope. Marker names the file and folder names that identify a synchronized
 * tree from inside it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace RalviTia;

internal sealed class CloudInspectionException(string message) : IOException(message);

internal static class CloudProtectionPaths
{
    public const string Message = "Pastas sincronizadas com serviços de nuvem ainda não são suportadas pelo RalviTia. Escolha uma pasta fora da área de sincronização. O bloqueio inclui subpastas, pastas que as contenham e a opção sem criptografia.";

    public static CloudInspectionException Unavailable(string provider) =>
        new("Não foi possível ler a configuração de sincronização do " + provider + ".");

    /// <summary>
    /// Strips spaces, quotes and a trailing mix of slashes into backslash form. Network paths give
    /// null and are left out. A bare drive root such as c:/ becomes C:\, and every other path goes
    /// to ProtectionPathPolicy.NormalizeInput.
    /// </summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var full = value.Trim().Trim('"').Replace('/', '\\');
        if (full.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        if (full.Length == 3 && char.IsAsciiLetter(full[0]) && full[1] == ':' && full[2] == '\\')
        {
            var drive = char.ToUpperInvariant(full[0]);
            return $"{drive}:\\";
        }
        return ProtectionPathPolicy.NormalizeInput(full);
    }

    /// <summary>
    /// A path that normalizes to null is an error here, not a skipped entry.
    /// </summary>
    public static ProtectionPathRule Rule(string? path, string provider) =>
        new(Normalize(path) ?? throw Unavailable(provider), provider,
            ProtectionPathRuleKind.CloudTree);

    public static IReadOnlyList<string> Dropbox(string json)
    {
        try
        {
            // The depth limit of 16 makes deeply nested input fail as a JsonException, which
            // becomes Unavailable.
            using var document = JsonDocument.Parse(json, new() { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw Unavailable("Dropbox");
            var result = new List<string>();
            foreach (var account in document.RootElement.EnumerateObject())
            {
                // Every top-level property must be an object with a non-blank string path,
                // otherwise the whole file is rejected. Network paths pass this check but are then
                // dropped by Normalize.
                if (account.Value.ValueKind != JsonValueKind.Object
                    || !account.Value.TryGetProperty("path", out var pathValue)
                    || pathValue.ValueKind != JsonValueKind.String)
                    throw Unavailable("Dropbox");
                if (string.IsNullOrWhiteSpace(pathValue.GetString()))
                    throw Unavailable("Dropbox");
                var path = Normalize(pathValue.GetString());
                if (path != null) result.Add(path);
            }
            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException)
        { throw Unavailable("Dropbox"); }
    }

    public static IReadOnlyList<string> Nextcloud(string ini)
    {
        try
        {
            string section = "";
            bool remotes = false;
            var result = new List<string>();
            // Splitting on line feeds leaves a carriage return at the end of each line, and Trim
            // removes it. A byte order mark on the first line is also removed.
            foreach (var raw in ini.Split('\n'))
            {
                var line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line[0] is ';' or '#') continue;
                if (line[0] == '[' && line[^1] == ']') { section = line[1..^1]; continue; }
                var equals = line.IndexOf('=');
                if (equals < 0) continue;
                // Key slashes become backslashes, so 0/Folders/1/localPath is matched as
                // 0\Folders\1\localPath.
                var key = line[..equals].Trim().Replace('/', '\\');
                var value = line[(equals + 1)..].Trim();
                // Only keys under Accounts or Folders sections are looked at. All others are
                // ignored.
                bool accountsSection = section.Equals("Accounts", StringComparison.OrdinalIgnoreCase)
                    || section.Equals("Folders", StringComparison.OrdinalIgnoreCase)
                    || section.StartsWith("Accounts/", StringComparison.OrdinalIgnoreCase)
                    || section.StartsWith("Folders/", StringComparison.OrdinalIgnoreCase);
                if (!accountsSection) continue;
                if (key.EndsWith(@"\url", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    remotes = true;
                if (!key.Equals("localPath", StringComparison.OrdinalIgnoreCase)
                    && !key.EndsWith(@"\localPath", StringComparison.OrdinalIgnoreCase))
                    continue;
                var path = Normalize(QtString(value));
                if (path != null) result.Add(path);
            }
            // An account URL without any local path means the configuration
            // was not understood; fail rather than report no synchronized folder.
            if (remotes && result.Count == 0) throw Unavailable("Nextcloud");
            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch (ArgumentException) { throw Unavailable("Nextcloud"); }
    }

    /// <summary>
    /// Decodes one INI value. A value opening with a quote must close with one, so a lone quote is
    /// rejected. Only \", \\ and \x followed by one to four hex digits are accepted as escapes; for
    /// example \x00e9 gives é. A trailing backslash or any other escape throws.
    /// </summary>
    private static string QtString(string value)
    {
        if (value.StartsWith('"'))
        {
            if (!value.EndsWith('"') || value.Length < 2) throw Unavailable("Nextcloud");
            value = value[1..^1];
        }
        var result = new StringBuilder();
        for (int index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (character != '\\') { result.Append(character); continue; }
            if (++index >= value.Length) throw Unavailable("Nextcloud");
            character = value[index];
            if (character is '"' or '\\') result.Append(character);
            else if (character == 'x')
            {
                int start = ++index, limit = index + 4;
                while (index < value.Length && index < limit && Uri.IsHexDigit(value[index])) index++;
                if (index == start) throw Unavailable("Nextcloud");
                result.Append((char)int.Parse(value[start..index], NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture));
                // Steps back one place, because the for loop moves past the last hex digit again.
                index--;
            }
            else throw Unavailable("Nextcloud");
        }
        return result.ToString();
    }

    /// <summary>
    /// For a folder, true only for .dropbox.cache. For a file, true for .dropbox or any name that
    /// starts with .sync_ and ends with .db.
    /// </summary>
    public static bool Marker(string name, bool directory) =>
        directory
            ? name.Equals(".dropbox.cache", StringComparison.OrdinalIgnoreCase)
            : name.Equals(".dropbox", StringComparison.OrdinalIgnoreCase)
                || name.Equals(".sync_journal.db", StringComparison.OrdinalIgnoreCase)
                || (name.StartsWith(".sync_", StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(".db", StringComparison.OrdinalIgnoreCase));

    public static bool TryReadConfiguration(Action read)
    {
        try
        {
            // CloudInspectionException is an IOException, so an Unavailable thrown inside the
            // delegate is also caught here and recorded as a note.
            read();
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or System.Security.SecurityException or ArgumentException or Win32Exception)
        {
            CloudDiscoveryNotes.Mark("configuração de cliente de nuvem indisponível");
            return false;
        }
    }
}
