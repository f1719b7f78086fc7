/*
 * Builds the protection, format and file-system choices offered when a virtual disk is created,
 * and checks an image's metadata against its stored record. The choice lists narrow each other:
 * the protection choice limits the formats and file systems. VirtualDiskIdentity maps a format to
 * its expected identifier version, then uses that version, a 32-digit GUID and a capacity that is
 * a multiple of 512 to decide whether an image still matches its record. Compare can change the
 * record as it checks: it can adopt a new file identity, upgrade a legacy VHDX identifier or
 * backfill a missing version. Verify turns a mismatch into an exception, and CaptureCreated stores
 * the metadata of a newly created image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RalviTia.VirtualDisks;

/// <summary>
/// One protection option; Title is shown to the user through ToString, and BitLockerMode only
/// affects the allowed formats when it is "compatible".
/// </summary>
internal sealed record VirtualDiskProtectionChoice(string Title, string Encryption, string BitLockerMode = "modern")
{
    /// <summary>
    /// Every encryption value other than "none" needs a password, including both "pasta" and
    /// "bitlocker".
    /// </summary>
    public bool NeedsPassword => Encryption != "none";

    public override string ToString() => Title;
}

internal static class VirtualDiskCreationOptions
{
    /// <summary>
    /// The two BitLocker entries are added only when bitLocker is true; the first two entries are
    /// the same in both lists.
    /// </summary>
    public static IReadOnlyList<VirtualDiskProtectionChoice> ForWindows(bool bitLocker)
    {
        if (!bitLocker)
        {
            return new[]
            {
                new VirtualDiskProtectionChoice("Sem criptografia", "none"),
                new VirtualDiskProtectionChoice("Criptografia do RalviTia", "pasta")
            };
        }

        return new[]
        {
            new VirtualDiskProtectionChoice("Sem criptografia", "none"),
            new VirtualDiskProtectionChoice("Criptografia do RalviTia", "pasta"),
            new VirtualDiskProtectionChoice("BitLocker atual: Windows 10/11 (XTS-AES-256)", "bitlocker"),
            new VirtualDiskProtectionChoice("BitLocker compatível com Windows 7 (AES-CBC-256)", "bitlocker", "compatible")
        };
    }

    /// <summary>
    /// The "compatible" BitLocker mode allows only "vhd", while every other choice offers "vhdx"
    /// first.
    /// </summary>
    public static IReadOnlyList<string> Formats(VirtualDiskProtectionChoice choice)
        => choice.BitLockerMode == "compatible" ? new[] { "vhd" } : new[] { "vhdx", "vhd" };

    /// <summary>
    /// The "pasta" encryption is limited to NTFS; every other choice also allows FAT, FAT32 and
    /// exFAT.
    /// </summary>
    public static IReadOnlyList<string> FileSystems(VirtualDiskProtectionChoice choice)
        => choice.Encryption == "pasta" ? new[] { "NTFS" } : new[] { "NTFS", "FAT", "FAT32", "exFAT" };
}

internal static class VirtualDiskIdentity
{
    /// <summary>
    /// Maps the format to the identifier version that a valid image of that format must report; any
    /// other format string throws.
    /// </summary>
    public static int IdentifierVersion(string format) => format switch
    {
        "vhd" => 2,
        "vhdx" => 14,
        _ => throw new IOException("Formato de imagem virtual não reconhecido.")
    };

    /// <summary>
    /// True only for a VHDX record whose version is 0 or 2 while the image reports 14, e.g. a
    /// stored version of 2 against an actual 14.
    /// </summary>
    public static bool NeedsIdentifierUpgrade(VirtualDiskRecord r, ImageInformation actual)
        => r.Format == "vhdx"
            && (r.NativeIdVersion == 0 || r.NativeIdVersion == 2)
            && actual.NativeIdVersion == 14;

    /// <summary>
    /// Both values must parse as 32-digit GUIDs without hyphens, and the empty GUID never matches,
    /// not even itself.
    /// </summary>
    private static bool SameId(string left, string right)
        => Guid.TryParseExact(left, "N", out Guid a)
           && a != Guid.Empty
           && Guid.TryParseExact(right, "N", out Guid b)
           && a == b;

    /// <summary>
    /// Returns true only when the identifier and the capacity both match. It also rewrites
    /// MetadataChanged and MetadataChangeDetail on every call, so callers read the reason from the
    /// record afterwards.
    /// </summary>
    public static bool Compare(VirtualDiskRecord r, ImageInformation actual, bool allowFileIdentityRefresh = false)
    {
        // An empty stored identity always takes this branch, and an adoption then needs the
        // refresh flag, a Ready record and identical identifier, version and capacity.
        if (r.ImageIdentity.Length == 0 || r.ImageIdentity != actual.Identity)
        {
            // OneDrive, antivírus, cloud files and image staging may replace the same imported
            // file during start-up. Never accept an arbitrary file here: first require a complete
            // identifier, its authenticated type, and its unchanged capacity. Those native
            // metadata checks are then enforced after the identity is made current.
            bool trustedSameImage = allowFileIdentityRefresh
                && r.Ready
                && r.ImageIdentity.Length > 0
                && actual.Identity.Length > 0
                && r.NativeIdVersion == IdentifierVersion(r.Format)
                && actual.NativeIdVersion == r.NativeIdVersion
                && SameId(r.NativeId, actual.NativeId)
                && r.Capacity > 0
                && r.Capacity % 512L == 0
                && r.Capacity == actual.Capacity;
            if (!trustedSameImage)
            {
                throw new IOException("A cópia local da imagem mudou e não foi possível confirmar que continua sendo o mesmo disco virtual, com o mesmo identificador e capacidade. Confira o arquivo e aguarde a sincronização terminar. Uma imagem diferente ou uma criação incompleta não é adotada automaticamente. Os dados e o cadastro foram preservados.");
            }

            // After adoption the stored partitions, volumes and detected encryption may describe
            // another disk, so they are reset to "auto" values for detection at mount.
            r.ImageIdentity = actual.Identity;
            // Existing partition numbers and volume GUIDs can belong to another protected disk.
            // Remove old associations and ask/restore for the exact partition again.
            r.KnownPartitions = new();
            r.Volumes = new();
            r.SelectedPartition = 0;
            r.Encryption = "auto";
            r.FileSystem = "Identificar ao montar";
            r.VolumeLabel = "";
            // The current one-letter drive is kept as PreferredLetter before Letter is cleared.
            if (r.Letter.Length == 1) r.PreferredLetter = r.Letter;
            r.Attached = actual.Attached;
            r.Mounted = false;
            r.Letter = "";
        }

        bool capacityMatches = r.Capacity == actual.Capacity;
        // Passing the same value twice only checks that the current identifier is a non-empty
        // GUID, e.g. a 1,073,741,824-byte capacity passes the 512 check, but 1,000 does not.
        bool actualMetadataValid = actual.NativeIdVersion == IdentifierVersion(r.Format)
            && SameId(actual.NativeId, actual.NativeId)
            && actual.Capacity > 0
            && (actual.Capacity % 512L == 0);
        bool legacyVhdx = NeedsIdentifierUpgrade(r, actual);
        // The upgrade also requires the capacity to match, so a resized legacy image keeps its old
        // identifier.
        if (actualMetadataValid && capacityMatches && legacyVhdx && r.Ready)
        {
            // Adopt the modern identifier only when the registered one matches the legacy or
            // the current identifier; otherwise keep the upgrade path and the old value untouched.
            if (SameId(r.NativeId, actual.LegacyNativeId) || SameId(r.NativeId, actual.NativeId))
            {
                r.NativeId = actual.NativeId;
                r.NativeIdVersion = actual.NativeIdVersion;
                legacyVhdx = false;
            }
        }
        // A stored version of 0 is accepted against an actual version of 2, which covers records
        // that predate the version field.
        bool nativeIdVersionMatches = r.NativeIdVersion == actual.NativeIdVersion
            || (r.NativeIdVersion == 0 && actual.NativeIdVersion == 2);
        bool nativeIdMatches = actualMetadataValid
            && nativeIdVersionMatches
            && SameId(r.NativeId, actual.NativeId);
        // Example: stored version 0, actual version 2, identifiers and capacity equal; the result
        // is true and the version is backfilled to 2.
        bool capacityMetadataMatches = nativeIdMatches && capacityMatches;

        // Records from an older version: backfill the identifier version when the identifier
        // and capacity already match. A different identifier is never adopted.
        if (capacityMetadataMatches && r.NativeIdVersion == 0) r.NativeIdVersion = actual.NativeIdVersion;

        // At most one identifier message and one capacity message are joined into the detail text.
        var changes = new List<string>();
        if (!nativeIdMatches)
        {
            if (legacyVhdx)
            {
                changes.Add("Este cadastro de VHDX ainda usa a identificação antiga. Use Corrigir uma vez para conferir a imagem e registrar seu identificador permanente.");
            }
            else if (!actualMetadataValid || !nativeIdVersionMatches)
            {
                changes.Add("Não foi possível conferir o tipo de identificação da imagem com o cadastro. Use Corrigir para conferir os metadados.");
            }
            else
            {
                changes.Add($"O identificador da imagem difere do cadastro. Cadastrado: {r.NativeId}. Atual: {actual.NativeId}.");
            }
        }
        if (!capacityMatches)
        {
            changes.Add($"A capacidade virtual difere do cadastro. Cadastrada: {r.Capacity.ToString(CultureInfo.InvariantCulture)} bytes. Atual: {actual.Capacity.ToString(CultureInfo.InvariantCulture)} bytes.");
        }
        // Records that are not Ready are never flagged as changed, even when the return value is
        // false.
        r.MetadataChanged = r.Ready && !capacityMetadataMatches;
        r.MetadataChangeDetail = string.Join(" ", changes);
        return capacityMetadataMatches;
    }

    /// <summary>
    /// Same check as Compare, but a mismatch throws with the detail text that Compare just stored.
    /// </summary>
    public static void Verify(VirtualDiskRecord r, ImageInformation actual, bool allowFileIdentityRefresh = false)
    {
        if (!Compare(r, actual, allowFileIdentityRefresh))
        {
            throw new VirtualDiskMetadataChangedException(r.MetadataChangeDetail + " Use Corrigir antes de montar novamente. O arquivo e o cadastro foram preservados.");
        }
    }

    /// <summary>
    /// Only a record created by the program and not yet Ready can take its metadata, and its file
    /// identity must already equal the image's.
    /// </summary>
    public static void CaptureCreated(VirtualDiskRecord r, ImageInformation actual)
    {
        // The file identity proves the finished image is the one named by the creation job.
        // Only the Windows-created identifier/capacity facts are recorded, and only after validation.
        if (!r.CreatedByProgram || r.Ready || r.ImageIdentity.Length == 0 || r.ImageIdentity != actual.Identity)
        {
            throw new IOException("A identidade do arquivo da criação não confere. A imagem foi preservada sem alterar o cadastro.");
        }
        // The capacity must fall between the policy minimum and the maximum for this format and
        // file system, and must be a multiple of 512.
        if (actual.NativeIdVersion != IdentifierVersion(r.Format)
            || !Guid.TryParseExact(actual.NativeId, "N", out Guid parsed)
            || parsed == Guid.Empty
            || actual.Capacity < VirtualDiskPolicy.MinimumCapacity
            || actual.Capacity % 512L != 0
            || actual.Capacity > VirtualDiskPolicy.MaximumCapacity(long.MaxValue, r.Format, r.FileSystem))
        {
            throw new IOException("O Windows retornou metadados inesperados para a imagem criada. O arquivo foi preservado.");
        }
        // The record is written only after every check has passed, so a failed validation leaves
        // it unchanged.
        r.NativeId = actual.NativeId;
        r.NativeIdVersion = actual.NativeIdVersion;
        r.Capacity = actual.Capacity;
        r.MetadataChanged = false;
        r.MetadataChangeDetail = "";
    }
}
