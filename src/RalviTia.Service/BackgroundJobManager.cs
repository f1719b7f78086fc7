/*
 * Runs folder encryption, decryption and restoration jobs in the background and persists their
 * status for display and recovery. Start copies the key, registers one Work per folder id and
 * launches Run, which waits on a one-slot semaphore so jobs execute one at a time. Run drives
 * EncryptedProtection through RunCore and reports progress through throttled status saves. It maps
 * cancellation and disk-full errors to paused states and other errors to failed. Pause cancels a
 * job's token and may flag it to restore the originals; every exit from Run releases the slot if
 * it was held, removes the job and zeroes the key.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RalviTia.Admin;
using RalviTia.Crypto;

namespace RalviTia.Service;

// Runs at most one conversion or restoration at a time.
internal sealed class BackgroundJobManager
{
    private readonly CancellationToken stopToken;
    /// <summary>
    /// Active jobs by folder id; an entry here is what IsRunning reports and what makes Start
    /// reject a duplicate.
    /// </summary>
    private readonly ConcurrentDictionary<string, Work> work = new();
    /// <summary>
    /// A single slot: only the holder calls RunCore, and the other jobs wait inside Run.
    /// </summary>
    private readonly SemaphoreSlim queue = new(1, 1);

    public BackgroundJobManager(CancellationToken stoppingToken)
    {
        stopToken = stoppingToken;
    }

    public bool IsRunning(string id) => work.ContainsKey(id);

    // The operation survives service death, but after a crash the actual
    // Resume call requires the folder password again rather than storing a key.
    public void RecoverStatuses()
    {
        // Earlier statuses, keyed by job id, supply the owner because the folder record does not
        // carry it.
        var history = BackgroundJobFiles.Load().ToDictionary(j => j.Id);
        // An encrypted folder that is neither Protected nor removing its catalog had its job
        // interrupted; it is marked NeedsPassword because no key is kept across restarts.
        foreach (var folder in StateStore.Load().Where(x => x.IsEncrypted && x.Phase != "Protected" &&
            x.Phase != "RemovingCatalog"))
            BackgroundJobFiles.Save(new BackgroundJobStatus
            {
                Id = folder.JobId, FolderId = folder.Id, Path = folder.Path,
                OwnerSid = history.TryGetValue(folder.JobId, out var old) ? old.OwnerSid : "",
                Kind = folder.RestoreRequested ? "restore" : folder.JobKind,
                State = "NeedsPassword", Stage = "Informe a senha ou chave para continuar"
            });
    }

    public void Start(ProtectedFolderRecord r, byte[] key, bool verifiedCompletion = false, string owner = "")
    {
        if (stopToken.IsCancellationRequested)
            throw new IOException("O serviço está encerrando.");
        var current = new Work(r, key, stopToken, verifiedCompletion, owner);
        // On a duplicate, the key copy is zeroed and the new source is disposed before throwing,
        // leaving the running job untouched.
        if (!work.TryAdd(r.Id, current))
        {
            CryptographicOperations.ZeroMemory(current.Key);
            current.Stop.Dispose();
            throw new IOException("Esta pasta já está sendo processada.");
        }
        try
        {
            BackgroundJobFiles.Save(current.Status);
            // If saving or scheduling throws, the catch undoes the registration so the folder can
            // be started again.
            current.Task = Task.Run(() => Run(current));
        }
        catch
        {
            work.TryRemove(r.Id, out _);
            CryptographicOperations.ZeroMemory(current.Key);
            current.Stop.Dispose();
            throw;
        }
    }

    public void Pause(string id, bool restore)
    {
        if (!work.TryGetValue(id, out var current))
        {
            // With no live job a pause is a no-op, but a restore needs a key, so the caller must
            // supply the password.
            if (restore) throw new IOException("Informe a senha para restaurar a conversão pausada.");
            return;
        }
        lock (current.Gate)
        {
            if (restore && current.Record.JobKind != "encrypt")
                throw new IOException("A restauração pode ser pausada e retomada.");
            // The flag and status are set under the gate before cancelling, so Run's catch sees
            // CancelAndRestore.
            current.CancelAndRestore = restore;
            current.Status.State = restore ? "Cancelling" : "Pausing";
            current.Status.Stage = restore ? "Preparando restauração dos originais" : "Pausando com segurança";
            BackgroundJobFiles.Save(current.Status);
            try { current.Stop.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    private async Task Run(Work w)
    {
        var acquired = false;
        try
        {
            // The wait is cancellable, so a queued job can be paused or cancelled before it ever
            // runs.
            await queue.WaitAsync(w.Stop.Token);
            acquired = true;
            Change(w, "Running", "Preparando");
            RunCore(w, w.Record, w.Stop.Token, w.Restore);
            // If a cancel request arrives after the encrypt pass finished, a restore pass still
            // runs, on the re-read record and with the service token instead of the cancelled job
            // token.
            if (w.CancelAndRestore && !w.Restore)
            {
                Change(w, "Running", "Restaurando os originais");
                RunCore(w, EncryptedProtection.Read(w.Record.Id)!, stopToken, true);
            }
            Change(w, "Completed", w.VerifiedCompletion
                ? "Restauração conferida; datas e atributos não reaplicados"
                : (w.CancelAndRestore || w.Restore ? "Pasta restaurada" : "Pasta criptografada e protegida"));
        }
        catch (OperationCanceledException)
        {
            // The job token was cancelled by Pause or by service stop; only a cancel-and-restore
            // while the service keeps running restores.
            if (w.CancelAndRestore && !stopToken.IsCancellationRequested)
            {
                try
                {
                    // Cancelled while still waiting: a record still at stage Queued is restored
                    // without taking the slot; otherwise the slot is awaited first.
                    if (!acquired)
                    {
                        var queued = EncryptedProtection.Read(w.Record.Id)!;
                        if (queued.JobStage == "Queued")
                        {
                            Change(w, "Running", "Cancelando operação da fila");
                            RunCore(w, queued, stopToken, true);
                            Change(w, "Completed", "Conversão cancelada; pasta restaurada");
                            return;
                        }
                        await queue.WaitAsync(stopToken);
                        acquired = true;
                    }
                    Change(w, "Running", "Restaurando os originais");
                    RunCore(w, EncryptedProtection.Read(w.Record.Id)!, stopToken, true);
                    Change(w, "Completed", "Conversão cancelada; pasta restaurada");
                }
                catch (Exception e)
                {
                    // A restore failure during shutdown becomes a pause, otherwise a failure.
                    Change(w, stopToken.IsCancellationRequested ? "Paused" : "Failed",
                        "Restauração pendente", e.Message);
                }
            }
            else Change(w, "Paused", "Pausado; informe a senha para continuar");
        }
        catch (InsufficientTransferSpaceException e)
        {
            Change(w, "Paused", "Pausado por falta de espaço; libere espaço e use Continuar", e.Message);
        }
        catch (Microsoft.Data.Sqlite.SqliteException e) when (e.SqliteErrorCode == 13)
        {
            // SQLite result code 13 is the disk-full code, so the job pauses and can resume once
            // space is freed.
            Change(w, "Paused", "Pausado por falta de espaço; libere espaço e use Continuar",
                "O disco ficou sem espaço durante a gravação. Os dados necessários para retomar foram mantidos.");
        }
        catch (IOException e) when ((e.HResult & 0xffff) is 39 or 112)
        {
            // Windows error codes 39 and 112 are disk-full conditions, handled as a pause like the
            // case above.
            Change(w, "Paused", "Pausado por falta de espaço; libere espaço e use Continuar", e.Message);
        }
        catch (Exception e)
        {
            Change(w, "Failed", "Operação interrompida; arquivos preservados", e.Message);
        }
        finally
        {
            // The slot is released only if it was acquired, so a job cancelled while waiting
            // cannot over-release the semaphore.
            if (acquired) queue.Release();
            work.TryRemove(w.Record.Id, out _);
            CryptographicOperations.ZeroMemory(w.Key);
            w.Stop.Dispose();
        }
    }

    private static void Progress(Work w, TransferProgress p)
    {
        lock (w.Gate)
        {
            w.Status.TotalBytes = p.TotalBytes;
            // A percent is shown only for a plain encrypt: 500 of 1000 bytes gives 40 in a normal
            // stage and 89 in a "Finalizando" stage, and the clamp holds it at 99 or below until
            // Change marks the job Completed.
            w.Status.Bytes = p.Bytes;
            // Reserve the final seconds for writing, verifying, and committing.
            w.Status.OverallPercent = p.TotalBytes > 0 && w.Record.JobKind == "encrypt" &&
                !w.CancelAndRestore && !w.Restore
                ? (int)Math.Clamp(
                    p.Stage.StartsWith("Finalizando", StringComparison.Ordinal)
                        ? 80.0 + 19.0 * p.Bytes / p.TotalBytes
                        : 80.0 * p.Bytes / p.TotalBytes, 0, 99)
                : null;
            w.Status.Files = p.Files;
            w.Status.TotalFiles = p.TotalFiles;
            w.Status.Stage = p.Stage;
            // Saves are throttled to one per 500 ms; Change always saves, so the final state is
            // still written.
            if (DateTimeOffset.UtcNow - w.LastSaved >= TimeSpan.FromMilliseconds(500))
            {
                BackgroundJobFiles.Save(w.Status);
                w.LastSaved = DateTimeOffset.UtcNow;
            }
        }
    }

    // Low I/O priority keeps protection work from competing with normal writes.
    private static void RunCore(Work w, ProtectedFolderRecord record, CancellationToken token, bool restore)
    {
        // The thread priority change lasts only for this call and is reverted on dispose.
        using var priority = new BackgroundPriority();
        // A verified completion takes its own path and ignores the restore flag.
        if (w.VerifiedCompletion)
        {
            EncryptedProtection.CompleteVerifiedRestoration(record, w.Key, token, p =>
                Progress(w, p));
            return;
        }
        EncryptedProtection.Run(record, w.Key, p =>
            Progress(w, p), token, restore, w.Status.OwnerSid);
    }

    private static void Change(Work w, string state, string stage, string error = "")
    {
        lock (w.Gate)
        {
            w.Status.State = state; w.Status.Stage = stage; w.Status.Error = error;
            // Completed forces the counters to their totals and the percent to 100.
            if (state == "Completed")
            {
                w.Status.Bytes = w.Status.TotalBytes;
                w.Status.OverallPercent = 100;
                w.Status.Files = w.Status.TotalFiles;
            }
            BackgroundJobFiles.Save(w.Status);
        }
    }

    public Task StopAsync()
    {
        // Cancels each job's own token, then waits until every Run has finished its cleanup.
        return Task.WhenAll(work.Values.Select(w =>
        {
            try { w.Stop.Cancel(); } catch (ObjectDisposedException) { }
            return w.Task;
        }).ToArray());
    }

    /// <summary>
    /// Encrypted folders that are not Protected count as having unfinished work, and running job
    /// ids are passed along with them.
    /// </summary>
    public int ClearHistory(string owner) =>
        BackgroundJobFiles.ClearFolderHistory(StateStore.Load().Select(r => new FolderJobCheckpoint(
            r.Id, r.JobId, r.Path, r.IsEncrypted && r.Phase != "Protected")).ToList(), work.Keys.ToHashSet(), owner);

    private sealed class Work
    {
        public readonly ProtectedFolderRecord Record;
        public readonly byte[] Key;
        public readonly CancellationTokenSource Stop;
        public readonly object Gate = new();
        public readonly bool Restore;
        public bool CancelAndRestore;
        public readonly bool VerifiedCompletion;
        public Task Task = Task.CompletedTask;
        public DateTimeOffset LastSaved;
        public readonly BackgroundJobStatus Status;
        public Work(ProtectedFolderRecord record, byte[] key, CancellationToken token, bool verifiedCompletion, string owner)
        {
            Record = record;
            // The key is cloned so Run can zero its copy without touching the caller's array.
            Key = (byte[])key.Clone();
            Stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A job restores when restoration was requested or when it is a decrypt job.
            Restore = record.RestoreRequested || record.JobKind == "decrypt";
            VerifiedCompletion = verifiedCompletion;
            Status = new BackgroundJobStatus
            {
                Id = record.JobId, FolderId = record.Id, Path = record.Path,
                Kind = record.RestoreRequested ? "restore" : record.JobKind, OwnerSid = owner
            };
        }
    }
}

/// <summary>
/// Changes the current thread's priority on creation and reverts it on Dispose only if the first
/// call succeeded; both calls target the current thread, so it must be created and disposed on the
/// same thread, as RunCore's using does.
/// </summary>
internal sealed class BackgroundPriority : IDisposable
{
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetThreadPriority(IntPtr thread, int priority);
    private readonly bool changed = SetThreadPriority(GetCurrentThread(), 0x10000);
    public void Dispose()
    {
        if (changed) SetThreadPriority(GetCurrentThread(), 0x20000);
    }
}
