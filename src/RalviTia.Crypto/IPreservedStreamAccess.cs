/*
 * An internal contract for reading, restoring and deleting named byte payloads at a path, each
 * call cancellable.
 */
using System.Collections.Generic;
using System.Threading;

namespace RalviTia.Crypto;

internal interface IPreservedStreamAccess
{
    Dictionary<string, byte[]> Read(string path, CancellationToken token);
    void Restore(string path, IReadOnlyDictionary<string, byte[]> expected, CancellationToken token);
    void Delete(string path, string name, CancellationToken token);
}
