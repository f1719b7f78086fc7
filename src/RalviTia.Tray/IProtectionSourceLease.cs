/*
 * Disposable hold on a source path with a check that it is unchanged.
 */
namespace RalviTia;

internal interface IProtectionSourceLease : IDisposable
{
    string Path { get; }
    void VerifyUnchanged();
}
