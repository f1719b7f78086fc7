using System.Diagnostics;

namespace RalviTia;

// A panel closed with the master password stays closed in its Windows session
// until the user opens it again or repairs the automatic start.
internal static class WindowsSessionStartup
{
    private static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalviTiaWinFsp");

    public static int CurrentSession
    {
        get { using var process = Process.GetCurrentProcess(); return process.SessionId; }
    }

    private static string SuppressionFile(int session) => Path.Combine(DataDirectory, $"tray-suppressed-{session}.flag");

    public static bool IsSuppressed(int session) => File.Exists(SuppressionFile(session));

    public static void Suppress(int session) => File.WriteAllText(SuppressionFile(session), DateTimeOffset.UtcNow.ToString("O"));

    public static void Resume(int session) => File.Delete(SuppressionFile(session));
}

// What the Service Control Manager reports about RalviTiaWinFsp.
internal sealed class StartupServiceSnapshot
{
    public bool Installed { get; init; }
    public uint StartType { get; init; }
    public bool Automatic => Installed && StartType == 2u;
    public bool OwnSystemService { get; init; }
    public bool Running { get; init; }
    public int LastError { get; init; }
    public string StateDescription { get; init; } = "";
    public string BinaryPath { get; init; } = "";

    public bool PathMatches(string serviceExecutable)
    {
        string command = BinaryPath.Trim();
        int end = command.StartsWith("\"") ? command.IndexOf('"', 1) : command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
        string executable = command.StartsWith("\"") ? (end > 0 ? command.Substring(1, end - 1) : "") : (end >= 4 ? command.Substring(0, end) : "");
        return executable.Length > 0 && string.Equals(executable, serviceExecutable, StringComparison.OrdinalIgnoreCase);
    }

    public bool Healthy(string serviceExecutable) => Automatic && OwnSystemService && Running && PathMatches(serviceExecutable);
}
