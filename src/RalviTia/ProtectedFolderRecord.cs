/*
 * Holds the whole state of one protected folder: its visible and storage paths, protection phase
 * and backend, virtual volume data, the current background job and the unlock session. All members
 * are settable properties with defaults, so a record can be built with an object initializer or
 * filled one property at a time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviTia;

internal sealed class ProtectedFolderRecord
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public string StoragePath { get; set; } = "";
    public string BackupFile { get; set; } = "";
    public string RootIdentity { get; set; } = "";
    public string RootSddl { get; set; } = "";
    /// <summary>
    /// A new record starts in the Preparing phase on the WinFsp backend, with a five-minute idle
    /// timeout.
    /// </summary>
    public string Phase { get; set; } = "Preparing";
    public string Backend { get; set; } = "WinFsp";
    public string VirtualVolumeRoot { get; set; } = "";
    public string VirtualVolumeLabel { get; set; } = "";
    public string VirtualBackingFile { get; set; } = "";
    public string StagingPath { get; set; } = "";
    public string VaultIdentity { get; set; } = "";
    public string JobId { get; set; } = "";
    public string JobKind { get; set; } = "";
    public string JobStage { get; set; } = "";
    public string UnlockToken { get; set; } = "";
    public int IdleTimeoutMinutes { get; set; } = 5;
    public bool IsEncrypted { get; set; }
    public bool CloudRiskAcknowledged { get; set; }
    public bool EconomizeSpace { get; set; }
    public bool ReleaseRestoredData { get; set; }
    public int StorageGuardVersion { get; set; }
    public int JobSessionId { get; set; }
    public bool RestoreRequested { get; set; }
    public DateTimeOffset ProtectedAt { get; set; }
    public bool HasFolderPassword { get; set; }
    public bool IsUnlocked { get; set; }
    /// <summary>
    /// Null while no session has the folder unlocked; it pairs with IsUnlocked, UnlockedUntil and
    /// LastActivityAt.
    /// </summary>
    public int? UnlockSessionId { get; set; }
    public DateTimeOffset? UnlockedUntil { get; set; }
    public DateTimeOffset? LastActivityAt { get; set; }
}
