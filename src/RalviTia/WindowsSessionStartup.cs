/*
 * Records, per Windows session, that the tray panel should not start again. Suppress writes a flag
 * file named after the session number and holding that session's logon time. IsSuppressed honours
 * the flag only while that logon time still matches, and Resume deletes the flag.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RalviTia;

// A panel closed with the master password stays closed in its Windows session
// until the user opens it again or repairs the automatic start, or that logon ends.
internal static class WindowsSessionStartup
{
    /// <summary>
    /// This machine-wide folder is shared by all users, so the flags are told apart by session
    /// number.
    /// </summary>
    private static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalviTiaWinFsp");

    public static int CurrentSession
    {
        get { using var process = Process.GetCurrentProcess(); return process.SessionId; }
    }

    /// <summary>
    /// Session 2, for example, maps to tray-suppressed-2.flag.
    /// </summary>
    private static string SuppressionFile(int session) => Path.Combine(DataDirectory, $"tray-suppressed-{session}.flag");

    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQuerySessionInformationW(IntPtr server, int session, int infoClass, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memory);

    // When the session's user logged on (WTSSessionInfo, WTSINFOW.LogonTime): the flag names that logon.
    private static string Logon(int session)
    {
        if (!WTSQuerySessionInformationW(IntPtr.Zero, session, 24, out var info, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try { return Marshal.ReadInt64(info, 200).ToString(); }
        finally { WTSFreeMemory(info); }
    }

    /// <summary>
    /// A flag left by an earlier logon that reused the same session number holds a different time
    /// and is ignored. A failed session query throws rather than returning false.
    /// </summary>
    public static bool IsSuppressed(int session)
        => File.Exists(SuppressionFile(session)) && File.ReadAllText(SuppressionFile(session)) == Logon(session);

    public static void Suppress(int session) => File.WriteAllText(SuppressionFile(session), Logon(session));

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
        // Takes the executable from the command line: a quoted path up to its closing quote, or
        // else everything through the first ".exe". "C:\A\s.exe" -x yields C:\A\s.exe. An unquoted
        // line without .exe gives end 3, and a missing closing quote gives -1; both produce an
        // empty name that never matches.
        int end = command.StartsWith("\"") ? command.IndexOf('"', 1) : command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
        string executable = command.StartsWith("\"") ? (end > 0 ? command.Substring(1, end - 1) : "") : (end >= 4 ? command.Substring(0, end) : "");
        return executable.Length > 0 && string.Equals(executable, serviceExecutable, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All four conditions must hold, and Automatic already requires Installed.
    /// </summary>
    public bool Healthy(string serviceExecutable) => Automatic && OwnSystemService && Running && PathMatches(serviceExecutable);
}
