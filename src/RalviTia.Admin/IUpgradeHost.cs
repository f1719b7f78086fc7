/*
 * Declares what an upgrade run needs from its host: installer identity and liveness checks,
 * stopping and verifying earlier programs, state locking, compatibility and executable checks, and
 * reconfiguring and restarting the previous service.
 */
namespace RalviTia.Admin;

internal interface IUpgradeHost
{
    string DataDirectory { get; }
    string TargetDirectory { get; }
    string TargetVersion { get; }
    int InstallerPid { get; }
    long InstallerStarted { get; }
    /// <summary>
    /// Returns the UpgradeTicket type that several members below take as their argument.
    /// </summary>
    UpgradeTicket DescribePrevious();
    bool InstallerAlive(UpgradeTicket ticket);
    void StopService();
    void CloseTrays(UpgradeTicket ticket);
    void VerifyProgramsStopped(UpgradeTicket ticket);
    void WithStateLock(Action action);
    void ValidateCompatibility();
    string BackupMetadata();
    void RelockState();
    void ValidateNewExecutables();
    bool PreviousExecutablesMatch(UpgradeTicket ticket);
    void ConfigurePreviousService(UpgradeTicket ticket);
    void StartPreviousService();
}
