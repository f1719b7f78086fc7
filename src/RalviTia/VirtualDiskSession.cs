/*
 * Builds the in-memory folder record for a mounted virtual disk vault. The record is already
 * encrypted, protected and unlocked for the given session. Open rejects an id that is not a
 * 32-hex-digit GUID, a session of zero or below and an empty vault identity.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using RalviTia.VirtualDisks;
using Registry = Microsoft.Win32.Registry;

namespace RalviTia;

// The folder record of a RalviTia vault inside a virtual disk, unlocked for the
// session that mounted it. It lives only while the disk stays mounted.
internal static class VirtualVolumeSession
{
    public static ProtectedFolderRecord Open(string vaultId, string mountPoint, string vaultPath, string vaultIdentity,
        string contentRoot, string imagePath, int session, string volumeLabel)
    {
        if (!Guid.TryParseExact(vaultId, "N", out _) || session <= 0 || vaultIdentity.Length == 0)
            throw new ArgumentException("Sessão de unidade virtual inválida.");
        // IdleTimeoutMinutes is 0 here instead of the default 5. The unlock token is 16 random
        // bytes written as 32 hex characters.
        return new ProtectedFolderRecord
        {
            Id = vaultId,
            Path = mountPoint,
            StoragePath = vaultPath,
            VaultIdentity = vaultIdentity,
            VirtualVolumeRoot = contentRoot,
            VirtualBackingFile = imagePath,
            VirtualVolumeLabel = volumeLabel,
            IsEncrypted = true,
            HasFolderPassword = true,
            Phase = "Protected",
            ProtectedAt = DateTimeOffset.UtcNow,
            IsUnlocked = true,
            UnlockSessionId = session,
            UnlockToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            IdleTimeoutMinutes = 0,
            LastActivityAt = DateTimeOffset.UtcNow
        };
    }
}
