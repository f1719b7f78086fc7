/*
 * Stores the progress of each background job as one JSON file per job, named by its id. Jobs are
 * saved by writing a temporary file and moving it into place. Load reads all valid files and sorts
 * them. The discard and clear methods use Load to choose whose files to delete.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviTia;

internal sealed class BackgroundJobStatus
{
    public string Id { get; set; } = "";
    public string FolderId { get; set; } = "";
    public string Path { get; set; } = "";
    public string OwnerSid { get; set; } = "";
    public string Kind { get; set; } = "encrypt";
    public string State { get; set; } = "Queued";
    public string Stage { get; set; } = "Aguardando";
    public long Bytes { get; set; }
    public long TotalBytes { get; set; }
    public int Files { get; set; }
    public int TotalFiles { get; set; }
    public string Error { get; set; } = "";
    public int? OverallPercent { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Only a Completed job reports 100; every other state is capped at 99. OverallPercent wins
    /// when set, otherwise bytes are used, for example 50 of 200 bytes gives 25, and a running job
    /// with all bytes done still shows 99.
    /// </summary>
    public int Percent => State == "Completed" ? 100 : Math.Clamp(
        OverallPercent ?? (TotalBytes > 0
            ? (int)Math.Clamp(100.0 * Bytes / TotalBytes, 0, 100)
            : 0), 0, 99);
    public bool Active =>
        State is "Queued" or "Running" or "Pausing" or "Cancelling";
    public override string ToString() =>
        Path + " — " + Stage + (TotalBytes > 0 ? $", {Percent}%" : "");
}

internal static class BackgroundJobFiles
{
    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RalviTiaWinFsp", "Jobs");

    public static void Save(BackgroundJobStatus status,
        string? directory = null)
    {
        // The id must be a 32-hex-digit GUID, which makes the file name exactly the id plus .json.
        if (!Guid.TryParseExact(status.Id, "N", out _))
            throw new InvalidDataException("Operação inválida.");
        directory ??= DirectoryPath;
        Directory.CreateDirectory(directory);
        status.UpdatedAt = DateTimeOffset.UtcNow;
        var path = System.IO.Path.Combine(directory, status.Id + ".json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(status));
        // Overwrites the previous status file in one move after the full text is on disk.
        File.Move(path + ".tmp", path, true);
    }

    public static List<BackgroundJobStatus> Load(bool includeAll = false,
        string? directory = null)
    {
        directory ??= DirectoryPath;
        var result = new List<BackgroundJobStatus>();
        if (!Directory.Exists(directory)) return result;
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
            try
            {
                var status = JsonSerializer.Deserialize<BackgroundJobStatus>(
                    JsonFiles.ReadText(file));
                // A file is kept only if its contents name the same id as its file name, ignoring
                // case. Files that fail to read or parse are skipped without stopping the scan.
                if (status != null && Guid.TryParseExact(status.Id, "N", out _) &&
                    System.IO.Path.GetFileNameWithoutExtension(file).Equals(status.Id,
                        StringComparison.OrdinalIgnoreCase))
                    result.Add(status);
            }
            catch (Exception exception) when (
                exception is IOException || exception is UnauthorizedAccessException
                || exception is JsonException) { }
        // Active jobs come first, and among them running ones come before queued ones; within each
        // group the most recently updated come first. Without includeAll only the first 100 are
        // returned.
        var ordered = result.OrderByDescending(x => x.Active)
            .ThenBy(x => x.State == "Queued" ? 1 : 0)
            .ThenByDescending(x => x.UpdatedAt);
        return (includeAll ? ordered : ordered.Take(100)).ToList();
    }

    public static int DiscardVirtualDiskJobs(string owner,
        string? directory = null)
    {
        directory ??= DirectoryPath;
        var removed = 0;
        // Goes through every job, not only the first 100. It also removes a leftover .json.tmp for
        // each matched job.
        foreach (var status in Load(true, directory).Where(s => s.OwnerSid == owner
            && s.Kind is "vhd" or "vhd-space"))
        {
            File.Delete(System.IO.Path.Combine(directory, status.Id + ".json"));
            File.Delete(System.IO.Path.Combine(directory, status.Id + ".json.tmp"));
            removed++;
        }
        return removed;
    }

    public static int ClearFolderHistory(
        IReadOnlyList<FolderJobCheckpoint> checkpoints,
        ISet<string> runningFolders, string owner,
        string? directory = null)
    {
        // An empty owner is rejected here, because an empty OwnerSid on a job would otherwise
        // match it.
        if (string.IsNullOrEmpty(owner))
            throw new UnauthorizedAccessException("Conta inválida para limpar o histórico.");
        directory ??= DirectoryPath;
        var removed = 0;
        var pending = checkpoints.Where(c => c.Pending).ToArray();
        foreach (var status in Load(true, directory).Where(s => s.Kind is "encrypt"
            or "decrypt" or "restore"))
        {
            // Jobs with no owner recorded can be cleared by any caller. Jobs owned by another
            // account are kept.
            if (status.OwnerSid.Length > 0 && status.OwnerSid != owner) continue;
            if (runningFolders.Contains(status.FolderId)) continue;
            // A pending checkpoint that has a job id protects only that job. One without a job id
            // protects every job for the same folder id or path, with the path compared ignoring
            // case.
            if (pending.Any(c => c.JobId.Length > 0 ? c.JobId == status.Id
                : c.FolderId == status.FolderId
                    || c.Path.Equals(status.Path, StringComparison.OrdinalIgnoreCase)))
                continue;
            File.Delete(System.IO.Path.Combine(directory, status.Id + ".json"));
            File.Delete(System.IO.Path.Combine(directory, status.Id + ".json.tmp"));
            removed++;
        }
        return removed;
    }
}

internal sealed record FolderJobCheckpoint(string FolderId, string JobId,
    string Path, bool Pending);
