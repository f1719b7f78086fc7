/*
 * Disposable update feed that checks against an installed version, possibly null, and downloads a
 * candidate with percentage-style progress.
 */
namespace RalviTia.Updates;

internal interface IUpdateSource : IDisposable
{
    Task<UpdateProbe> CheckAsync(Version? installed, CancellationToken token);
    Task<DownloadedUpdate> DownloadAsync(UpdateCandidate candidate,
        IProgress<int>? progress, CancellationToken token);
}
