using Microsoft.Win32;

namespace RalviTia;

internal sealed record ProtectionPathRule(string Path, string Source, ProtectionPathRuleKind Kind);

internal static class ProtectionPathPolicy
{
    // A local absolute folder path in one canonical form: C:\Pasta\Sub.
    public static string NormalizeInput(string path)
    {
        string value = path.Trim().Trim('"').Replace('/', '\\');
        // The search for ':' starts at index 2, so only the drive colon is allowed. Control
        // characters and the wildcard and quote characters are rejected.
        if (value.Length < 3 || !char.IsAsciiLetter(value[0]) || value[1] != ':' || value[2] != '\\' ||
            value.IndexOf(':', 2) >= 0 || value.Any(c => c < ' ' || "*?\"<>|".Contains(c)))
            throw new ArgumentException("Informe o caminho completo de uma pasta local, como C:\\Pasta.");
        // Empty segments are dropped, so "c:/Dados//Sub/" becomes "C:\Dados\Sub".
        var parts = value[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Windows strips trailing dots and spaces, so such a name could reach a different folder
        // from the one checked here.
        if (parts.Any(x => x is "." or ".." || x.EndsWith('.') || x.EndsWith(' ')))
            throw new ArgumentException("O caminho não pode conter . ou .. nem nomes terminados em ponto ou espaço.");
        string result = char.ToUpperInvariant(value[0]) + ":\\" + string.Join("\\", parts);
        // The limit applies to the canonical form, after quotes, separators and the drive letter
        // are normalised.
        if (result.Length > 240) throw new PathTooLongException("O caminho da pasta é longo demais.");
        return result;
    }
}

// Folders the service refuses to protect: system trees, the containers that
// hold the user's profile, RalviTia's reserved areas and folders synchronised
// with cloud clients. A cloud configuration that cannot be read asks the user
// to accept the risk (CloudRiskPolicy).
internal static partial class WindowsProtectionSafety
{
    public static string Check(string path)
    {
        string root = ProtectionPathPolicy.NormalizeInput(path);
        // A null SID makes Rules read the profile and registry of the user running this process.
        using (new CloudDiscoveryNotes()) Refuse(root, Rules(null));
        return root;
    }

    internal static void Refuse(string path, IEnumerable<ProtectionPathRule> rules)
    {
        // "C:\" is three characters, the shortest canonical path, so any drive root stops here
        // before the rules are consulted.
        if (path.Length <= 3) throw new UnauthorizedAccessException("A raiz de um disco não pode ser protegida.");
        foreach (var rule in rules)
        {
            bool same = path.Equals(rule.Path, StringComparison.OrdinalIgnoreCase);
            // The trailing separator keeps "C:\Dado" from matching as a prefix of "C:\Dados".
            bool contains = rule.Path.StartsWith(path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            bool inside = path.StartsWith(rule.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            // Cloud trees refuse the folder itself, any ancestor and any descendant.
            if (rule.Kind == ProtectionPathRuleKind.CloudTree && (same || contains || inside))
                throw new UnauthorizedAccessException(CloudProtectionPaths.Message + " (" + rule.Source + ": " + rule.Path + ")");
            // Other rules refuse the folder itself and any ancestor. Descendants are refused only
            // under EssentialTree, so a subfolder of Documents is allowed but Documents and the
            // profile are not.
            if (same || contains || (inside && rule.Kind == ProtectionPathRuleKind.EssentialTree))
                throw new UnauthorizedAccessException("Essa pasta é usada pelo Windows ou contém pastas do sistema e não pode ser protegida: " + rule.Path + ".");
        }
        // Every existing folder from the path up to, but not including, the drive root is scanned
        // for a cloud marker among its direct entries.
        for (string? directory = path; directory is not null && directory.Length > 3; directory = Path.GetDirectoryName(directory))
            if (Directory.Exists(directory) && new DirectoryInfo(directory).EnumerateFileSystemInfos()
                    .Any(x => CloudProtectionPaths.Marker(x.Name, (x.Attributes & FileAttributes.Directory) != 0)))
                throw new UnauthorizedAccessException(CloudProtectionPaths.Message + " (" + directory + ")");
    }

    private static List<ProtectionPathRule> Rules(string? callerSid)
    {
        var rules = new List<ProtectionPathRule>();
        void Add(string? path, string source, ProtectionPathRuleKind kind)
        {
            // Paths that Normalize rejects produce no rule.
            if (CloudProtectionPaths.Normalize(path) is { } normalized) rules.Add(new(normalized, source, kind));
        }
        foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                     Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData })
            Add(Environment.GetFolderPath(folder), "Windows", ProtectionPathRuleKind.EssentialTree);
        Add(AppContext.BaseDirectory, "RalviTia", ProtectionPathRuleKind.EssentialTree);
        // For another user, the profile path comes from ProfileList under that SID.
        string? profile = callerSid is null
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + callerSid)?.GetValue("ProfileImagePath") as string;
        // Without a profile path, only system and install-folder rules apply, and no cloud
        // configuration is read.
        if (string.IsNullOrEmpty(profile)) return rules;
        Add(Path.GetDirectoryName(profile), "Windows", ProtectionPathRuleKind.StandardContainer);
        Add(profile, "Windows", ProtectionPathRuleKind.StandardContainer);
        // AppData is essential, so nothing inside it may be protected.
        Add(Path.Combine(profile, "AppData"), "Windows", ProtectionPathRuleKind.EssentialTree);
        foreach (var name in new[] { "Desktop", "Documents", "Downloads", "Music", "Pictures", "Videos" })
            Add(Path.Combine(profile, name), "Windows", ProtectionPathRuleKind.StandardContainer);
        // For another user, the HKEY_USERS hive under the SID is read instead of
        // HKEY_CURRENT_USER.
        using var user = callerSid is null ? Registry.CurrentUser.OpenSubKey("Software") : Registry.Users.OpenSubKey(callerSid + @"\Software");
        CloudProtectionPaths.TryReadConfiguration(() =>
        {
            using var accounts = user?.OpenSubKey(@"Microsoft\OneDrive\Accounts");
            foreach (var name in accounts?.GetSubKeyNames() ?? [])
            {
                using var account = accounts!.OpenSubKey(name);
                if (account?.GetValue("UserFolder") is string folder) rules.Add(CloudProtectionPaths.Rule(folder, "OneDrive"));
            }
        });
        CloudProtectionPaths.TryReadConfiguration(() =>
        {
            // Both the Local and the Roaming Dropbox configuration files are read when present.
            foreach (var file in new[] { Path.Combine(profile, @"AppData\Local\Dropbox\info.json"), Path.Combine(profile, @"AppData\Roaming\Dropbox\info.json") })
                if (File.Exists(file))
                    foreach (var folder in CloudProtectionPaths.Dropbox(JsonFiles.ReadText(file))) Add(folder, "Dropbox", ProtectionPathRuleKind.CloudTree);
        });
        CloudProtectionPaths.TryReadConfiguration(() =>
        {
            string file = Path.Combine(profile, @"AppData\Roaming\Nextcloud\nextcloud.cfg");
            if (File.Exists(file))
                foreach (var folder in CloudProtectionPaths.Nextcloud(JsonFiles.ReadText(file))) Add(folder, "Nextcloud", ProtectionPathRuleKind.CloudTree);
        });
        return rules;
    }
}
