/*
 * Declares startup-repair operations: reading a service snapshot, creating or configuring
 * automatic start, clearing session suppression, starting, and waiting until running.
 */
using Microsoft.Win32;

namespace RalviTia;

internal interface IStartupRepairHost
{
    string ServiceExecutable { get; }
    bool UpgradePending { get; }
    bool ComponentsPresent { get; }
    StartupServiceSnapshot Read();
    void CreateAutomatic();
    void ConfigureAutomatic();
    void ClearSessionSuppression();
    void Start();
    void WaitUntilRunning();
}
