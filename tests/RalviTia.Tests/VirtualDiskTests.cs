/*
 * Runs xUnit tests over the virtual disk policy, identity checks, JSON store, coordinator,
 * reconciliation and protection cache. Each test instance gets its own temporary directory holding
 * the store file, a fake backend that logs the name of each call, and a coordinator whose status
 * callback pushes (id, state, stage) tuples onto a queue. Coordinator jobs run in the background,
 * so async tests poll with Finished until the record is idle and its newest status is no longer
 * Queued or Running. Tests drive the failure and cancellation paths by making the fake backend
 * throw a preset exception or block on a TaskCompletionSource.
 */
using System.Collections.Concurrent;
using RalviTia.VirtualDisks;

namespace RalviTia.Tests;

/// <summary>
/// xUnit creates one instance per test and disposes it afterwards, so each test starts with an
/// empty store and a fresh fake backend.
/// </summary>
public sealed class VirtualDiskTests : IDisposable
{
    private const string Owner = "S-1-5-21-1";
    /// <summary>
    /// The prefix is combined with a random suffix, so concurrent test instances never share a
    /// store file.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("ralvitia-vhd-").FullName;
    private readonly FakeBackend backend = new();
    /// <summary>
    /// The coordinator's callback fires on job threads while the test thread reads, which is why
    /// this uses a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<(string Id, string State, string Stage)> statuses = new();
    private readonly VirtualDiskStore store;
    private readonly VirtualDiskCoordinator coordinator;

    public VirtualDiskTests()
    {
        store = new VirtualDiskStore(Path.Combine(root, "virtual-disks.json"));
        // The callback keeps only the record id, state and progress stage, and discards its fourth
        // argument.
        coordinator = new VirtualDiskCoordinator(store, backend, (r, s, p, _) => statuses.Enqueue((r.Id, s, p.Stage)), default);
    }

    /// <summary>
    /// The recursive delete removes the store file along with anything else written under the
    /// directory.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, which serves as a fresh native id.
    /// </summary>
    private static string Guid() => System.Guid.NewGuid().ToString("N");

    /// <summary>
    /// Copies every identity field from info and marks the record ready, so comparing it against
    /// the same info starts from an exact match.
    /// </summary>
    private static VirtualDiskRecord Registered(ImageInformation info) => new()
    {
        OwnerSid = Owner, ImagePath = "C:\\Discos\\a.vhdx", ImageIdentity = info.Identity, NativeId = info.NativeId,
        NativeIdVersion = info.NativeIdVersion, Capacity = info.Capacity, Ready = true
    };

    /// <summary>
    /// Polls at most 500 times with a 10 ms pause, roughly five seconds, and then throws
    /// TimeoutException.
    /// </summary>
    private async Task<(string Id, string State, string Stage)> Finished(string id)
    {
        for (int i = 0; i < 500; i++)
        {
            // Both conditions must hold: the coordinator no longer reports the id as busy, and the
            // newest queued status for that id has a state other than Queued or Running.
            if (!coordinator.Busy(id) && statuses.LastOrDefault(x => x.Id == id) is { State: not ("Queued" or "Running") } last) return last;
            await Task.Delay(10);
        }
        throw new TimeoutException();
    }

    [Fact]
    public void PolicyCompletesAndValidatesImagePaths()
    {
        // Surrounding spaces are trimmed and the missing extension is appended, so "
        // C:\Discos\dados " with "vhdx" becomes "C:\Discos\dados.vhdx".
        Assert.Equal("C:\\Discos\\dados.vhdx", VirtualDiskPolicy.CompleteImagePath(" C:\\Discos\\dados ", "vhdx"));
        Assert.Equal("C:\\Discos\\dados.vhd", VirtualDiskPolicy.CompleteImagePath("C:\\Discos\\dados.vhd", "vhd"));
        // An existing extension that differs from the requested format throws instead of having
        // the new one appended.
        Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.CompleteImagePath("C:\\Discos\\dados.vhd", "vhdx"));
        // Each of these is rejected: a device-prefixed path, a parent segment, a stream suffix
        // after a colon, forward slashes, a folder name ending in a dot, and a non-VHD extension.
        foreach (var bad in new[] { "\\\\?\\C:\\a.vhd", "C:\\a\\..\\b.vhd", "C:\\a.vhd:fluxo", "C:/a/b.vhd", "C:\\pasta.\\a.vhd", "C:\\a.iso" })
            Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.ValidateImagePath(bad));
        // Letters are upper-cased, and C is refused.
        Assert.Equal("E", VirtualDiskPolicy.Letter("e"));
        Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.Letter("C"));
    }

    [Fact]
    public void PolicyLimitsCapacityAndUnits()
    {
        // Free space is 100 GiB.
        long free = 100L << 30;
        // For vhdx the cap comes out at 70 GiB, which is 70% of the free space.
        Assert.Equal(70L << 30, VirtualDiskPolicy.MaximumCapacity(free, "vhdx"));
        // Passing FAT as the file system lowers the cap to 2 GiB.
        Assert.Equal(2L << 30, VirtualDiskPolicy.MaximumCapacity(free, "vhdx", "FAT"));
        // For vhd the cap stays at 2040 GiB even when free space is unlimited.
        Assert.Equal(2040L << 30, VirtualDiskPolicy.MaximumCapacity(long.MaxValue, "vhd"));
        // 1.5 GB becomes 1536 MiB, so one GB counts as 1024 MiB.
        Assert.Equal(1536 * VirtualDiskPolicy.MiB, VirtualDiskPolicy.CapacityFrom(1.5m, "GB"));
        // MaximumInUnit performs the reverse conversion and returns 1.5.
        Assert.Equal(1.5m, VirtualDiskPolicy.MaximumInUnit(1536 * VirtualDiskPolicy.MiB, "GB"));
        // A result too large for the type throws ArgumentOutOfRangeException rather than wrapping
        // around.
        Assert.Throws<ArgumentOutOfRangeException>(() => VirtualDiskPolicy.CapacityFrom(decimal.MaxValue, "TB"));
        Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.UnitBytes("KB"));
        Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.ValidateVolumeLabel("NOME.LONGO", "FAT32"));
        Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.ValidateVolumeLabel("a\ud800", "NTFS"));
        VirtualDiskPolicy.ValidateVolumeLabel("Meus dados", "NTFS");
    }

    [Fact]
    public void PolicyChecksCreationRequests()
    {
        // The local function builds a new request on every call, so changing one case never
        // affects the next.
        VirtualDiskRequest Request() => new() { ImagePath = "C:\\Discos\\a.vhdx", Capacity = 1L << 30, Encryption = "pasta" };
        // The two recovery key formats come from separate generators and are checked by separate
        // validators.
        string pasta = Crypto.VaultHeader.NewRecoveryKey(), bitlocker = VirtualDiskPolicy.NewBitLockerRecovery();
        Assert.True(VirtualDiskPolicy.ValidBitLockerRecovery(bitlocker));
        // Replacing the first group with "000001" makes the key fail, so validation looks at group
        // contents and not only at the layout.
        Assert.False(VirtualDiskPolicy.ValidBitLockerRecovery("000001-" + bitlocker[7..]));
        Assert.True(VirtualDiskPolicy.ValidPastaRecovery(pasta));
        // A 1 GiB image fits in 10 GiB of free space, and "1234" is long enough as a password
        // here.
        VirtualDiskPolicy.ValidateCreate(Request(), 10L << 30, "1234", pasta);
        // With only 1 GiB free, the same 1 GiB request fails with IOException.
        Assert.Throws<IOException>(() => VirtualDiskPolicy.ValidateCreate(Request(), 1L << 30, "1234", pasta));
        Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.ValidateCreate(Request(), 10L << 30, "123", pasta));
        // A BitLocker-format key is refused when the request asks for pasta encryption.
        Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.ValidateCreate(Request(), 10L << 30, "1234", bitlocker));
        var fat = Request(); fat.FileSystem = "FAT32";
        Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.ValidateCreate(fat, 10L << 30, "1234", pasta));
        var bit = Request(); bit.Encryption = "bitlocker"; bit.BitLockerMode = "compatible";
        // The same inputs fail in compatible mode and pass in modern mode.
        Assert.Throws<ArgumentException>(() => VirtualDiskPolicy.ValidateCreate(bit, 10L << 30, "12345678", bitlocker));
        bit.BitLockerMode = "modern";
        VirtualDiskPolicy.ValidateCreate(bit, 10L << 30, "12345678", bitlocker);
        // A capacity one byte above 1 GiB is refused, so capacity must be aligned.
        var odd = Request(); odd.Capacity += 1;
        Assert.Throws<IOException>(() => VirtualDiskPolicy.ValidateCreate(odd, 10L << 30, "1234", pasta));
    }

    [Fact]
    public void IdentityAcceptsTheSameImageAndReportsChanges()
    {
        var info = new ImageInformation("vol:1", Guid(), 1L << 30, false, 14);
        var r = Registered(info);
        Assert.True(VirtualDiskIdentity.Compare(r, info));
        Assert.False(r.MetadataChanged);

        var grown = info with { Capacity = 2L << 30 };
        // Verify throws on a capacity change and also sets MetadataChanged on the record.
        var ex = Assert.Throws<VirtualDiskMetadataChangedException>(() => VirtualDiskIdentity.Verify(r, grown));
        Assert.Contains("capacidade", ex.Message);
        Assert.True(r.MetadataChanged);

        var other = Registered(info);
        // Compare returns false on a native id mismatch and records a detail message instead of
        // throwing.
        Assert.False(VirtualDiskIdentity.Compare(other, info with { NativeId = Guid() }));
        Assert.Contains("identificador", other.MetadataChangeDetail);
    }

    [Fact]
    public void IdentityRefreshesAFileIdentityOnlyForTheSameDisk()
    {
        var info = new ImageInformation("vol:1", Guid(), 1L << 30, false, 14);
        // This simulates the same disk with a new file identity that is now attached.
        var moved = info with { Identity = "vol:2", Attached = true };
        // When the refresh flag is not set, a changed file identity throws.
        Assert.Throws<IOException>(() => VirtualDiskIdentity.Compare(Registered(info), moved));
        // Even with the flag set, a different native id still throws.
        Assert.Throws<IOException>(() => VirtualDiskIdentity.Compare(Registered(info), moved with { NativeId = Guid() }, true));
        var r = Registered(info);
        r.Letter = "F"; r.KnownPartitions.Add(new(1, "\\\\?\\Volume{x}\\", "pasta"));
        // With the flag set and the native id unchanged, the record takes the new identity, clears
        // its known partitions, moves Letter into PreferredLetter and resets Encryption to auto.
        Assert.True(VirtualDiskIdentity.Compare(r, moved, true));
        Assert.Equal("vol:2", r.ImageIdentity);
        Assert.Empty(r.KnownPartitions);
        Assert.Equal(("F", "", "auto"), (r.PreferredLetter, r.Letter, r.Encryption));
    }

    [Fact]
    public void IdentityUpgradesLegacyVhdxIdentifiers()
    {
        string legacy = Guid(), modern = Guid();
        // The extra final argument is the legacy id that the image also reports.
        var actual = new ImageInformation("vol:1", modern, 1L << 30, false, 14, legacy);
        var r = Registered(actual); r.NativeId = legacy; r.NativeIdVersion = 2;
        Assert.True(VirtualDiskIdentity.NeedsIdentifierUpgrade(r, actual));
        // A record holding that legacy id at version 2 is upgraded in place to the modern id at
        // version 14.
        Assert.True(VirtualDiskIdentity.Compare(r, actual));
        Assert.Equal((modern, 14), (r.NativeId, r.NativeIdVersion));

        var stranger = Registered(actual); stranger.NativeId = Guid(); stranger.NativeIdVersion = 2;
        // A version 2 id that matches neither reported id is not upgraded, and Compare returns
        // false.
        Assert.False(VirtualDiskIdentity.Compare(stranger, actual));
        Assert.Contains("Corrigir", stranger.MetadataChangeDetail);

        var created = new VirtualDiskRecord { CreatedByProgram = true, ImageIdentity = "vol:1", Format = "vhd" };
        // For a program-created vhd, version 14 information is refused, while version 2
        // information is accepted and its native id is captured.
        Assert.Throws<IOException>(() => VirtualDiskIdentity.CaptureCreated(created, actual));
        VirtualDiskIdentity.CaptureCreated(created, actual with { NativeIdVersion = 2 });
        Assert.Equal(modern, created.NativeId);
    }

    [Fact]
    public void StoreRoundTripsAndRejectsBadRecords()
    {
        // Change applies the edit to the loaded list and persists the result.
        store.Change(all => all.Add(new VirtualDiskRecord { OwnerSid = Owner, ImagePath = "C:\\a.vhdx" }));
        Assert.Equal("C:\\a.vhdx", Assert.Single(store.Load()).ImagePath);
        // A record missing its required fields makes Load throw InvalidDataException rather than
        // return partial data.
        File.WriteAllText(Path.Combine(root, "virtual-disks.json"), "[{\"Id\":\"x\",\"OwnerSid\":\"S\"}]");
        Assert.Throws<InvalidDataException>(() => store.Load());
    }

    [Fact]
    public async Task CoordinatorCreatesAndMountsThroughTheBackend()
    {
        var request = new VirtualDiskRequest { ImagePath = "C:\\Discos\\novo", Capacity = 1L << 30, Encryption = "none", Letter = "F" };
        // Create returns the record right away, and the create-then-mount job runs in the
        // background.
        var r = coordinator.Create(request, Owner, 1, "", "");
        Assert.Equal("C:\\Discos\\novo.vhdx", r.ImagePath);
        var last = await Finished(r.Id);
        Assert.Equal("Completed", last.State);
        // The backend first creates the image and then mounts it on the requested letter.
        Assert.Equal(["create", "mount F"], backend.Calls);
        var saved = coordinator.Find(r.Id, Owner);
        Assert.True(saved.Ready && saved.Mounted);
        // Once the mount succeeds, the pending mount-after-create letter is cleared.
        Assert.Equal("", saved.MountAfterCreateLetter);
        // Creating the same path a second time throws, and so does looking the record up under
        // another owner.
        Assert.Throws<IOException>(() => coordinator.Create(request, Owner, 1, "", ""));
        Assert.Throws<IOException>(() => coordinator.Find(r.Id, "S-1-5-21-2"));
    }

    [Fact]
    public async Task CoordinatorRecordsFailureAndCancellation()
    {
        var r = coordinator.Add("C:\\Discos\\a.vhdx", Owner, 1);
        // The duplicate check ignores case.
        Assert.Throws<IOException>(() => coordinator.Add("C:\\Discos\\A.VHDX", Owner, 1));
        // With Fail set, every Work call in the fake throws before doing anything else.
        backend.Fail = new IOException("falhou no Windows");
        coordinator.Start(r, "attach");
        Assert.Equal("Failed", (await Finished(r.Id)).State);
        // The exception message is stored as the record's Error.
        Assert.Equal("falhou no Windows", coordinator.Find(r.Id, Owner).Error);

        backend.Fail = null;
        // Hold keeps the job blocked until it is cancelled.
        backend.Hold = new TaskCompletionSource();
        coordinator.Start(coordinator.Find(r.Id, Owner), "attach");
        // While the job is running, the record can be neither started again nor forgotten.
        Assert.Throws<IOException>(() => coordinator.Start(coordinator.Find(r.Id, Owner), "attach"));
        Assert.Throws<IOException>(() => coordinator.Forget(r.Id, Owner));
        coordinator.Cancel(r.Id, Owner);
        // A cancelled job ends as Paused, not Failed.
        Assert.Equal("Paused", (await Finished(r.Id)).State);
        Assert.StartsWith("Interrompida", coordinator.Find(r.Id, Owner).Phase);
        Assert.Throws<ArgumentException>(() => coordinator.Start(coordinator.Find(r.Id, Owner), "formatar"));
    }

    [Fact]
    public void CoordinatorPagesOneRecordPerOwner()
    {
        coordinator.Add("C:\\Discos\\a.vhdx", Owner, 1);
        coordinator.Add("C:\\Discos\\b.vhdx", Owner, 1);
        coordinator.Add("C:\\Discos\\c.vhdx", "S-1-5-21-2", 1);
        // Pages hold one record each, and the third record belongs to another owner, so only pages
        // 0 and 1 have items.
        var first = coordinator.Page(Owner, 0);
        Assert.True(first.HasMore);
        Assert.Equal("C:\\Discos\\a.vhdx", Assert.Single(first.Items).ImagePath);
        Assert.False(coordinator.Page(Owner, 1).HasMore);
        Assert.Empty(coordinator.Page(Owner, 2).Items);
        Assert.Throws<ArgumentException>(() => coordinator.Page(Owner, -1));
    }

    [Fact]
    public void CoordinatorDeletesOnlyWithTheChallengeOfTheSameSession()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The injected clock lets the test move time forward without waiting.
        var timed = new VirtualDiskCoordinator(store, backend, (_, _, _, _) => { }, default, () => now);
        var r = timed.Add("C:\\Discos\\a.vhdx", Owner, 1);
        var challenge = timed.PrepareDelete(r.Id, Owner, 1);
        Assert.Throws<IOException>(() => timed.ConfirmDelete(r.Id, Owner, 2, challenge.Token));
        // The token still fails for the right session after the attempt from session 2, so a
        // failed confirmation uses up the challenge.
        Assert.Throws<IOException>(() => timed.ConfirmDelete(r.Id, Owner, 1, challenge.Token));
        challenge = timed.PrepareDelete(r.Id, Owner, 1);
        now = now.AddMinutes(6);
        // After six minutes the challenge has expired.
        Assert.Throws<IOException>(() => timed.ConfirmDelete(r.Id, Owner, 1, challenge.Token));
        challenge = timed.PrepareDelete(r.Id, Owner, 1);
        // A fresh challenge confirmed within the time limit calls the backend delete and removes
        // the record from the store.
        timed.ConfirmDelete(r.Id, Owner, 1, challenge.Token);
        Assert.Contains("delete", backend.Calls);
        Assert.Empty(store.Load());
    }

    [Fact]
    public async Task CoordinatorRepairsOnlyTheImageThatWasChecked()
    {
        var r = coordinator.Add("C:\\Discos\\a.vhdx", Owner, 1);
        // The backend now reports 2 GiB, so the registered 1 GiB no longer matches.
        backend.Info = backend.Info with { Capacity = 2L << 30 };
        var challenge = coordinator.PrepareRepair(r.Id, Owner, 1);
        Assert.Equal((1L << 30, 2L << 30), (challenge.PreviousCapacity, challenge.ActualCapacity));
        Assert.Throws<IOException>(() => coordinator.ConfirmRepair(r.Id, Owner, 1, "outro"));
        coordinator.ConfirmRepair(r.Id, Owner, 1, challenge.Token);
        Assert.Equal("Completed", (await Finished(r.Id)).State);
        Assert.Equal(2L << 30, coordinator.Find(r.Id, Owner).Capacity);
        // The repair ejects the image, forgets it and attaches it again, then stores the new
        // capacity.
        Assert.Equal(["eject", "forget", "attach"], backend.Calls);
    }

    [Fact]
    public async Task CoordinatorReconcilesAndDiscards()
    {
        var r = coordinator.Add("C:\\Discos\\a.vhdx", Owner, 1);
        // Edits the store directly to leave a stale mounted state for reconciliation to correct.
        store.Change(all => { all[0].Mounted = true; all[0].Letter = "G"; });
        await coordinator.ReconcileAtStartup();
        var checkedRecord = coordinator.Find(r.Id, Owner);
        Assert.Equal(("G", false, ""), (checkedRecord.PreferredLetter, checkedRecord.Mounted, checkedRecord.Error));
        // Startup reconciliation moves G into PreferredLetter, clears Mounted and runs a
        // system-wide refresh.
        Assert.Contains("refresh-system", backend.Calls);

        backend.Hold = new TaskCompletionSource();
        coordinator.Start(checkedRecord, "attach");
        // DiscardAllAsync returns the callback's result, and it also stops the blocked job and
        // clears the record's JobId.
        Assert.Equal(7, await coordinator.DiscardAllAsync(Owner, () => 7));
        Assert.False(coordinator.Busy(r.Id));
        Assert.Equal("", coordinator.Find(r.Id, Owner).JobId);
    }

    [Fact]
    public void ReconciliationAndCachesFollowTheSelectedVolume()
    {
        var r = new VirtualDiskRecord { Ready = true, Letter = "H", SelectedPartition = 2 };
        var volumes = new List<VirtualDiskVolume> { new(1, "v1", "Um", "NTFS", "I"), new(2, "v2", "Dois", "exFAT", "J") { Protection = "none" } };
        // Letter, file system, label and protection are taken from the volume numbered as
        // SelectedPartition, which here is 2 rather than the first volume.
        VirtualDiskReconciliation.Apply(r, true, volumes);
        Assert.Equal(("J", true, "exFAT", "Dois", "none"), (r.Letter, r.Mounted, r.FileSystem, r.VolumeLabel, r.Encryption));
        volumes[1].Locked = true;
        // A locked selected volume counts as not mounted.
        VirtualDiskReconciliation.Apply(r, true, volumes);
        Assert.False(r.Mounted);
        VirtualDiskReconciliation.Apply(r, false, volumes, "K");
        // The record is marked detached, and PreferredLetter stays J even though "K" is passed in.
        Assert.Equal(("Desanexada", false, "J"), (r.Phase, r.Mounted, r.PreferredLetter));

        var known = new VirtualDiskRecord();
        VirtualDiskProtectionCache.Remember(known, [new(3, "v3", "", "NTFS", "") { Protection = "pasta" }, new(4, "v4", "", "NTFS", "")]);
        var seen = new List<VirtualDiskVolume> { new(3, "V3", "", "NTFS", ""), new(3, "v3", "", "NTFS", "") { Locked = true } };
        VirtualDiskProtectionCache.ApplyHints(known, seen);
        // "V3" receives the remembered pasta hint, so ids are matched without regard to case,
        // while the locked "v3" is left as auto.
        Assert.Equal(["pasta", "auto"], seen.Select(v => v.Protection));

        var mounted = new VirtualDiskRecord { Mounted = true, Letter = "L", Attached = true };
        var closed = new List<string>();
        // Only records that the predicate accepts are closed, and each closed record has its
        // letter moved to PreferredLetter.
        VirtualDiskShutdown.SuspendOwnMounts([mounted, new VirtualDiskRecord { Mounted = true }], id => id == mounted.Id, x => closed.Add(x.Id));
        Assert.Equal([mounted.Id], closed);
        Assert.Equal(("L", "", false), (mounted.PreferredLetter, mounted.Letter, mounted.Mounted));
    }

    private sealed class FakeBackend : IVirtualDiskBackend
    {
        /// <summary>
        /// Tests replace this field to change what Inspect reports.
        /// </summary>
        public ImageInformation Info = new("vol:1", System.Guid.NewGuid().ToString("N"), 1L << 30, false, 14);
        public Exception? Fail;
        public TaskCompletionSource? Hold;
        public readonly List<string> Calls = [];

        private async Task Work(string call, CancellationToken token)
        {
            // The call is logged under a lock because jobs call in from background threads, and it
            // is logged before Fail or Hold take effect.
            lock (Calls) Calls.Add(call);
            if (Fail != null) throw Fail;
            // WaitAsync with the token lets cancellation end the wait, which the Paused test
            // depends on.
            if (Hold != null) await Hold.Task.WaitAsync(token);
        }

        public long Available(string path) => 100L << 30;
        /// <summary>
        /// Identity comes from the lower-cased path, so paths that differ only in case share one
        /// identity.
        /// </summary>
        public ImageInformation Inspect(string path, string owner, int session) => Info with { Identity = "vol:" + path.ToLowerInvariant() };
        public Task Create(VirtualDiskRecord record, string password, string recovery, Action<VirtualDiskProgress> report, CancellationToken token)
        {
            report(new("Criando", 50));
            return Work("create", token);
        }
        public async Task Mount(VirtualDiskRecord record, string letter, string password, Action<VirtualDiskProgress> report, CancellationToken token)
        {
            await Work("mount " + letter, token);
            // Sets the mount state on the record, since the coordinator reads it back after Mount
            // returns.
            record.Mounted = record.Attached = true; record.Letter = letter;
        }
        public Task Attach(VirtualDiskRecord record, Action<VirtualDiskProgress> report, CancellationToken token) => Work("attach", token);
        public Task Unmount(VirtualDiskRecord record, bool eject, Action<VirtualDiskProgress> report, CancellationToken token) => Work(eject ? "eject" : "unmount", token);
        public Task Refresh(VirtualDiskRecord record, Action<VirtualDiskProgress> report, CancellationToken token, bool systemScan = false, bool requireNativeMatch = true, bool forceProtection = false)
            => Work(systemScan ? "refresh-system" : "refresh", token);
        public void Forget(VirtualDiskRecord record) { lock (Calls) Calls.Add("forget"); }
        public void Delete(VirtualDiskRecord record) { lock (Calls) Calls.Add("delete"); }
        /// <summary>
        /// Uses the real identity check against freshly inspected information, so repair and verify
        /// follow production rules.
        /// </summary>
        public void VerifyIdentity(VirtualDiskRecord record, bool allowFileIdentityRefresh = false) => VirtualDiskIdentity.Verify(record, Inspect(record.ImagePath, "", 0), allowFileIdentityRefresh);
    }
}
