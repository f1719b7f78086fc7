/*
 * Declares path rule kinds and a disposable lease exposing a path that can be checked for change.
 */
namespace RalviTia;

internal enum ProtectionPathRuleKind
{
    EssentialTree,
    StandardContainer,
    CloudTree
}

internal interface IProtectionSourceLease : IDisposable
{
    string Path { get; }
    void VerifyUnchanged();
}
