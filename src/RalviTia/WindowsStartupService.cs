/*
 * Talks to the Service Control Manager through advapi32 about the RalviTiaWinFsp service. Read
 * turns the service's configuration and status into a StartupServiceSnapshot. CreateAutomatic,
 * ConfigureAutomatic and Start change the service, with WithService opening and closing the
 * handles around each change. WaitUntilRunning polls Read until the service runs. The install
 * directory locates the executables, and the session is used only to clear that session's tray
 * suppression.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace RalviTia;

// The RalviTiaWinFsp service as the Service Control Manager holds it: read by
// the panel to check the automatic start, repaired by RalviTia.Admin.exe.
internal sealed class WindowsStartupService : IStartupRepairHost
{
    private const string Name = "RalviTiaWinFsp";
    private readonly string installDirectory;
    private readonly int session;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenService(IntPtr scm, string name, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateService(IntPtr scm, string name, string display, uint access, uint type, uint start, uint error, string path,
        string? group, IntPtr tag, string? dependencies, string? account, string? password);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error, string path, string? group, IntPtr tag,
        string? dependencies, string? account, string? password, string? display);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceConfigW(IntPtr service, IntPtr configuration, uint size, out uint required);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool StartService(IntPtr service, int count, IntPtr arguments);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);

    public WindowsStartupService(string installDirectory, int session)
    {
        this.installDirectory = installDirectory;
        this.session = session;
    }

    public string ServiceExecutable => Path.Combine(installDirectory, "RalviTia.Service.exe");

    public bool UpgradePending => File.Exists(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalviTiaWinFsp", "upgrade-pending.json"));

    /// <summary>
    /// True only when all three executables exist in the install directory.
    /// </summary>
    public bool ComponentsPresent => new[] { "RalviTia.Service.exe", "RalviTia.Admin.exe", "RalviTia.Tray.exe" }
        .All(name => File.Exists(Path.Combine(installDirectory, name)));

    public StartupServiceSnapshot Read()
    {
        var scm = Manager(1u);
        try
        {
            // Both query-config and query-status access are needed, one for each query below.
            var service = OpenService(scm, Name, 0x0001u | 0x0004u);
            if (service == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                // Error 1060 means the service does not exist. It becomes a snapshot with
                // Installed false instead of an exception.
                return error == 1060 ? new StartupServiceSnapshot { StateDescription = "não instalado" } : throw new Win32Exception(error);
            }
            try
            {
                // This first call is expected to fail; it only reports the buffer size needed. A
                // size of 0 or over 64 KiB is refused before allocating.
                QueryServiceConfigW(service, IntPtr.Zero, 0, out uint required);
                if (required == 0 || required > 65536) throw new IOException("Configuração do serviço inválida.");
                var buffer = Marshal.AllocHGlobal((int)required);
                try
                {
                    if (!QueryServiceConfigW(service, buffer, required, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // The string pointers in the structure point into this same buffer, so all of
                    // them are read before the buffer is freed.
                    var configuration = (ServiceConfiguration)Marshal.PtrToStructure(buffer, typeof(ServiceConfiguration))!;
                    if (!QueryServiceStatus(service, out var status)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    string account = Marshal.PtrToStringUni(configuration.Account) ?? "";
                    return new StartupServiceSnapshot
                    {
                        Installed = true,
                        StartType = configuration.StartType,
                        OwnSystemService = configuration.Type == 0x10u && account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase),
                        Running = status.State == 4u,
                        LastError = (int)status.Exit,
                        BinaryPath = Environment.ExpandEnvironmentVariables(Marshal.PtrToStringUni(configuration.BinaryPath) ?? ""),
                        StateDescription = status.State switch
                        {
                            1u => "parado", 2u => "iniciando", 3u => "parando", 4u => "em execução", _ => "em transição"
                        }
                    };
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(scm); }
    }

    public void CreateAutomatic()
    {
        var scm = Manager(0x0002u);
        try
        {
            // Sets own-process type, automatic start and normal error control. The executable is
            // quoted so a space in the install directory cannot split the command line, and a null
            // account makes the service run as LocalSystem.
            var service = CreateService(scm, Name, "RalviTia WinFsp", 0xF01FFu, 0x10u, 2u, 1u, "\"" + ServiceExecutable + "\"", null, IntPtr.Zero, null, null, null);
            if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            CloseServiceHandle(service);
        }
        finally { CloseServiceHandle(scm); }
    }

    public void ConfigureAutomatic() => WithService(0x0002u, service =>
    {
        // Rewrites type, start mode, path and account to the values CreateAutomatic uses, leaving
        // group, dependencies and display name unchanged.
        if (!ChangeServiceConfig(service, 0x10u, 2u, 1u, "\"" + ServiceExecutable + "\"", null, IntPtr.Zero, null, "LocalSystem", null, null))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    });

    public void ClearSessionSuppression() => WindowsSessionStartup.Resume(session);

    public void Start() => WithService(0x0010u, service =>
    {
        // Error 1056, service already running, counts as success.
        if (!StartService(service, 0, IntPtr.Zero) && Marshal.GetLastWin32Error() != 1056) throw new Win32Exception(Marshal.GetLastWin32Error());
    });

    public void WaitUntilRunning()
    {
        // Polls every 250 ms for up to 60 seconds, about 240 reads. Each Read opens fresh handles,
        // and its exceptions pass straight through.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!Read().Running)
        {
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("O serviço não iniciou no prazo. Consulte service.log.");
            Thread.Sleep(250);
        }
    }

    private static IntPtr Manager(uint access)
    {
        var scm = OpenSCManager(null, null, access);
        return scm != IntPtr.Zero ? scm : throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// The manager is opened with connect access only, and the requested rights are asked of the
    /// service handle. Both handles are closed even when the action throws.
    /// </summary>
    private static void WithService(uint access, Action<IntPtr> action)
    {
        var scm = Manager(1u);
        try
        {
            var service = OpenService(scm, Name, access);
            if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try { action(service); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>
    /// Field order must follow the native SERVICE_STATUS layout, because QueryServiceStatus fills
    /// it through marshalling.
    /// </summary>
    private struct ServiceStatus { public uint Type, State, Controls, Exit, SpecificExit, Checkpoint, WaitHint; }

    /// <summary>
    /// Mirrors the fixed head of QUERY_SERVICE_CONFIGW: numbers first, then pointers to strings
    /// stored after it in the same buffer.
    /// </summary>
    private struct ServiceConfiguration
    {
        public uint Type, StartType, ErrorControl;
        public IntPtr BinaryPath, LoadOrderGroup;
        public uint TagId;
        public IntPtr Dependencies, Account, DisplayName;
    }
}
