/*
 * Records used to estimate whether a transfer fits in the available disk space, plus a dedicated
 * IOException for when it does not.
 */
using Microsoft.Data.Sqlite;
using System.IO;

namespace RalviTia.Crypto;

internal sealed class InsufficientTransferSpaceException(string message) : IOException(message);

internal sealed record TransferSource(List<TransferItem> Items, long StreamBytes);

internal sealed record TransferSpaceEstimate(long SourceBytes, long LargestFileBytes, int Files,
    long RequiredBytes, long AvailableBytes, bool EconomizeSpace)
{
    /// <summary>
    /// Equal values count as fitting.
    /// </summary>
    public bool Fits => AvailableBytes >= RequiredBytes;
    public string Description =>
        $"Arquivos: {Files}. Dados: {TransferSpace.Size(SourceBytes)}. Maior arquivo: {TransferSpace.Size(LargestFileBytes)}. " +
        $"Espaço adicional estimado: {TransferSpace.Size(RequiredBytes)}. Disponível: {TransferSpace.Size(AvailableBytes)}.";
}
