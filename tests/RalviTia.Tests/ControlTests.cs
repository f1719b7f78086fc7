/*
 * Tests the service's control layer. ControlCommandHandler turns each ControlRequest and the
 * caller's session into a numeric result code, and it calls IControlOperations only after the
 * request passes its checks. ControlProtocol frames messages on a stream, AuthorizationBroker
 * shares one unlock prompt per folder and issues leases, and FolderRemovalCoordinator runs removal
 * as a prepare step followed by a confirm step. The handler and its broker both read the same
 * folder record, so tests change that record's fields between requests to steer each check. The
 * recorded Calls list is then compared with the expected sequence of operations.
 */
using System.Buffers.Binary;
using System.Text.Json;
using RalviTia.Service;

namespace RalviTia.Tests;

public sealed class ControlTests
{
    /// <summary>
    /// The session id the broker's pid-to-session function returns for every pid. Handler calls
    /// pass it as the caller's session, and session 0 is used to test a refused caller.
    /// </summary>
    private const int Session = 3;
    private readonly FakeOperations operations = new();
    private readonly ProtectedFolderRecord folder = new() { Id = Guid.NewGuid().ToString("N"), Path = "C:\\Dados", Phase = "Protected" };

    /// <summary>
    /// When prompts is given, it collects every UnlockRequest the broker raises, under a lock
    /// because Authorize runs on several tasks at once. Without a list, the lambda locks a
    /// throwaway list and adds nothing. The default timeout is 10 seconds.
    /// </summary>
    private static AuthorizationBroker Broker(Func<string, ProtectedFolderRecord?> read, List<UnlockRequest>? prompts = null, TimeSpan? timeout = null,
        CancellationToken stop = default)
        => new(read, pid => Session, (request, session) => { lock (prompts ?? []) prompts?.Add(request); }, stop, timeout ?? TimeSpan.FromSeconds(10));

    /// <summary>
    /// Points operations at the shared folder so that Find returns it, then builds the handler with
    /// a broker that reads the same record.
    /// </summary>
    private ControlCommandHandler Handler()
    {
        operations.Folder = folder;
        return new ControlCommandHandler(operations, Broker(_ => folder));
    }

    /// <summary>
    /// The request targets C:\Dados and expires 30 seconds from now; change lets each case alter
    /// one field before the request is handled.
    /// </summary>
    private static ControlRequest Request(string command, string password = "", Action<ControlRequest>? change = null)
    {
        var request = new ControlRequest { Command = command, Path = "C:\\Dados", Password = password, ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(30) };
        change?.Invoke(request);
        return request;
    }

    [Fact]
    public void HandlerRefusesMalformedRequests()
    {
        var handler = Handler();
        // Session 0, a null password, a 33-character RequestId and an unknown command all give
        // code 1. The same status request from Session succeeds, and none of these requests
        // reaches operations.
        Assert.Equal(1, handler.Handle(Request("startup-status"), 0).Code);
        Assert.Equal(1, handler.Handle(Request("startup-status", change: r => r.Password = null!), Session).Code);
        Assert.Equal(1, handler.Handle(Request("startup-status", change: r => r.RequestId = new string('a', 33)), Session).Code);
        Assert.Equal(1, handler.Handle(Request("formatar"), Session).Code);
        Assert.Equal(0, handler.Handle(Request("startup-status"), Session).Code);
        Assert.Empty(operations.Calls);
    }

    [Fact]
    public void UnlockChecksTimeWindowPhaseAndPassword()
    {
        var handler = Handler();
        // A negative idle timeout gives 1. A missing expiry, an expiry five minutes out or a
        // RequestId the broker never issued gives 3, while a 30-second expiry passes. A wrong
        // folder password gives 2. Only the valid request reaches Unlock, with 15 minutes and
        // session 3.
        Assert.Equal(1, handler.Handle(Request("unlock", "pasta", r => r.IdleTimeoutMinutes = -1), Session).Code);
        Assert.Equal(3, handler.Handle(Request("unlock", "pasta", r => r.ExpiresAt = null), Session).Code);
        Assert.Equal(3, handler.Handle(Request("unlock", "pasta", r => r.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5)), Session).Code);
        Assert.Equal(2, handler.Handle(Request("unlock", "errada"), Session).Code);
        Assert.Equal(3, handler.Handle(Request("unlock", "pasta", r => r.RequestId = Guid.NewGuid().ToString("N")), Session).Code);
        Assert.Equal(0, handler.Handle(Request("unlock", "pasta", r => r.IdleTimeoutMinutes = 15), Session).Code);
        Assert.Equal(["unlock C:\\Dados 15 3"], operations.Calls);
        // A folder in the Decrypting phase refuses unlock with code 1, even when the password is
        // correct.
        folder.Phase = "Decrypting";
        Assert.Equal(1, handler.Handle(Request("unlock", "pasta"), Session).Code);
    }

    [Fact]
    public void ProtectNeedsPreparationAndAFolderPassword()
    {
        var handler = Handler();
        // Until CanProtect reports true, protect gives 4 and calls nothing. After that, a
        // whitespace-only folder password gives 1, and Encrypt routes the request to
        // ProtectEncrypted instead of Protect.
        Assert.Equal(4, handler.Handle(Request("protect", change: r => r.NewFolderPassword = "1234"), Session).Code);
        operations.Prepared = true;
        Assert.Equal(1, handler.Handle(Request("protect", change: r => r.NewFolderPassword = "   "), Session).Code);
        Assert.Equal(0, handler.Handle(Request("protect", change: r => r.NewFolderPassword = "1234"), Session).Code);
        Assert.Equal(0, handler.Handle(Request("protect", change: r => { r.NewFolderPassword = "1234"; r.Encrypt = true; }), Session).Code);
        Assert.Equal(["protect C:\\Dados", "protect-encrypted C:\\Dados"], operations.Calls);
        // When Protect throws CloudRiskConsentRequiredException, the handler returns
        // CloudRiskPolicy.ConfirmationRequiredCode.
        operations.CloudRisk = true;
        Assert.Equal(CloudRiskPolicy.ConfirmationRequiredCode, handler.Handle(Request("protect", change: r => r.NewFolderPassword = "1234"), Session).Code);
    }

    [Fact]
    public void MasterPasswordCommandsAndRelock()
    {
        var handler = Handler();
        // The timeout range is checked before the password: 4 seconds gives 1 even with the right
        // master password, while 30 seconds with a wrong password gives 2.
        Assert.Equal(1, handler.Handle(Request("save-settings", "mestra", r => r.PasswordTimeoutSeconds = 4), Session).Code);
        Assert.Equal(2, handler.Handle(Request("save-settings", "errada", r => r.PasswordTimeoutSeconds = 30), Session).Code);
        Assert.Equal(0, handler.Handle(Request("save-settings", "mestra", r => r.PasswordTimeoutSeconds = 30), Session).Code);
        Assert.Equal(2, handler.Handle(Request("authorize-exit", "errada"), Session).Code);
        // A successful authorize-exit suppresses the tray for the caller's session, which is
        // recorded as suppress 3.
        Assert.Equal(0, handler.Handle(Request("authorize-exit", "mestra"), Session).Code);
        // While CanProtect is false, protection-status gives 4 and records no call.
        Assert.Equal(4, handler.Handle(Request("protection-status"), Session).Code);
        Assert.Equal(0, handler.Handle(Request("prepare-protection", "mestra"), Session).Code);
        // The preview comes back as JSON in Message and carries DeleteRemnants through.
        var preview = JsonSerializer.Deserialize<FolderRemovalPreview>(handler.Handle(Request("forget-folder-prepare", "mestra", r => r.DeleteRemnants = true), Session).Message)!;
        Assert.True(preview.DeleteRemnants);
        // The folder is unlocked by another session, so relock from Session gives 1 and Relock is
        // never called.
        folder.IsUnlocked = true; folder.UnlockSessionId = Session + 1;
        Assert.Equal(1, handler.Handle(Request("relock"), Session).Code);
        Assert.Equal(["settings 30", "suppress 3", "prepare", "forget-prepare C:\\Dados True"], operations.Calls);
    }

    [Fact]
    public void JobCommandsNeedAnEncryptedFolderInTheRightStage()
    {
        var handler = Handler();
        // The password is correct, so the 1 here comes from the folder not being encrypted.
        Assert.Equal(1, handler.Handle(Request("resume-job", "pasta"), Session).Code);
        folder.IsEncrypted = true;
        Assert.Equal(2, handler.Handle(Request("cancel-job", "errada"), Session).Code);
        Assert.Equal(0, handler.Handle(Request("cancel-job", "pasta"), Session).Code);
        // In the Protected phase this gives 1; it succeeds once the phase, job stage and restore
        // flag are set as on the next line.
        Assert.Equal(1, handler.Handle(Request("complete-verified-restore", "pasta"), Session).Code);
        folder.Phase = "Decrypting"; folder.JobStage = "RestoringAcl"; folder.RestoreRequested = true;
        Assert.Equal(0, handler.Handle(Request("complete-verified-restore", "pasta"), Session).Code);
        // EconomizeSpace is passed on to Unprotect as its second argument.
        Assert.Equal(0, handler.Handle(Request("unprotect", "pasta", r => r.EconomizeSpace = true), Session).Code);
        Assert.Equal(["cancel C:\\Dados", "complete C:\\Dados", "unprotect C:\\Dados True"], operations.Calls);
    }

    [Fact]
    public async Task ProtocolRoundTripsAndRefusesOversizedFrames()
    {
        using var stream = new MemoryStream();
        // A round trip through one stream preserves Command and an ExpiresAt at the Unix epoch.
        await ControlProtocol.WriteAsync(stream, new ControlRequest { Command = "unlock", ExpiresAt = DateTimeOffset.UnixEpoch }, default);
        stream.Position = 0;
        var read = await ControlProtocol.ReadAsync<ControlRequest>(stream, default);
        Assert.Equal(("unlock", DateTimeOffset.UnixEpoch), (read.Command, read.ExpiresAt));

        var header = new byte[4];
        // A little-endian length prefix one above MaximumMessage is refused as invalid data before
        // any body is read.
        BinaryPrimitives.WriteInt32LittleEndian(header, ControlProtocol.MaximumMessage + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => ControlProtocol.ReadAsync<ControlResponse>(new MemoryStream(header), default));
        // The header announces 10 bytes but only one follows, so the read fails with
        // EndOfStreamException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => ControlProtocol.ReadAsync<ControlResponse>(new MemoryStream(new byte[] { 10, 0, 0, 0, 1 }), default));
        // Writing is bounded too: a string of MaximumMessage characters is refused with
        // InvalidDataException instead of being sent.
        await Assert.ThrowsAsync<InvalidDataException>(() => ControlProtocol.WriteAsync(new MemoryStream(), new string('x', ControlProtocol.MaximumMessage), default));
    }

    [Fact]
    public async Task BrokerSharesOnePromptAndGrantsOnlyTheMatchingRequest()
    {
        var prompts = new List<UnlockRequest>();
        var broker = Broker(_ => folder, prompts);
        // Two callers ask for the same folder at the same time; the broker raises one prompt, and
        // both wait on it.
        var first = Task.Run(() => broker.Authorize(folder.Id, 1, "a.txt"));
        var second = Task.Run(() => broker.Authorize(folder.Id, 2, "b.txt"));
        while (prompts.Count == 0) await Task.Delay(10);
        // An extra 100 ms lets a second prompt appear, if one were raised, before the count is
        // checked.
        await Task.Delay(100);
        Assert.Single(prompts);
        // A RequestId the broker never issued is refused. The matching id runs the callback, which
        // marks the folder unlocked for Session with token t, and that releases both waiters.
        Assert.False(broker.TryCompletePassword(folder.Id, Guid.NewGuid().ToString("N"), Session, () => { }));
        Assert.True(broker.TryCompletePassword(folder.Id, prompts[0].RequestId, Session, () =>
        {
            folder.IsUnlocked = true; folder.UnlockSessionId = Session; folder.UnlockToken = "t"; folder.LastActivityAt = DateTimeOffset.UtcNow;
        }));
        var leases = await Task.WhenAll(first, second);
        // Both leases carry the folder id, the session and the token that the callback set.
        Assert.All(leases, lease => Assert.Equal(new AuthLease(folder.Id, Session, "t"), lease));
        Assert.True(broker.Check(leases[0]!));
        // Check compares the lease with the record's current token, so changing UnlockToken
        // invalidates a lease issued earlier.
        folder.UnlockToken = "outro";
        Assert.False(broker.Check(leases[0]!));
    }

    [Fact]
    public async Task BrokerDeniesOnCancelTimeoutAndForVirtualVolumes()
    {
        var prompts = new List<UnlockRequest>();
        var broker = Broker(_ => folder, prompts);
        var waiting = Task.Run(() => broker.Authorize(folder.Id, 1, null));
        while (prompts.Count == 0) await Task.Delay(10);
        // Cancelling the prompt makes the waiting Authorize return null. An immediate retry also
        // returns null without raising a second prompt.
        broker.Cancel(prompts[0].RequestId, Session);
        Assert.Null(await waiting);
        Assert.Null(broker.Authorize(folder.Id, 1, null));
        Assert.Single(prompts);

        // With a 200 ms timeout and no answer, Authorize returns null. A folder with
        // VirtualBackingFile set is denied as well.
        var quick = Broker(_ => folder, timeout: TimeSpan.FromMilliseconds(200));
        Assert.Null(quick.Authorize(folder.Id, 1, null));
        folder.VirtualBackingFile = "C:\\a.vhdx";
        Assert.Null(Broker(_ => folder).Authorize(folder.Id, 1, null));
    }

    [Fact]
    public void RemovalConfirmsOnlyTheSameCheckForTheSameCaller()
    {
        var now = DateTimeOffset.UtcNow;
        var host = new FakeRemovalHost(folder);
        // The clock lambda captures the local now, so advancing it moves the coordinator's time.
        var removals = new FolderRemovalCoordinator(host, () => now);
        // Each case starts from a fresh Prepare. A different caller string, a changed
        // DeleteRemnants flag, storage that changed after the preview and a confirm four minutes
        // later each make Confirm throw IOException.
        var preview = removals.Prepare(folder.Path, true, "S-1", Session);
        Assert.Throws<IOException>(() => removals.Confirm(folder.Path, preview.Token, true, "S-2", Session));
        preview = removals.Prepare(folder.Path, true, "S-1", Session);
        Assert.Throws<IOException>(() => removals.Confirm(folder.Path, preview.Token, false, "S-1", Session));
        preview = removals.Prepare(folder.Path, true, "S-1", Session);
        // Inspect now reports an object that was not there at Prepare, so the preview no longer
        // matches the storage.
        host.Storage = [new("C:\\RalviTia.Dados\\x", "outra")];
        Assert.Throws<IOException>(() => removals.Confirm(folder.Path, preview.Token, true, "S-1", Session));
        host.Storage = [];
        preview = removals.Prepare(folder.Path, true, "S-1", Session);
        now = now.AddMinutes(4);
        Assert.Throws<IOException>(() => removals.Confirm(folder.Path, preview.Token, true, "S-1", Session));
        preview = removals.Prepare(folder.Path, true, "S-1", Session);
        // A matching confirm runs backup, quiesce, cleanup with deleting true, and commit in that
        // order. Its message starts with Cadastro removido.
        Assert.StartsWith("Cadastro removido", removals.Confirm(folder.Path, preview.Token, true, "S-1", Session));
        Assert.Equal(["backup", "quiesce", "cleanup True", "commit"], host.Calls);
        // While the host reports the folder as busy, even Prepare is refused.
        host.Busy_ = true;
        Assert.Throws<IOException>(() => removals.Prepare(folder.Path, false, "S-1", Session));
    }

    [Fact]
    public void RemovalChecksPrepareAndConfirmFromSeveralConnections()
    {
        var removals = new FolderRemovalCoordinator(new FakeRemovalHost(folder));
        // Twenty thousand parallel prepare and confirm pairs share one coordinator with the
        // default clock. Every confirm from the wrong caller must be refused with the message
        // starting A confirmação expirou, so no concurrent prepare lets a mismatched confirm
        // through.
        Parallel.For(0, 20_000, _ =>
        {
            var preview = removals.Prepare(folder.Path, true, "S-1", Session);
            var refused = Assert.Throws<IOException>(() => removals.Confirm(folder.Path, preview.Token, true, "S-2", Session));
            Assert.StartsWith("A confirmação expirou", refused.Message);
        });
    }

    /// <summary>
    /// Each operation is recorded as a short string in Calls. VerifyMaster accepts only mestra and
    /// VerifyFolder only pasta, Prepared drives CanProtect, and CloudRisk makes Protect throw.
    /// </summary>
    private sealed class FakeOperations : IControlOperations
    {
        public ProtectedFolderRecord Folder = new();
        public bool Prepared, CloudRisk;
        public readonly List<string> Calls = [];
        public ProtectedFolderRecord? Find(string path) => Folder;
        public bool VerifyMaster(string password) => password == "mestra";
        public bool VerifyFolder(ProtectedFolderRecord folder, string password) => password == "pasta";
        public void Protect(string path, string folderPassword)
        {
            if (CloudRisk) throw new CloudRiskConsentRequiredException("nuvem");
            Calls.Add("protect " + path);
        }
        public void ProtectEncrypted(ControlRequest request, int session) => Calls.Add("protect-encrypted " + request.Path);
        public void Unlock(string path, int idleMinutes, int session) => Calls.Add($"unlock {path} {idleMinutes} {session}");
        public void Relock(string path) => Calls.Add("relock " + path);
        public void Unprotect(string path, bool economizeSpace = false) => Calls.Add($"unprotect {path} {economizeSpace}");
        public void SaveSettings(int timeoutSeconds) => Calls.Add("settings " + timeoutSeconds);
        public void SuppressTray(int session) => Calls.Add("suppress " + session);
        public void ResumeTray(int session) => Calls.Add("resume " + session);
        public bool CanProtect() => Prepared;
        public void PrepareProtection(string password) => Calls.Add("prepare");
        public void CompleteVerifiedRestoration(string path) => Calls.Add("complete " + path);
        public void CancelJob(string path, int session) => Calls.Add("cancel " + path);
        public FolderRemovalPreview PrepareFolderRemoval(string path, bool deleteRemnants)
        {
            Calls.Add($"forget-prepare {path} {deleteRemnants}");
            return new("t", path, "s", "", deleteRemnants, "nota");
        }
    }

    /// <summary>
    /// Inspect returns a copy of Storage, so a test can replace Storage between Prepare and
    /// Confirm. Busy_ answers every Busy query, and actions are recorded in Calls.
    /// </summary>
    private sealed class FakeRemovalHost(ProtectedFolderRecord folder) : IFolderRemovalHost
    {
        public List<FolderStorageObject> Storage = [];
        public bool Busy_;
        public readonly List<string> Calls = [];
        public ProtectedFolderRecord? Find(string path) => folder;
        public bool Busy(string id) => Busy_;
        public IReadOnlyList<FolderStorageObject> Inspect(ProtectedFolderRecord record, bool deleting) => Storage.ToList();
        public void Backup(ProtectedFolderRecord record) => Calls.Add("backup");
        public void Quiesce(ProtectedFolderRecord record) => Calls.Add("quiesce");
        public string? Cleanup(ProtectedFolderRecord record, IReadOnlyList<FolderStorageObject> storage, bool deleting)
        {
            Calls.Add("cleanup " + deleting);
            return "ok";
        }
        public void Commit(ProtectedFolderRecord record) => Calls.Add("commit");
    }
}
