/*
 * Decides whether the tray panel should start in each interactive session, and starts it there as
 * that session's user. GetActiveSessionIds lists sessions through the Terminal Services API.
 * StartsWithWindows and StartProcessInSession each get the session's user token through UserToken.
 * The first uses it to find the user's profile and read the StartWithWindows preference; the
 * second builds the user's environment block and launches the executable with --background.
 * TrayStartupPolicy combines that preference with the user's suppression and a pending password
 * request.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace RalviTia.Service;

internal static class TrayStartupPolicy
{
    // A pending password request opens the panel even when it does not start
    // with Windows; a panel closed with the master password stays closed.
    public static bool ShouldLaunch(bool startsWithWindows, bool suppressedByUser, bool pendingPassword)
        => !suppressedByUser && (startsWithWindows || pendingPassword);
}

// Starts the panel in the interactive sessions, as the user logged on there.
internal static class SessionLauncher
{
    // The panel keeps its preferences (UserInterfacePreferences) in this file of the user's local data.
    private const string PreferencesFile = @"AppData\Local\RalviTiaWinFsp\interface.json";

    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memory);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(int session, out SafeFileHandle token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(SafeFileHandle token, uint access, IntPtr attributes, int level, int type, out SafeFileHandle duplicate);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeFileHandle token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetUserProfileDirectoryW(SafeFileHandle token, StringBuilder? path, ref int size);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(SafeFileHandle token, string application, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation information);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    public static IEnumerable<int> GetActiveSessionIds()
    {
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var sessions, out int count)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            int size = Marshal.SizeOf<SessionInfo>();
            // Reads count consecutive SessionInfo structs from the native array by offset, keeping
            // those whose State is zero and whose id is above zero. ToList runs the query here,
            // before the finally frees the array; a lazy query returned instead would read freed
            // memory.
            return Enumerable.Range(0, count).Select(i => Marshal.PtrToStructure<SessionInfo>(sessions + i * size))
                .Where(x => x.State == 0 && x.SessionId > 0).Select(x => x.SessionId).ToList();
        }
        finally { WTSFreeMemory(sessions); }
    }

    public static bool StartsWithWindows(int session)
    {
        using var token = UserToken(session);
        int size = 0;
        // This first call has no buffer, so it only reports the needed size in characters,
        // terminator included; its failure is expected and ignored. The second call fills a buffer
        // of that size.
        GetUserProfileDirectoryW(token, null, ref size);
        var profile = new StringBuilder(size);
        if (!GetUserProfileDirectoryW(token, profile, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
        string file = Path.Combine(profile.ToString(), PreferencesFile);
        // No preferences file means the user never turned the option off, so the panel starts.
        if (!File.Exists(file)) return true;
        try
        {
            using var document = JsonDocument.Parse(JsonFiles.ReadText(file));
            // Only an explicit false disables starting. A missing property, any other value kind
            // such as true or a string, and unparsable JSON all count as enabled.
            return !document.RootElement.TryGetProperty("StartWithWindows", out var value) || value.ValueKind != JsonValueKind.False;
        }
        catch (JsonException) { return true; }
    }

    public static void StartProcessInSession(int session, string executable)
    {
        using var token = UserToken(session);
        // With inherit false the block is built from the user's own variables rather than from the
        // service's environment.
        if (!CreateEnvironmentBlock(out var environment, token, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // winsta0\default is the interactive window station and desktop, so the panel's
            // windows appear to the logged-on user.
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            // The command line goes in a mutable StringBuilder because the Unicode function may
            // write to that buffer. The executable is quoted so a path with spaces stays one
            // argument, and its folder becomes the working directory.
            if (!CreateProcessAsUserW(token, executable, new StringBuilder("\"" + executable + "\" --background"), IntPtr.Zero, IntPtr.Zero, false,
                    0x00000400u, environment, Path.GetDirectoryName(executable)!, ref startup, out var information))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The launcher does not wait for the process, so both returned handles are closed at
            // once; the process keeps running.
            CloseHandle(information.Thread);
            CloseHandle(information.Process);
        }
        finally { DestroyEnvironmentBlock(environment); }
    }

    private static SafeFileHandle UserToken(int session)
    {
        if (!WTSQueryUserToken(session, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // The token from WTSQueryUserToken is released once duplicated; the caller owns the
        // returned duplicate and must dispose it.
        using (token)
        {
            if (!DuplicateTokenEx(token, 0x02000000u, IntPtr.Zero, 2, 1, out var primary)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return primary;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SessionInfo { public int SessionId; public IntPtr WinStationName; public int State; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public IntPtr Process, Thread; public int ProcessId, ThreadId; }
}
