/*
 * Coordinates password unlock prompts for protected folders, per user session. Authorize resolves
 * the caller's session and returns an existing lease if the persisted folder record already shows
 * a live unlock for that session. Otherwise it joins or creates one Pending request keyed by
 * folder and session, whose Lazy decision runs WaitForPassword once; that method publishes a
 * prompt and polls every 120 ms. TryCompletePassword runs the grant callback under the request's
 * gate and stores the lease the poller hands to every waiter. Cancel and CancelFolder end waits
 * early, and a request that ends without a lease blocks new prompts for that key for three
 * seconds.
 */
using System.Collections.Concurrent;

namespace RalviTia.Service;

// Uses one stop token plus a password timeout (30 seconds unless configured).
// An approval only lets an existing same-session unlock continue.
internal sealed class AuthorizationBroker
{
    /// <summary>
    /// Reads the current folder record; it is called again at each check so phase and unlock state
    /// are always re-read rather than cached.
    /// </summary>
    private readonly Func<string, ProtectedFolderRecord?> folderReader;
    /// <summary>
    /// Maps a process id to its session id; a throw or a non-positive result makes Authorize refuse
    /// without prompting.
    /// </summary>
    private readonly Func<int, int> sessionResolver;
    private readonly Action<UnlockRequest, int> promptPublisher;
    private readonly CancellationToken stopToken;
    /// <summary>
    /// CreateRequest uses this value first, then timeoutReader, then 30 seconds.
    /// </summary>
    private readonly TimeSpan? fixedTimeout;
    private readonly Action<UnlockRequest, int>? promptFinisher;
    private readonly Func<TimeSpan>? timeoutReader;
    /// <summary>
    /// One Pending per "folderId:session" key, removed in WaitForPassword's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, Pending> pending = new();
    /// <summary>
    /// Last-use time per "folderId:unlockToken", seeded from the record's LastActivityAt and
    /// refreshed by each successful GetLease, so idle expiry counts from in-memory use.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> activity = new();
    /// <summary>
    /// Per key, the time before which Authorize returns null without prompting after a request
    /// ended with no lease.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> rejectedUntil = new();
    /// <summary>
    /// GetLease ignores unlocks whose LastActivityAt is earlier than this broker's creation.
    /// </summary>
    private readonly DateTimeOffset started = DateTimeOffset.UtcNow;

    public AuthorizationBroker(Func<string, ProtectedFolderRecord?> readFolder,
        Func<int, int> resolveSession, Action<UnlockRequest, int> publishPrompt,
        CancellationToken stoppingToken, TimeSpan? passwordTimeout = null,
        Action<UnlockRequest, int>? finishedPrompt = null,
        Func<TimeSpan>? readPasswordTimeout = null)
    {
        folderReader = readFolder;
        sessionResolver = resolveSession;
        promptPublisher = publishPrompt;
        stopToken = stoppingToken;
        fixedTimeout = passwordTimeout;
        promptFinisher = finishedPrompt;
        timeoutReader = readPasswordTimeout;
    }

    // Callers wait for a single password decision. Failed folders are briefly
    // suppressed so repeated opens do not re-prompt.
    public AuthLease? Authorize(string folderId, int pid, string? attempted)
    {
        int session;
        // A resolver exception is treated the same as having no session.
        try { session = sessionResolver(pid); }
        catch { return null; }
        if (session <= 0 || stopToken.IsCancellationRequested) return null;
        // A valid unlock wins without prompting, and the GetLease call also refreshes its activity
        // time.
        if (GetLease(folderId, session) is AuthLease existing) return existing;
        var folder = folderReader(folderId);
        if (folder is not { Phase: "Protected" })
            return null;
        // Folders with a non-empty virtual backing file never get a prompt from this path.
        if (folder.VirtualBackingFile.Length > 0) return null;

        // One session may have one outstanding password request per folder.
        var key = folderId + ":" + session;
        if (rejectedUntil.TryGetValue(key, out var retryAt) && DateTimeOffset.UtcNow < retryAt)
            return null;
        // A fresh request is built on every call, but GetOrAdd keeps whichever was stored first;
        // the loser disposes its own token source, so only the stored request's timer stays live.
        var item = CreateRequest(folderId, session, attempted, pid);
        var waiting = pending.GetOrAdd(key, item);
        if (!ReferenceEquals(waiting, item)) item.Cancel.Dispose();
        // Blocks this thread on the shared Lazy, so every same-key caller gets the one result;
        // cancellation becomes null.
        try { return waiting.Decision.Value.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { return null; }
    }

    // A second same-session opener may arrive while this request waits and
    // shares its outcome: approved, denied, cancelled, or timed out once.
    private async Task<AuthLease?> WaitForPassword(string key, string folderId, Pending item)
    {
        try
        {
            var folder = folderReader(folderId);
            // Rechecked before publishing so a folder that has left Protected is never prompted
            // for.
            if (folder is not { Phase: "Protected" }) return null;
            item.Cancel.Token.ThrowIfCancellationRequested();
            promptPublisher(item.Request, item.Session);
            while (true)
            {
                // Under the gate, so a grant in TryCompletePassword and its Approved assignment
                // are seen together.
                lock (item.Gate)
                {
                    if (stopToken.IsCancellationRequested) return null;
                    if (item.Approved is AuthLease approved) return approved;
                    item.Cancel.Token.ThrowIfCancellationRequested();
                    if (DateTimeOffset.UtcNow >= item.Request.ExpiresAt ||
                        folderReader(folderId) is not { Phase: "Protected" })
                        return null;
                    // If the session became unlocked by any other route, that lease is returned
                    // instead of waiting out the timeout.
                    if (GetLease(folderId, item.Session) is AuthLease shared) return shared;
                }
                // The delay is cut short by timeout, Cancel, CancelFolder or the stop token, which
                // jumps to the catch below.
                await Task.Delay(120, item.Cancel.Token);
            }
        }
        catch (OperationCanceledException)
        {
            lock (item.Gate)
            {
                // A grant can land just as the token fires; it is still returned if Check confirms
                // the persisted unlock matches.
                if (!stopToken.IsCancellationRequested && item.Approved is AuthLease approved && Check(approved))
                    return approved;
            }
            return null;
        }
        finally
        {
            lock (item.Gate)
            {
                // Any ending without approval or a live lease sets the back-off; a timeout at time
                // T blocks new prompts for this key until T plus 3 seconds.
                if (item.Approved is null && GetLease(folderId, item.Session) is null)
                    rejectedUntil[key] = DateTimeOffset.UtcNow.AddSeconds(3);
                // Removing under the gate means TryCompletePassword, which re-reads pending inside
                // the same gate, cannot grant a request that is being torn down.
                pending.TryRemove(key, out _);
                item.Cancel.Dispose();
            }
            // Exceptions from the finisher are swallowed so they cannot replace the decision.
            try { promptFinisher?.Invoke(item.Request, item.Session); } catch { }
        }
    }

    private Pending CreateRequest(string folderId, int session, string? attempted, int pid)
    {
        var folder = folderReader(folderId);
        var now = DateTimeOffset.UtcNow;
        // With neither a fixed value nor a reader, the timeout is 30 s, so ExpiresAt is now plus
        // 30 s and the token source also fires at 30 s.
        var timeout = fixedTimeout ?? timeoutReader?.Invoke() ?? TimeSpan.FromSeconds(30);
        var item = new Pending
        {
            Request = new UnlockRequest
            {
                Path = folder?.Path ?? "",
                AttemptedObject = attempted,
                ProcessName = pid.ToString(),
                CreatedAt = now,
                ExpiresAt = now + timeout
            },
            Session = session,
            Cancel = CancellationTokenSource.CreateLinkedTokenSource(stopToken),
            Decision = null!
        };
        item.Cancel.CancelAfter(timeout);
        // ExecutionAndPublication ensures WaitForPassword starts at most once, even when several
        // callers read Value concurrently; the key rebuilt here matches Authorize's key.
        item.Decision = new Lazy<Task<AuthLease?>>(() => WaitForPassword(folderId + ":" + session, folderId, item),
            LazyThreadSafetyMode.ExecutionAndPublication);
        return item;
    }

    private AuthLease? GetLease(string folderId, int session)
    {
        var folder = folderReader(folderId);
        // A lease needs all of these: Protected phase, unlocked, the same session, a non-empty
        // token, and activity no older than broker start.
        if (folder is null || folder.Phase != "Protected" || !folder.IsUnlocked ||
            folder.UnlockSessionId != session || string.IsNullOrEmpty(folder.UnlockToken) ||
            folder.LastActivityAt is null || folder.LastActivityAt.Value < started)
            return null;
        var last = activity.GetOrAdd(folderId + ":" + folder.UnlockToken!, folder.LastActivityAt.Value);
        // A zero or negative IdleTimeoutMinutes disables idle expiry; with 5 and a last use
        // exactly 5 minutes ago, the result is null.
        if (folder.IdleTimeoutMinutes > 0 &&
            DateTimeOffset.UtcNow - last >= TimeSpan.FromMinutes(folder.IdleTimeoutMinutes))
            return null;
        // A successful lookup counts as activity, so each Authorize or Check call extends the idle
        // window.
        activity[folderId + ":" + folder.UnlockToken!] = DateTimeOffset.UtcNow;
        return new AuthLease(folderId, session, folder.UnlockToken!);
    }

    // Returns whether the exact persisted unlock still matches.
    public bool Check(AuthLease lease)
    {
        var folder = folderReader(lease.FolderId);
        // Token equality ties the lease to one exact unlock; a relock followed by a new unlock
        // with another token fails, even in the same session.
        return folder?.UnlockToken == lease.Token
            && GetLease(lease.FolderId, lease.SessionId) is not null;
    }

    public DateTimeOffset LastActivity(ProtectedFolderRecord folder)
    {
        // Prefers the in-memory time, then the record's LastActivityAt, then the broker's start
        // time.
        return activity.TryGetValue(folder.Id + ":" + folder.UnlockToken, out var value) ? value
            : folder.LastActivityAt ?? started;
    }

    // Completes one request under its gate. Only the matching request ID may
    // grant, and expiry is checked again before granting.
    public bool TryCompletePassword(string folderId, string requestId, int session, Action grant)
    {
        if (!pending.TryGetValue(folderId + ":" + session, out var item)) return false;
        lock (item.Gate)
        {
            // Re-read under the gate because the request may have been removed or replaced between
            // the first lookup and taking the lock.
            if (!pending.TryGetValue(folderId + ":" + session, out var current) ||
                !ReferenceEquals(current, item) || item.Request.RequestId != requestId ||
                item.Approved is not null || item.Cancel.IsCancellationRequested ||
                stopToken.IsCancellationRequested || DateTimeOffset.UtcNow >= item.Request.ExpiresAt)
                return false;
            var folder = folderReader(folderId);
            if (folder is not { Phase: "Protected" })
                return false;
            // grant runs first so the record shows the unlock; GetLease then builds the lease from
            // it, and false is returned if no valid unlock resulted.
            grant();
            item.Approved = GetLease(folderId, session);
            return item.Approved is not null;
        }
    }

    // The request ID keeps a late cancellation from affecting another request.
    public void Cancel(string requestId, int session)
    {
        // Matches both session and request id, and leaves an already approved request alone.
        foreach (var item in pending.Values)
            if (item.Session == session && item.Request.RequestId == requestId)
                lock (item.Gate)
                {
                    // The source may already have been disposed by WaitForPassword's cleanup.
                    try { if (item.Approved is null) item.Cancel.Cancel(); }
                    catch (ObjectDisposedException) { }
                }
    }

    public void CancelFolder(string path)
    {
        // Path comparison ignores case, and every matching request is cancelled in any session,
        // approved or not.
        foreach (var item in pending.Values)
            if (string.Equals(item.Request.Path, path, StringComparison.OrdinalIgnoreCase))
                lock(item.Gate)
                try { item.Cancel.Cancel(); }
                catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Holds the shared state of one prompt; Gate orders Approved, cancellation and removal against
    /// the poller's checks.
    /// </summary>
    private sealed class Pending
    {
        public required UnlockRequest Request;
        public required int Session;
        public required CancellationTokenSource Cancel;
        public required Lazy<Task<AuthLease?>> Decision;
        public AuthLease? Approved;
        public readonly object Gate = new();
    }
}
