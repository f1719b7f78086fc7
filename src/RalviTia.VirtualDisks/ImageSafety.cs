/*
 * Puts the Win32 and identity calls behind the disk service's checks on a VirtualDiskRecord.
 * LeasePath takes StorageAreaLeases.Pin handles on each existing folder of an image path,
 * outermost first, and on the image itself. It returns one IDisposable that releases them
 * innermost first. CheckReadable, CheckCreatable and DeleteExact do their work through AsOwner,
 * which first requires the record's session to belong to its OwnerSid. DeleteExact also compares
 * the open file's identity with the stored one before removing it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using RalviTia.Admin;

namespace RalviTia.VirtualDisks;

// The service acts for the account that registered an image: it reads, creates
// or deletes an image only where that account could, and pins the image and
// its folders while it works so that they cannot be swapped.
internal static class ImageSafety
{
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(int session, out SafeAccessTokenHandle token);
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetFileInformationByHandle(SafeFileHandle file, int infoClass, ref byte delete, uint size);

    public static IDisposable LeasePath(string path, bool holdImage = true)
    {
        VirtualDiskPolicy.ValidateImagePath(path);
        var folders = new List<string>();
        // Collects parent folders until it reaches a root of three characters or fewer;
        // C:\A\B\img.vhdx gives C:\A, then C:\A\B.
        for (string? folder = Path.GetDirectoryName(path); folder is not null && folder.Length > 3; folder = Path.GetDirectoryName(folder))
            folders.Insert(0, folder);
        var handles = new List<SafeFileHandle>();
        try
        {
            foreach (var folder in folders.Where(Directory.Exists)) handles.Add(StorageAreaLeases.Pin(folder));
            if (holdImage && File.Exists(path)) handles.Add(StorageAreaLeases.Pin(path));
            return new Lease(handles);
        }
        catch
        {
            // Releases any handles pinned before the failure, then rethrows.
            new Lease(handles).Dispose();
            throw;
        }
    }

    public static string ReadIdentity(string path) => StorageIdentity.Read(path);

    public static void CheckReadable(VirtualDiskRecord record, bool attaching = false) => AsOwner(record, () =>
    {
        try { using var _ = File.OpenHandle(record.ImagePath, FileMode.Open, attaching ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (IOException e) when ((e.HResult & 0xffff) == 32) { } // in use by Windows: the access itself was granted
        catch (UnauthorizedAccessException e)
        { throw new UnauthorizedAccessException("Sua conta não tem permissão para " + (attaching ? "anexar" : "ler") + " a imagem " + record.ImagePath + ".", e); }
        // The value only satisfies the generic result of AsOwner.
        return 0;
    });

    public static void CheckCreatable(VirtualDiskRecord record) => AsOwner(record, () =>
    {
        string folder = Path.GetDirectoryName(record.ImagePath)!;
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("A pasta de destino não existe: " + folder);
        if (File.Exists(record.ImagePath) || Directory.Exists(record.ImagePath)) throw new IOException("O destino já existe e não foi substituído.");
        // Write access is tested by creating a uniquely named temporary file with CreateNew and
        // DeleteOnClose, so nothing existing is touched and the file is gone when the stream
        // closes.
        try { using var _ = new FileStream(Path.Combine(folder, ".RalviTia-" + Guid.NewGuid().ToString("N") + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
        catch (UnauthorizedAccessException e) { throw new UnauthorizedAccessException("Sua conta não tem permissão para criar arquivos em " + folder + ".", e); }
        return 0;
    });

    public static void DeleteExact(VirtualDiskRecord record)
    {
        using var handle = AsOwner(record, () => CreateFile(record.ImagePath, 0x00010080u, 0, IntPtr.Zero, 3, 0x00200000u, IntPtr.Zero));
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Não foi possível apagar " + record.ImagePath);
        // An empty stored identity never matches, so a record without one is never deleted.
        if (record.ImageIdentity.Length == 0 || StorageIdentity.Of(handle) != record.ImageIdentity)
            throw new IOException("O arquivo da imagem foi trocado. Nada foi apagado.");
        byte delete = 1;
        // The delete flag is set on the handle whose identity was just compared, so the removal
        // acts on that file and not on whatever the path names afterwards.
        if (!SetFileInformationByHandle(handle, 4, ref delete, 1)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private static T AsOwner<T>(VirtualDiskRecord record, Func<T> action)
    {
        // Session numbers of zero or below are refused before the session's user token is queried.
        if (record.Session <= 0 || !WTSQueryUserToken(record.Session, out var token))
            throw new UnauthorizedAccessException("A sessão do Windows que pediu a operação não está disponível.");
        using (token)
        {
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            // SIDs are compared ignoring case. Only on a match does the action run impersonating
            // that user, and the token is disposed afterwards.
            if (!string.Equals(identity.User?.Value, record.OwnerSid, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("A sessão do Windows não pertence à conta que cadastrou a imagem.");
            return WindowsIdentity.RunImpersonated(token, action);
        }
    }

    private sealed class Lease(List<SafeFileHandle> handles) : IDisposable
    {
        public void Dispose() { foreach (var handle in Enumerable.Reverse(handles)) handle.Dispose(); }
    }
}
