/*
 * Holds a record's image file open for reading, with sharing limited to readers, after confirming
 * its storage identity still matches the record. The image handle and the lease from
 * ImageSafety.LeasePath are released together only when the returned object is disposed.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Principal;
using RalviTia.Crypto;
using RalviTia.VirtualDisks;

namespace RalviTia.Admin;

internal static class WindowsDetachedImageUpgrade
{
    public static IDisposable Hold(VirtualDiskRecord record)
    {
        var parents = ImageSafety.LeasePath(record.ImagePath, false);
        try
        {
            var image = new FileStream(record.ImagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // On a mismatch the stream is closed here and the path lease by the catch, so nothing
            // stays held.
            if (StorageIdentity.Of(image.SafeFileHandle) != record.ImageIdentity)
            {
                image.Dispose();
                throw new IOException("A imagem " + record.ImagePath + " foi trocada. A atualização não começou.");
            }
            return new Lease(image, parents);
        }
        catch { parents.Dispose(); throw; }
    }

    private sealed class Lease(FileStream image, IDisposable parents) : IDisposable
    {
        public void Dispose() { image.Dispose(); parents.Dispose(); }
    }
}
