using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Principal;
using RalviTia.Crypto;
using RalviTia.VirtualDisks;

namespace RalviTia.Admin;

internal static class WindowsDetachedImageUpgrade
{
    private sealed class Lease(FileStream image, IDisposable parents) : IDisposable
    {
        public void Dispose() { image.Dispose(); parents.Dispose(); }
    }
}
