/*
 * Exercises the service's stored state, with each test working in its own temporary directory. It
 * covers the secret file holding master and folder passwords, and reading cloud sync folders out
 * of Dropbox and Nextcloud configuration text. It also covers the rules that refuse protecting
 * system or cloud folders, consent when cloud discovery fails, when the tray panel launches, and
 * acknowledgement of mount policies. The last two tests cover the per-unlock vault key ring and
 * the on-disk history of background jobs. Most checks pair an accepted input with refused ones and
 * assert the exact exception type.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RalviTia.Admin;
using RalviTia.Crypto;
using RalviTia.Service;

namespace RalviTia.Tests;

public sealed class StateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh directory, which
    /// Dispose deletes with all its contents.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("ralvitia-state-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void SecretStoreVerifiesTheMasterPasswordAndFolderPasswords()
    {
        string file = Path.Combine(root, "secrets.json");
        string id = Guid.NewGuid().ToString("N");
        // Before a master password exists, verification fails and recovery throws instead of
        // returning anything.
        Assert.False(SecretStore.HasMasterPassword(file));
        Assert.False(SecretStore.VerifyMaster("senha-mestra", file));
        Assert.Throws<InvalidOperationException>(() => SecretStore.MasterRecovery(file));
        SecretStore.SetMasterPassword("senha-mestra", file);
        Assert.True(SecretStore.VerifyMaster("senha-mestra", file));
        Assert.False(SecretStore.VerifyMaster("senha-errada", file));
        // A second master password is refused, and the next check shows the stored file does not
        // hold the password as plain text.
        Assert.Throws<InvalidOperationException>(() => SecretStore.SetMasterPassword("outra-senha", file));
        Assert.DoesNotContain("senha-mestra", File.ReadAllText(file));

        SecretStore.SetFolderPassword(id, "pasta", file);
        Assert.True(SecretStore.VerifyFolder(id, "pasta", file));
        // Folder passwords are compared case-sensitively, and setting an empty one afterwards
        // makes the old password stop verifying.
        Assert.False(SecretStore.VerifyFolder(id, "Pasta", file));
        SecretStore.SetFolderPassword(id, "", file);
        Assert.False(SecretStore.VerifyFolder(id, "pasta", file));

        Assert.False(SecretStore.CanProtect("S-1-5-21-9", file));
        // Preparing protection twice for the same account must not throw; only after it can that
        // account protect, and an empty account id cannot.
        SecretStore.PrepareProtection("S-1-5-21-9", file);
        SecretStore.PrepareProtection("S-1-5-21-9", file);
        Assert.True(SecretStore.CanProtect("S-1-5-21-9", file));
        Assert.False(SecretStore.CanProtect("", file));

        // The replace only works while the file holds "Format":1 with no spaces; a format number
        // Load does not know makes it throw.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"Format\":1", "\"Format\":2"));
        Assert.Throws<InvalidDataException>(() => SecretStore.Load(file));
    }

    [Fact]
    public void CloudConfigurationsAreParsedOrReportedUnreadable()
    {
        // Forward slashes become backslashes and trailing separators are dropped, for both the
        // personal and business entries; an entry without a path, or a root that is not an object,
        // is reported unreadable.
        Assert.Equal(["D:\\Dropbox", "D:\\Dropbox (Empresa)"],
            CloudProtectionPaths.Dropbox("{\"personal\":{\"path\":\"D:/Dropbox\"},\"business\":{\"path\":\"D:\\\\Dropbox (Empresa)\\\\\"}}"));
        Assert.Throws<CloudInspectionException>(() => CloudProtectionPaths.Dropbox("{\"personal\":{\"host\":1}}"));
        Assert.Throws<CloudInspectionException>(() => CloudProtectionPaths.Dropbox("[1]"));
        // Only localPath keys under Folders in [Accounts] sections count, even when that section
        // appears twice. The [Other] entry is ignored, and quotes and doubled backslashes are
        // removed. The \x00e9 escape becomes é. Accounts with no folders are reported unreadable,
        // not empty.
        Assert.Equal(["C:\\Users\\ana\\Nextcloud", "E:\\Nuvem é"], CloudProtectionPaths.Nextcloud(
            "[Accounts]\n0\\url=https://nuvem\n0\\Folders\\1\\localPath=C:/Users/ana/Nextcloud/\n[Other]\nlocalPath=F:\\x\n" +
            "[Accounts]\n1\\Folders\\2\\localPath=\"E:\\\\Nuvem \\x00e9\"\n"));
        Assert.Throws<CloudInspectionException>(() => CloudProtectionPaths.Nextcloud("[Accounts]\n0\\url=https://nuvem\n"));
        // A drive root gets an upper-case letter and keeps its backslash, while a network path
        // yields null.
        Assert.Equal("E:\\", CloudProtectionPaths.Normalize("e:\\"));
        Assert.Null(CloudProtectionPaths.Normalize("\\\\servidor\\pasta"));
        Assert.True(CloudProtectionPaths.Marker(".sync_abc.db", false));
        Assert.False(CloudProtectionPaths.Marker(".dropbox", true));
    }

    [Fact]
    public void ProtectionRulesRefuseSystemContainersAndCloudTrees()
    {
        // Surrounding spaces and quotes are trimmed, slashes become backslashes, doubled
        // separators collapse and the trailing one is dropped. Relative and network paths throw,
        // as do .. segments, segments ending in a dot, stream colons and wildcards.
        Assert.Equal("C:\\Dados\\Sub", ProtectionPathPolicy.NormalizeInput(" \"c:/Dados//Sub/\" "));
        foreach (var bad in new[] { "Dados", "\\\\servidor\\x", "C:\\a\\..\\b", "C:\\a.\\b", "C:\\a:fluxo", "C:\\a*" })
            Assert.Throws<ArgumentException>(() => ProtectionPathPolicy.NormalizeInput(bad));
        var rules = new List<ProtectionPathRule>
        {
            new("C:\\Windows", "Windows", ProtectionPathRuleKind.EssentialTree),
            new("C:\\Users\\ana", "Windows", ProtectionPathRuleKind.StandardContainer),
            new("D:\\OneDrive", "OneDrive", ProtectionPathRuleKind.CloudTree)
        };
        // A folder below a standard container and an unrelated folder both pass. Refused are
        // anything inside the essential tree, the container and its parent, anything inside a
        // cloud tree, and a bare drive root.
        WindowsProtectionSafety.Refuse("C:\\Users\\ana\\Projetos", rules);
        WindowsProtectionSafety.Refuse("D:\\Outros", rules);
        foreach (var refused in new[] { "C:\\Windows\\Temp", "C:\\Users", "C:\\Users\\ana", "D:\\OneDrive\\Fotos", "D:\\" })
            Assert.Throws<UnauthorizedAccessException>(() => WindowsProtectionSafety.Refuse(refused, rules));
    }

    [Fact]
    public void CloudRiskNeedsConsentWhenDiscoveryIsIncomplete()
    {
        // A reader that throws makes TryReadConfiguration return false and leaves a note, so
        // Demand insists on consent until it is given. Fresh notes with nothing recorded let
        // Demand pass without consent.
        using (var notes = new CloudDiscoveryNotes())
        {
            Assert.False(CloudProtectionPaths.TryReadConfiguration(() => throw new IOException("ilegível")));
            Assert.Throws<CloudRiskConsentRequiredException>(() => CloudRiskPolicy.Demand("C:\\Dados", notes.Providers, false));
            CloudRiskPolicy.Demand("C:\\Dados", notes.Providers, true);
        }
        using (var clean = new CloudDiscoveryNotes()) CloudRiskPolicy.Demand("C:\\Dados", clean.Providers, false);
    }

    [Fact]
    public void PanelIsLaunchedForStartupOrAPendingPasswordUnlessTheUserClosedIt()
    {
        // A true middle flag vetoes launch even when both others are true; otherwise either the
        // first or the last flag is enough.
        Assert.True(TrayStartupPolicy.ShouldLaunch(true, false, false));
        Assert.True(TrayStartupPolicy.ShouldLaunch(false, false, true));
        Assert.False(TrayStartupPolicy.ShouldLaunch(false, false, false));
        Assert.False(TrayStartupPolicy.ShouldLaunch(true, true, true));
    }

    [Fact]
    public void MountStatusConfirmsOnlyTheAcknowledgedPolicy()
    {
        // The status carries a policy value and a list of folder ids. A folder is confirmed only
        // when the value matches exactly and its id is not listed. A missing or malformed status
        // confirms nothing.
        string status = JsonSerializer.Serialize(new MountPolicyStatus("hash|nonce", ["b"]));
        Assert.True(MountPolicyStatus.ConfirmsFolder("hash|nonce", "a", status));
        Assert.False(MountPolicyStatus.ConfirmsFolder("hash|nonce", "b", status));
        Assert.False(MountPolicyStatus.ConfirmsFolder("hash|outro", "a", status));
        Assert.False(MountPolicyStatus.ConfirmsFolder("hash|nonce", "a", null));
        Assert.False(MountPolicyStatus.ConfirmsFolder("hash|nonce", "a", "{"));
    }

    [Fact]
    public void KeyRingServesOnlyTheUnlockItWasInstalledFor()
    {
        var folder = new ProtectedFolderRecord { Id = Guid.NewGuid().ToString("N"), StoragePath = root, IsUnlocked = true, UnlockToken = "t1" };
        var key = RandomNumberGenerator.GetBytes(32);
        // The vault has to exist on disk under this key before the ring can open it, so it is
        // created and closed first.
        using (new VaultStore(root, folder.Id, key, create: true)) { }
        using var keys = new VaultKeyRing();
        keys.Install(folder, key);
        // A lease whose token matches the folder's UnlockToken runs the callback on the open
        // store, whose root entry is a directory; a lease with another token is refused.
        Assert.True(keys.Use(new AuthLease(folder.Id, 1, "t1"), store => store.Get(VaultStore.RootId).Directory));
        Assert.Throws<UnauthorizedAccessException>(() => keys.Use(new AuthLease(folder.Id, 1, "t0"), _ => 0));
        // Pruning against an unchanged record keeps the key. After the record's token changes,
        // pruning drops it and the old lease is refused.
        keys.Prune([folder]);
        Assert.Equal(0, keys.Use(new AuthLease(folder.Id, 1, "t1"), _ => 0));
        folder.UnlockToken = "t2";
        keys.Prune([folder]);
        Assert.Throws<UnauthorizedAccessException>(() => keys.Use(new AuthLease(folder.Id, 1, "t1"), _ => 0));
    }

    [Fact]
    public void JobHistoryKeepsPendingRunningAndOtherAccountsJobs()
    {
        // Every job starts as Completed; only owner, kind and folder differ between the five.
        BackgroundJobStatus Job(string owner, string kind, string folderId) => new()
        { Id = Guid.NewGuid().ToString("N"), FolderId = folderId, Path = "C:\\" + folderId, OwnerSid = owner, Kind = kind, State = "Completed" };
        var done = Job("S-1", "encrypt", "a");
        var pending = Job("S-1", "decrypt", "b");
        var running = Job("S-1", "restore", "c");
        var other = Job("S-2", "encrypt", "d");
        var disk = Job("S-1", "vhd", "e");
        foreach (var job in new[] { done, pending, running, other, disk }) BackgroundJobFiles.Save(job, root);
        // A stray file that is not a valid job is skipped, so exactly five jobs load, and an id
        // holding a relative path is refused on save.
        File.WriteAllText(Path.Combine(root, Guid.NewGuid().ToString("N") + ".json"), "{}");
        Assert.Equal(5, BackgroundJobFiles.Load(true, root).Count);
        Assert.Throws<InvalidDataException>(() => BackgroundJobFiles.Save(new BackgroundJobStatus { Id = "../x" }, root));

        // Of the first account's jobs only the completed one for folder a is removed: b is
        // pending, c is running and d belongs to another account. The vhd job also stays, and
        // DiscardVirtualDiskJobs then removes it. An empty account id is refused.
        int removed = BackgroundJobFiles.ClearFolderHistory([new("b", pending.Id, "C:\\b", true)], new HashSet<string> { "c" }, "S-1", root);
        Assert.Equal(1, removed);
        Assert.Equal(4, BackgroundJobFiles.Load(true, root).Count);
        Assert.Equal(1, BackgroundJobFiles.DiscardVirtualDiskJobs("S-1", root));
        Assert.Throws<UnauthorizedAccessException>(() => BackgroundJobFiles.ClearFolderHistory([], new HashSet<string>(), "", root));
    }
}
