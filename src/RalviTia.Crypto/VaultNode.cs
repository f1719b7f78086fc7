/*
 * Describes one vault file or directory: its parent and child links, length, UTC FILETIME
 * timestamps, attributes, preserved streams and the block indexes it holds. Blocks are kept as
 * half-open ranges [Start, End); Include merges a new range in sorted order, and Trim cuts
 * everything at or past a block index.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalviTia.Crypto;

internal sealed record BlockRange(long Start, long End);
internal sealed class VaultNode
{
    public string Id { get; set; } = "";
    public string ParentId { get; set; } = "";
    public bool Directory { get; set; }
    public long Length { get; set; }
    public long CreationTime { get; set; } = DateTime.UtcNow.ToFileTimeUtc();
    public long AccessTime { get; set; } = DateTime.UtcNow.ToFileTimeUtc();
    public long WriteTime { get; set; } = DateTime.UtcNow.ToFileTimeUtc();
    public long ChangeTime { get; set; } = DateTime.UtcNow.ToFileTimeUtc();
    public uint Attributes { get; set; }
    /// <summary>
    /// Child names match case-insensitively, so names that differ only by case collide.
    /// </summary>
    public Dictionary<string, string> Children { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<BlockRange> Ranges { get; set; } = [];
    public Dictionary<string, byte[]> PreservedStreams { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool PreservedStreamsCaptured { get; set; }
    /// <summary>
    /// Linear scan; End is exclusive.
    /// </summary>
    public bool HasBlock(long block) => Ranges.Any(x => block >= x.Start && block < x.End);
    public void Include(long start, long end)
    {
        var merged = new List<BlockRange>();
        foreach (var range in Ranges.Append(new BlockRange(start, end)).OrderBy(x => x.Start))
        {
            // Touching ranges merge too: [0,2) plus [2,5) becomes [0,5), while [0,2) plus [3,4)
            // stays as two ranges.
            if (merged.Count > 0 && range.Start <= merged[^1].End) merged[^1] = new BlockRange(merged[^1].Start, Math.Max(range.End, merged[^1].End));
            else merged.Add(range);
        }
        Ranges = merged;
    }
    /// <summary>
    /// Trim(3) turns [0,5) into [0,3) and drops [4,6) entirely.
    /// </summary>
    public void Trim(long end) => Ranges = Ranges.Where(x => x.Start < end).Select(x => new BlockRange(x.Start, Math.Min(x.End, end))).ToList();
}
internal sealed record VaultEntry(string Name, VaultNode Node);
