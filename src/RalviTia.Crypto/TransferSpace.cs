/*
 * Estimates and enforces free disk space for vault transfers. Scan captures the source tree and
 * totals its preserved stream bytes. ForImport turns that into a byte requirement. Require,
 * BeforeFile and BeforeWrite compare a requirement with free space on the target drive and throw
 * with a formatted message when it falls short. Encoded sizes are charged per started block at a
 * fixed budget, and each check keeps Reserve bytes free on top.
 */
using System.IO;

namespace RalviTia.Crypto;
internal static class TransferSpace
{
    public const long Reserve = 64L * 1024 * 1024;
    /// <summary>
    /// Bytes charged for each stored block; EncodedBytes multiplies the block count by this.
    /// </summary>
    private const long EncodedBlockBudget = 80L * 1024;
    /// <summary>
    /// Resolves the path to its drive root first, so relative paths and paths deep in folders
    /// report the free space of the volume that holds them.
    /// </summary>
    public static long Available(string path) => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
    /// <summary>
    /// Values under 1 GiB print as MB and larger ones as GB, with one decimal in Brazilian
    /// Portuguese format, so 1572864 bytes becomes "1,5 MB".
    /// </summary>
    public static string Size(long bytes) => bytes < 1024L * 1024 * 1024
        ? (bytes / 1048576.0).ToString("N1", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " MB"
        : (bytes / 1024.0 / 1048576.0).ToString("N1", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " GB";
    public static long EncodedBytes(long length)
    {
        if (length < 0) throw new InvalidDataException("Tamanho inválido.");
        // Rounds up to whole blocks: length 0 gives 0, exactly BlockSize gives one budget, and
        // BlockSize + 1 gives two budgets, 160 KiB in all; checked turns overflow into an
        // exception.
        return checked((length / VaultStore.BlockSize + (length % VaultStore.BlockSize != 0 ? 1 : 0)) * EncodedBlockBudget);
    }
    public static TransferSource Scan(string root, IPreservedStreamAccess? streams, CancellationToken token)
    {
        var items = VaultTransfer.Capture(root, token);
        long streamBytes = 0;
        if (streams != null) foreach (var item in items)
        {
            token.ThrowIfCancellationRequested();
            // Streams are read for every captured item, directories included, and the map is
            // cleared in finally even when validation or the overflow check throws.
            var map = streams.Read(VaultTransfer.SafePath(root, item.Path), token);
            try { PreservedStreams.Validate(map); streamBytes = checked(streamBytes + map.Values.Sum(x => (long)x.Length)); }
            finally { PreservedStreams.Clear(map); }
        }
        return new(items, streamBytes);
    }
    public static TransferSpaceEstimate ForImport(TransferSource source, long available, bool economize)
    {
        var files = source.Items.Where(x => !x.Directory).ToArray();
        long logical = 0, encoded = 0, encodedDiff = 0, maxEncoded = 0, maxFile = 0;
        foreach (var file in files)
        {
            long encodedBytes = EncodedBytes(file.Length);
            // Files flagged sparse or compressed get no credit, because their logical Length can
            // exceed what they occupy on disk.
            long sparseFree = ((FileAttributes)file.Attributes & (FileAttributes.SparseFile | FileAttributes.Compressed)) == 0 ? file.Length : 0;
            logical = checked(logical + file.Length); encoded = checked(encoded + encodedBytes);
            encodedDiff = checked(encodedDiff + (encodedBytes - sparseFree));
            maxEncoded = Math.Max(maxEncoded, encodedBytes); maxFile = Math.Max(maxFile, file.Length);
        }
        // Overhead is Reserve, plus 32 KiB for each item including directories, plus four times
        // the preserved stream bytes.
        long overhead = checked(Reserve + source.Items.Count * (32L * 1024) + source.StreamBytes * 4);
        // In economize mode the need is the largest single encoded file plus the summed
        // differences, capped at the full encoded total; for two plain files of length L that each
        // encode to E, that is min(2E, E + 2(E - L)).
        long needed = checked((economize ? Math.Min(encoded, checked(maxEncoded + encodedDiff)) : encoded) + overhead);
        return new(logical, maxFile, files.Length, needed, available, economize);
    }
    public static void Require(long needed, long available)
    {
        if (available < needed) throw new InsufficientTransferSpaceException("Espaço insuficiente. Necessário agora: " + Size(needed) +
            "; disponível: " + Size(available) + ". Os dados necessários para retomar foram mantidos. " +
            "Libere espaço e use Continuar, ou Cancelar e restaurar quando estiver convertendo uma pasta.");
    }
    /// <summary>
    /// When encrypting, the remaining bytes are charged at their encoded size, otherwise as-is; a
    /// supplied available delegate replaces the drive query.
    /// </summary>
    public static void BeforeFile(string root, long remainingBytes, bool encrypting, Func<long>? available = null)
        => Require(checked((encrypting ? EncodedBytes(remainingBytes) : remainingBytes) + Reserve), (available ?? (() => Available(root)))());
    /// <summary>
    /// Asks only that Reserve bytes be free.
    /// </summary>
    public static void BeforeWrite(string root, Func<long>? available = null) => Require(Reserve, (available ?? (() => Available(root)))());
}
