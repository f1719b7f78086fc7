/*
 * Defines the data shapes for virtual disks: the stored record of each image, the request used for
 * an operation, a volume found on a disk, the metadata read from an image file, and the protection
 * known for a partition. The record is mutable, so identity checks and mount steps update it in
 * place. The image metadata and partition protection types are immutable records.
 */
using System;
using System.Collections.Generic;

namespace RalviTia.VirtualDisks;

/// <summary>
/// Persistent state of one registered image; Ready, ImageIdentity, NativeId, NativeIdVersion and
/// Capacity drive the identity checks.
/// </summary>
internal sealed class VirtualDiskRecord
{
    /// <summary>
    /// A new record gets a random 32-digit GUID without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string OwnerSid { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public string ImageIdentity { get; set; } = "";
    public string NativeId { get; set; } = "";
    /// <summary>
    /// A value of 0 marks a record with no stored identifier version; identity checks treat it as
    /// matching version 2 and then backfill it.
    /// </summary>
    public int NativeIdVersion { get; set; }
    public string Format { get; set; } = "vhdx";
    public string FileSystem { get; set; } = "NTFS";
    public string VolumeLabel { get; set; } = "";
    public long Capacity { get; set; }
    public bool Dynamic { get; set; } = true;
    public bool CreatedByProgram { get; set; }
    public string Encryption { get; set; } = "auto";
    public string BitLockerMode { get; set; } = "modern";
    public string Phase { get; set; } = "Registered";
    public string Error { get; set; } = "";
    public string MetadataChangeDetail { get; set; } = "";
    public bool Ready { get; set; }
    public bool MetadataChanged { get; set; }
    public int Session { get; set; }
    public bool Attached { get; set; }
    public bool Mounted { get; set; }
    public string JobId { get; set; } = "";
    public string LastAction { get; set; } = "";
    public string Letter { get; set; } = "";
    public string PreferredLetter { get; set; } = "";
    public string MountAfterCreateLetter { get; set; } = "";
    public int SelectedPartition { get; set; }
    public List<VirtualDiskVolume> Volumes { get; set; } = new();
    public List<VirtualDiskProtection> KnownPartitions { get; set; } = new();

    /// <summary>
    /// Shows the letter only when mounted and appends a warning marker on an error or a metadata
    /// change.
    /// </summary>
    public override string ToString() => ImagePath + " — " + Phase
        + (Mounted ? " (" + Letter + ":)" : "")
        + (Error.Length > 0 || MetadataChanged ? " — atenção" : "");
}

/// <summary>
/// Carries the parameters of one requested operation; defaults give an unencrypted, dynamic NTFS
/// VHDX labelled "Protegida".
/// </summary>
internal sealed class VirtualDiskRequest
{
    public string Id { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public string Format { get; set; } = "vhdx";
    public string FileSystem { get; set; } = "NTFS";
    public string VolumeLabel { get; set; } = "Protegida";
    public long Capacity { get; set; }
    public bool Dynamic { get; set; } = true;
    public string Encryption { get; set; } = "none";
    public string BitLockerMode { get; set; } = "modern";
    public string Letter { get; set; } = "";
    public string Challenge { get; set; } = "";
    public int Page { get; set; }
    public int Partition { get; set; }
}

/// <summary>
/// A volume found on a partition; the protection and lock fields can be changed after it is built.
/// </summary>
internal sealed record VirtualDiskVolume(
    int Partition,
    string VolumePath,
    string Label,
    string FileSystem,
    string Letter)
{
    public string Protection { get; set; } = "auto";
    public bool Locked { get; set; }
    public bool LockStateKnown { get; set; } = true;
    public override string ToString()
        => $"Partição {Partition}: {Label} ({FileSystem})" + (Letter.Length > 0 ? ", " + Letter + ":" : "");
}

/// <summary>
/// Metadata read from an image file; if not given, NativeIdVersion defaults to 2 and LegacyNativeId
/// to empty.
/// </summary>
internal sealed record ImageInformation(
    string Identity,
    string NativeId,
    long Capacity,
    bool Attached,
    int NativeIdVersion = 2,
    string LegacyNativeId = "");

/// <summary>
/// Remembers which protection a partition's volume path was last known to use.
/// </summary>
internal sealed record VirtualDiskProtection(int Partition, string VolumePath, string Protection);
