using RalviTia.VirtualDisks;

namespace RalviTia.Admin;

internal sealed class UpgradeControlConnectionException(string message, Exception inner) : IOException(message, inner);

internal static class ServiceUpgradePreparation
{
    // Services up to 3.2.2 do not know vhd-prepare-update: their own shutdown closes the disks.
    public static bool IsLegacyVersion(Version version) => version < new Version(3, 2, 3);

    // The service closes its virtual-disk work first; the detached images stay
    // held while it stops, so that nothing swaps them during the update.
    public static void Stop(bool unitsPresent, bool legacy, Action prepareVirtualDisks, Func<IDisposable?> holdImages, Action stopService)
    {
        // With no units present, the step neither prepares disks nor holds images.
        if (!unitsPresent)
        {
            stopService();
            return;
        }
        if (!legacy) prepareVirtualDisks();
        // holdImages may return null, which using accepts. The images are released after
        // stopService returns or throws.
        using var images = holdImages();
        stopService();
    }
}

internal static class DetachedImageUpgradeGuard
{
    public static IDisposable? Acquire(IReadOnlyList<VirtualDiskRecord> records, Func<VirtualDiskRecord, IDisposable> hold)
    {
        var held = new List<IDisposable>();
        try
        {
            // Only records with an identity, not attached, and whose image file exists are held.
            foreach (var record in records.Where(r => r.ImageIdentity.Length > 0 && !r.Attached && File.Exists(r.ImagePath)))
                held.Add(hold(record));
        }
        catch
        {
            foreach (var item in held) item.Dispose();
            throw;
        }
        return held.Count == 0 ? null : new Held(held);
    }

    private sealed class Held(List<IDisposable> items) : IDisposable
    {
        public void Dispose() { foreach (var item in items) item.Dispose(); }
    }
}
