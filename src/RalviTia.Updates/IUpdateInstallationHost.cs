/*
 * Seam for installer side effects: confirming an optional update, waiting cancellably, and
 * launching a path with its installed directory and arguments.
 */
namespace RalviTia.Updates;

internal interface IUpdateInstallationHost
{
    bool ConfirmOptional(System.Windows.Forms.IWin32Window owner, UpdateCandidate candidate);
    Task Delay(TimeSpan duration, CancellationToken token);
    Task LaunchAsync(string path, string installedDirectory,
        IReadOnlyList<string> arguments, CancellationToken token);
}
