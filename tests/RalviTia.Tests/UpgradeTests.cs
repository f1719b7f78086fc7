/*
 * Tests the upgrade path, starting with capturing and restoring Windows mounts of virtual disks.
 * It covers a coordinator that prepares, completes or aborts one installation through a recording
 * fake host, and stopping the service while disks are prepared and detached images are held. It
 * ends with the line protocol spoken with a storage helper process. FakeHost and Release append
 * every call to a list, so most assertions compare the exact order of steps.
 */
using System.Text.Json;
using RalviTia.Admin;
using RalviTia.Service.VirtualDrives;
using RalviTia.VirtualDisks;

namespace RalviTia.Tests;

public sealed class UpgradeTests : IDisposable
{
    /// <summary>
    /// A fresh directory for each test, deleted with its contents by Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("ralvitia-upgrade-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void MountStateCapturesAndRestoresWindowsMounts()
    {
        // Legacy handoff is needed for 3.1.2 and 3.2.2 but not for 3.1.1 or 3.9.4.
        Assert.True(WindowsMountUpgradeState.NeedsLegacyHandoff(new Version(3, 1, 2)));
        Assert.True(WindowsMountUpgradeState.NeedsLegacyHandoff(new Version(3, 2, 2)));
        Assert.False(WindowsMountUpgradeState.NeedsLegacyHandoff(new Version(3, 1, 1)));
        Assert.False(WindowsMountUpgradeState.NeedsLegacyHandoff(new Version(3, 9, 4)));
        // Only the unencrypted, attached disk is captured and the one with folder encryption is
        // skipped. If that disk's id is in the set passed, Capture throws instead.
        var plain = new VirtualDiskRecord { Ready = true, Mounted = true, Attached = true, Encryption = "none", Letter = "F", ImageIdentity = "i" };
        var vault = new VirtualDiskRecord { Ready = true, Mounted = true, Encryption = "pasta" };
        var saved = Assert.Single(WindowsMountUpgradeState.Capture([plain, vault], new HashSet<string>()));
        Assert.Throws<IOException>(() => WindowsMountUpgradeState.Capture([plain, vault], new HashSet<string> { vault.Id }));
        // Mask clears Mounted and Restore brings back the mount and its letter. Once the image
        // identity differs, Mask throws, and Restore leaves the unmounted disk unmounted.
        saved.Mask(plain);
        Assert.False(plain.Mounted);
        saved.Restore(plain);
        Assert.Equal((true, "F"), (plain.Mounted, plain.Letter));
        plain.ImageIdentity = "outra";
        Assert.Throws<IOException>(() => saved.Mask(plain));
        plain.Mounted = false;
        saved.Restore(plain);
        Assert.False(plain.Mounted);
    }

    [Fact]
    public void CoordinatorPreparesCompletesAndAbortsOneInstallation()
    {
        // Prepare runs describe, stop and close, then under the lock compatibility and backup,
        // then relock and verify. It records phase Prepared.
        var host = new FakeHost(root);
        UpgradeCoordinator.Prepare(host);
        Assert.Equal("Prepared", UpgradeCoordinator.Read(root)!.Phase);
        Assert.Equal(["describe", "stop", "close", "lock", "compatibility", "backup", "relock", "verify"], host.Calls);
        // While that preparation stands, a host for another installer process can neither prepare,
        // complete nor abort it.
        Assert.Throws<IOException>(() => UpgradeCoordinator.Prepare(new FakeHost(root) { Pid = 99, Version = "3.9.3" } ));
        Assert.Throws<IOException>(() => UpgradeCoordinator.Complete(new FakeHost(root) { Pid = 99 }));
        Assert.False(UpgradeCoordinator.Abort(new FakeHost(root) { Pid = 99 }));

        host.Calls.Clear();
        // Completing stops the service and validates the new executables, then rechecks
        // compatibility under the lock. Nothing stays pending and the backup file remains.
        UpgradeCoordinator.Complete(host);
        Assert.False(UpgradeCoordinator.Pending(root));
        Assert.Equal(["stop", "executables", "lock", "compatibility"], host.Calls);
        Assert.True(File.Exists(Path.Combine(root, "backup", "atualizacao.json")));

        // When closing tray panels fails with the previous service running, Prepare throws and
        // nothing stays pending. The previous service is configured again, and starting it is the
        // last step.
        var failing = new FakeHost(root) { FailClose = true, PreviousRunning = true };
        Assert.Throws<IOException>(() => UpgradeCoordinator.Prepare(failing));
        Assert.False(UpgradeCoordinator.Pending(root));
        Assert.Contains("configure", failing.Calls);
        Assert.Equal("start-previous", failing.Calls[^1]);
    }

    [Fact]
    public void ServiceStopPreparesDisksAndHoldsDetachedImages()
    {
        var calls = new List<string>();
        // Callbacks record prepare, hold and stop; hold returns a Release that records release
        // when disposed.
        void Stop(bool units, bool legacy) => ServiceUpgradePreparation.Stop(units, legacy, () => calls.Add("prepare"),
            () => { calls.Add("hold"); return new Release(calls); }, () => calls.Add("stop"));
        // Without the first flag only stop runs. With it, disks are prepared, images held, the
        // service stopped and the hold released; when the legacy flag is also set, preparation is
        // skipped.
        Stop(false, false);
        Stop(true, false);
        Stop(true, true);
        Assert.Equal(["stop", "prepare", "hold", "stop", "release", "hold", "stop", "release"], calls);
        // 3.2.2 counts as legacy and 3.2.3 does not.
        Assert.True(ServiceUpgradePreparation.IsLegacyVersion(new Version(3, 2, 2)));
        Assert.False(ServiceUpgradePreparation.IsLegacyVersion(new Version(3, 2, 3)));

        var image = Path.Combine(root, "a.vhdx");
        File.WriteAllText(image, "");
        var detached = new VirtualDiskRecord { ImagePath = image, ImageIdentity = "i" };
        var held = new List<string>();
        // With only attached disks nothing is held and null comes back, so the throwing hold is
        // never called.
        Assert.Null(DetachedImageUpgradeGuard.Acquire([new VirtualDiskRecord { ImagePath = image, ImageIdentity = "i", Attached = true }], r => throw new IOException()));
        // Only the detached record with an identity is held; the one without identity is skipped,
        // and disposing the guard releases the hold.
        var guard = DetachedImageUpgradeGuard.Acquire([detached, new VirtualDiskRecord { ImagePath = image }], r => { held.Add(r.Id); return new Release(held); });
        Assert.Equal([detached.Id], held);
        guard!.Dispose();
        Assert.Equal([detached.Id, "release"], held);
        int holds = 0;
        // When the second hold throws, the first is released before the exception leaves Acquire.
        Assert.Throws<IOException>(() => DetachedImageUpgradeGuard.Acquire([detached, detached], r => holds++ == 0 ? new Release(held) : throw new IOException()));
        Assert.Equal("release", held[^1]);
    }

    [Fact]
    public async Task StorageProcessSpeaksTheFrameProtocol()
    {
        // The stub reads Script from its first line, and lento delays the ready frame by one
        // second. Each request then gets a plain line, a stage frame and a result echoing Value
        // and Script, except three actions. hang gets no reply, foreign answers under another id,
        // and falha returns a failed result.
        string stub = Path.Combine(root, "storage-stub.py");
        File.WriteAllText(stub, """
            #!/usr/bin/env python3
            import sys, json, time
            script = json.loads(sys.stdin.readline())["Script"]
            if script == "lento": time.sleep(1)
            print('PPVHD:{"Id":"ready","Result":{"Ok":true}}', flush=True)
            for line in sys.stdin:
                envelope = json.loads(line)
                id, request = envelope["Id"], envelope["Request"]
                if request["Action"] == "hang": continue
                if request["Action"] == "foreign": id = "0" * 32
                if request["Action"] == "falha":
                    print("PPVHD:" + json.dumps({"Id": id, "Result": {"Ok": False, "Error": "O componente de armazenamento falhou."}}), flush=True)
                    continue
                print("saída comum", flush=True)
                print("PPVHD:" + json.dumps({"Id": id, "Stage": "Etapa " + request["Action"]}), flush=True)
                print("PPVHD:" + json.dumps({"Id": id, "Result": {"Ok": True, "Value": request.get("Value"), "Script": script}}), flush=True)
            """.Replace("\n            ", "\n").TrimStart());
        // The stub is started through its shebang, so it needs the execute bit, and this call only
        // works on Unix.
        File.SetUnixFileMode(stub, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using var process = new StorageProcess("corpo", stub, TimeSpan.FromSeconds(2));
        var stages = new List<string>();
        // The plain output line is ignored, the stage frame reaches the callback, and the result
        // carries the value and the script text given at start.
        var result = await process.Run(new { Action = "eco", Value = 7 }, default, stages.Add);
        Assert.Equal((7, "corpo"), (result.GetProperty("Value").GetInt32(), result.GetProperty("Script").GetString()));
        Assert.Equal(["Etapa eco"], stages);
        await process.Run(new { Action = "eco" }, default);
        // Both runs went through the same process, which was started once.
        Assert.Equal(1, process.Starts);
        // A failed result becomes StorageCommandFailedException carrying the helper's error text.
        Assert.Equal("O componente de armazenamento falhou.", (await Assert.ThrowsAsync<StorageCommandFailedException>(() => process.Run(new { Action = "falha" }, default))).Message);

        // A reply under another request's id throws IOException, yet the next run succeeds.
        await Assert.ThrowsAsync<IOException>(() => process.Run(new { Action = "foreign" }, default));
        Assert.Equal(7, (await process.Run(new { Action = "eco", Value = 7 }, default)).GetProperty("Value").GetInt32());
        await using var slow = new StorageProcess("lento", stub, TimeSpan.FromSeconds(5));
        // Cancelling after 300 ms while the slow helper is still starting throws a cancellation,
        // and a later run on the same object still succeeds.
        using (var cancel = new CancellationTokenSource(300))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => slow.Run(new { Action = "eco" }, cancel.Token));
        Assert.Equal("lento", (await slow.Run(new { Action = "eco" }, default)).GetProperty("Script").GetString());
        await using var hanging = new StorageProcess("corpo", stub, TimeSpan.FromSeconds(1));
        // A request that gets no reply within the one-second timeout throws
        // StorageCommandTimeoutException, and its message contains the text checked.
        var timeout = await Assert.ThrowsAsync<StorageCommandTimeoutException>(() => hanging.Run(new { Action = "hang" }, default));
        Assert.Contains("Solicitação inicial", timeout.Message);
    }

    private sealed class Release(List<string> calls) : IDisposable
    {
        public void Dispose() => calls.Add("release");
    }

    /// <summary>
    /// InstallerAlive treats only a ticket with pid 10, the default host's, as a live installer.
    /// InstallerStarted is derived from Pid.
    /// </summary>
    private sealed class FakeHost(string data) : IUpgradeHost
    {
        public readonly List<string> Calls = [];
        public int Pid = 10;
        public string Version = "3.9.4";
        public bool FailClose, PreviousRunning;
        public string DataDirectory => data;
        public string TargetDirectory => Path.Combine(data, "programa");
        public string TargetVersion => Version;
        public int InstallerPid => Pid;
        public long InstallerStarted => Pid * 1000L;
        public UpgradeTicket DescribePrevious()
        {
            Calls.Add("describe");
            return new() { PreviousDirectory = Path.Combine(data, "anterior"), PreviousServiceRunning = PreviousRunning };
        }
        public bool InstallerAlive(UpgradeTicket ticket) => ticket.InstallerPid == 10;
        public void StopService() => Calls.Add("stop");
        public void CloseTrays(UpgradeTicket ticket)
        {
            Calls.Add("close");
            if (FailClose) throw new IOException("painel aberto");
        }
        public void VerifyProgramsStopped(UpgradeTicket ticket) => Calls.Add("verify");
        public void WithStateLock(Action action) { Calls.Add("lock"); action(); }
        public void ValidateCompatibility() => Calls.Add("compatibility");
        public string BackupMetadata() { Calls.Add("backup"); return Directory.CreateDirectory(Path.Combine(data, "backup")).FullName; }
        public void RelockState() => Calls.Add("relock");
        public void ValidateNewExecutables() => Calls.Add("executables");
        public bool PreviousExecutablesMatch(UpgradeTicket ticket) => true;
        public void ConfigurePreviousService(UpgradeTicket ticket) => Calls.Add("configure");
        public void StartPreviousService() => Calls.Add("start-previous");
    }
}
