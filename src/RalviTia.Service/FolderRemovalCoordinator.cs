/*
 * Removes a protected folder's registration in two steps without restoring its files. Prepare
 * checks that the folder is idle and takes an inventory of its storage. It then stores a pending
 * confirmation under a random token, tied to the user, session, delete option, a JSON snapshot of
 * the record and that inventory, and valid for three minutes. Confirm uses up the token, checks
 * that nothing has changed, then backs up, quiesces, checks the inventory again, cleans up and
 * commits. Any mismatch throws before cleanup. The pending dictionary is shared between calls and
 * guarded by its own lock.
 */
using System.Text.Json;

namespace RalviTia.Service;

internal sealed record FolderStorageObject(string Path, string Identity);

internal sealed class FolderRemovalCoordinator
{
    IFolderRemovalHost host;
    Func<DateTimeOffset>? clock;
    readonly Dictionary<string, Pending> pending;

    public FolderRemovalCoordinator(IFolderRemovalHost host, Func<DateTimeOffset>? clock = null)
    {
        this.host = host;
        this.clock = clock;
        pending = [];
    }

    /// <summary>
    /// Uses the injected clock when one was given, otherwise the current UTC time; expiry checks in
    /// both steps depend on it.
    /// </summary>
    DateTimeOffset Now => clock is null ? DateTimeOffset.UtcNow : clock();

    /// <summary>
    /// The serialized JSON acts as a snapshot, and Confirm compares the strings to detect any
    /// change to the record since Prepare.
    /// </summary>
    private static string State(ProtectedFolderRecord record) => JsonSerializer.Serialize(record);

    public FolderRemovalPreview Prepare(string path, bool deleting, string user, int session)
    {
        ProtectedFolderRecord record = host.Find(path);
        if (host.Busy(record.Id))
            throw new IOException("Pause a operação desta pasta e aguarde sua interrupção antes de remover o cadastro.");
        IReadOnlyList<FolderStorageObject> inventory = host.Inspect(record, deleting);
        string token;
        lock (pending)
        {
            // Expired entries are purged first so stale tokens don't count toward the 128-entry
            // cap checked next.
            foreach (string key in pending.Where(p => p.Value.Expires <= Now).Select(p => p.Key).ToArray()) pending.Remove(key);
            if (pending.Count >= 128)
                throw new IOException("Há muitas confirmações pendentes. Aguarde alguns minutos e tente novamente.");
            // 16 random bytes become a 32-character hexadecimal token.
            token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            pending[token] = new(user, session, State(record), deleting, inventory, Now.AddMinutes(3));
        }
        return new(token, record.Path, record.StoragePath, record.StagingPath, deleting,
            deleting
                ? "Os restos identificados do armazenamento serão apagados. Essa ação não restaura nem descriptografa arquivos."
                : "Os dados que ainda existirem no armazenamento serão preservados. Essa ação não restaura nem descriptografa arquivos.");
    }

    public string Confirm(string path, string token, bool deleting, string user, int session)
    {
        Pending? request;
        // The token is removed before validation, so each token works at most once, even when the
        // checks below fail.
        lock (pending) pending.Remove(token, out request);
        if (request is null || request.User != user || request.Session != session ||
            request.Deleting != deleting || request.Expires <= Now)
            throw new IOException("A confirmação expirou ou não pertence a esta sessão/opção. Repita Remover cadastro sem restaurar.");
        ProtectedFolderRecord record = host.Find(path);
        if (State(record) != request.State || host.Busy(record.Id))
            throw new IOException("O cadastro ou a operação da pasta mudou. Nada foi apagado; repita a conferência.");
        // SequenceEqual compares the lists element by element with record value equality, so the
        // order and each Path and Identity must match.
        if (!host.Inspect(record, deleting).SequenceEqual(request.Storage))
            throw new IOException("O armazenamento mudou depois da conferência. Nada foi apagado; repita a operação.");
        host.Backup(record);
        host.Quiesce(record);
        // The inventory is checked again because storage may change between the first check and
        // the end of Quiesce.
        if (!host.Inspect(record, deleting).SequenceEqual(request.Storage))
            throw new IOException("O armazenamento mudou durante o encerramento. Cadastro conservado para nova conferência.");
        string storageResult = host.Cleanup(record, request.Storage, deleting);
        host.Commit(record);
        return "Cadastro removido sem restaurar os arquivos. " + storageResult;
    }

    private sealed record Pending(string User, int Session, string State, bool Deleting,
        IReadOnlyList<FolderStorageObject> Storage, DateTimeOffset Expires);
}
