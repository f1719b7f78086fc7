/*
 * Five immutable positional records carry export, transfer and import values: lengths, hash
 * strings, per-item file metadata, progress counts and a checkpoint name, with no logic of their
 * own.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace RalviTia.Crypto;

internal sealed record ExportReleaseProof(long Length, string Hash);
internal sealed record TransferItem(string Path, bool Directory, long Length, uint Attributes, long Creation, long Access, long Write);
/// <summary>
/// Record equality compares every field, so two progress values match only when all five fields are
/// equal.
/// </summary>
internal sealed record TransferProgress(string Stage, long Bytes, long TotalBytes, int Files, int TotalFiles);
internal sealed record ImportProof(bool Complete, long Length, string Hash);
internal sealed record ExportCheckpoint(string Name);
