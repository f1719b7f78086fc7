/*
 * Tests the crypto layer: sealing with a 32-byte key under a context string, VaultHeader key slots
 * for the master, folder and recovery secrets, MasterRecoveryKey validation, the encrypted
 * VaultStore file tree, and VaultTransfer import and export with their TransferSpace estimates.
 * Each test writes under its own temporary root, which Dispose deletes. The Lazy master recovery
 * key is created at most once per process and shared by every test that reads it.
 */
using System.Security.Cryptography;
using System.Text;
using RalviTia.Crypto;

namespace RalviTia.Tests;

public sealed class CryptoTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("ralvitia-crypto-").FullName;
    private static readonly Lazy<MasterRecoveryKey> master = new(() => MasterRecoveryKey.Create("senha-mestra"));

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void EnvelopeOpensOnlyWithItsKeyAndContext()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // Seal binds the context, so the same key with the context outro cannot open the sealed
        // data.
        var sealed_ = CryptoEnvelope.Seal(key, "segredo"u8, "teste");
        Assert.Equal("segredo", Encoding.UTF8.GetString(CryptoEnvelope.Open(key, sealed_, "teste")));
        Assert.ThrowsAny<CryptographicException>(() => CryptoEnvelope.Open(key, sealed_, "outro"));
        // Flipping the low bit of the last byte makes Open throw, so tampering is detected rather
        // than returning altered plaintext.
        sealed_[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => CryptoEnvelope.Open(key, sealed_, "teste"));
        // A 16-byte key is refused when sealing.
        Assert.Throws<CryptographicException>(() => CryptoEnvelope.Seal(new byte[16], "x"u8, "teste"));
    }

    [Fact]
    public void HeaderUnlocksWithEachSlotAndRefusesOthers()
    {
        var id = Guid.NewGuid().ToString("N");
        var key = RandomNumberGenerator.GetBytes(32);
        var recovery = VaultHeader.NewRecoveryKey();
        // After a save and load round trip, the master, folder and recovery secrets each unwrap
        // the same key, and the recovery key is also accepted in lower case.
        VaultHeader.Create(id, key, "mestra", "pasta", recovery).Save(root);
        var header = VaultHeader.Load(root);
        Assert.Equal(key, header.Unlock("mestra"));
        Assert.Equal(key, header.Unlock("pasta"));
        Assert.Equal(key, header.Unlock(recovery.ToLowerInvariant()));
        Assert.Throws<CryptographicException>(() => header.Unlock("errada"));
        // A second Save into the same root throws, so an existing header is not overwritten.
        Assert.Throws<IOException>(() => header.Save(root));
        // An empty folder password is rejected.
        Assert.Throws<ArgumentException>(() => VaultHeader.Create(id, key, "mestra", "", "PP2-123"));
    }

    [Fact]
    public void HeaderWithMasterRecoveryUnlocksWithTheMasterPasswordOnly()
    {
        var id = Guid.NewGuid().ToString("N");
        var key = RandomNumberGenerator.GetBytes(32);
        var header = VaultHeader.CreateWithMasterRecovery(id, key, master.Value, "pasta", VaultHeader.NewRecoveryKey());
        // The header keeps no Master slot, yet senha-mestra, the password the shared key was
        // created with, still unlocks it.
        Assert.Null(header.Master);
        Assert.Equal(key, header.Unlock("senha-mestra"));
        Assert.Equal(key, header.Unlock("pasta"));
        Assert.Throws<CryptographicException>(() => header.Unlock("senha-errada"));
        // A three-character folder password is refused, and after that a header set to Format 3
        // fails Validate.
        Assert.Throws<ArgumentException>(() => VaultHeader.CreateWithMasterRecovery(id, key, master.Value, "abc", VaultHeader.NewRecoveryKey()));
        header.Format = 3;
        Assert.Throws<InvalidDataException>(header.Validate);
    }

    [Fact]
    public void MasterRecoveryKeyValidatesWhatCreateWrites()
    {
        Assert.Throws<ArgumentException>(() => MasterRecoveryKey.Create("curta"));
        master.Value.Validate();
        master.Value.VerifyPassword("senha-mestra");
        Assert.ThrowsAny<CryptographicException>(() => master.Value.VerifyPassword("outra-senha"));
        MasterRecoveryKey Copy() => new()
        {
            Id = master.Value.Id, PublicKey = master.Value.PublicKey,
            Salt = master.Value.Salt, PrivateKey = master.Value.PrivateKey
        };
        // Each case alters one field of a fresh copy: the version, the iteration count, the Id,
        // the Salt, or keys that are not valid Base64. Validate and Wrap must both reject every
        // one with InvalidDataException.
        foreach (var broken in new Action<MasterRecoveryKey>[]
        {
            k => k.Version = 2, k => k.Iterations = 1000, k => k.Id = new string('0', 64),
            k => k.Salt = Convert.ToBase64String(new byte[16]), k => k.PrivateKey = "!!", k => k.PublicKey = "@@"
        })
        {
            var key = Copy();
            broken(key);
            Assert.Throws<InvalidDataException>(key.Validate);
            Assert.Throws<InvalidDataException>(() => key.Wrap(Guid.NewGuid().ToString("N"), new byte[32]));
        }
    }

    [Fact]
    public void StoreKeepsFilesAcrossReopenAndRefusesAnotherKey()
    {
        var id = Guid.NewGuid().ToString("N");
        var key = RandomNumberGenerator.GetBytes(32);
        // Two full blocks plus 10 bytes make the data span three blocks; truncating it by 10 bytes
        // later leaves exactly two.
        var data = RandomNumberGenerator.GetBytes(VaultStore.BlockSize * 2 + 10);
        using (var store = new VaultStore(root, id, key, create: true))
        {
            store.EnsureDirectory("\\a\\b");
            var file = store.Create("\\a\\b\\f.bin", false);
            store.Write(file.Id, 0, data);
            store.Rename("\\a\\b\\f.bin", "\\a\\g.bin", false);
            // Deleting a non-empty directory fails, a name containing ? is refused, and moving a
            // directory into its own subtree fails.
            Assert.Throws<IOException>(() => store.Delete("\\a"));
            Assert.Throws<UnauthorizedAccessException>(() => store.Create("\\a\\x?", false));
            Assert.Throws<IOException>(() => store.Rename("\\a", "\\a\\b\\a", false));
            store.SetLength(file.Id, data.Length - 10);
        }
        // Opening with create set over an existing store throws.
        Assert.Throws<IOException>(() => new VaultStore(root, id, key, create: true));
        using (var store = new VaultStore(root, id, key))
        {
            var node = store.Find("\\a\\g.bin");
            var read = new byte[data.Length];
            // After reopening, Read returns the truncated length of 2 × BlockSize. The renamed
            // path resolves, and the old path no longer does.
            Assert.Equal(data.Length - 10, store.Read(node.Id, 0, read));
            Assert.Equal(data.AsSpan(0, data.Length - 10).ToArray(), read[..^10]);
            Assert.Throws<FileNotFoundException>(() => store.Find("\\a\\b\\f.bin"));
        }
        // Opening with a different key fails with a cryptographic error.
        Assert.ThrowsAny<CryptographicException>(() => new VaultStore(root, id, RandomNumberGenerator.GetBytes(32)));
    }

    [Fact]
    public void TransferImportsAndExportsAFolderUnchanged()
    {
        var source = Directory.CreateDirectory(Path.Combine(root, "origem")).FullName;
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllBytes(Path.Combine(source, "sub", "a.bin"), RandomNumberGenerator.GetBytes(200_000));
        File.WriteAllText(Path.Combine(source, "b.txt"), "texto");
        var vault = Directory.CreateDirectory(Path.Combine(root, "cofre")).FullName;
        var id = Guid.NewGuid().ToString("N");
        var key = RandomNumberGenerator.GetBytes(32);
        var progress = new List<TransferProgress>();
        using (var store = new VaultStore(vault, id, key, create: true))
            VaultTransfer.Import(source, store, progress.Add, default, available: () => long.MaxValue);
        Assert.Equal(2, progress.Last().TotalFiles);

        var target = Path.Combine(root, "destino");
        using (var store = new VaultStore(vault, id, key))
        {
            // Skipping the first entry leaves a breadth-first listing: the top-level sub and b.txt
            // come before sub\a.bin.
            Assert.Equal(["sub", "b.txt", "sub\\a.bin"], VaultTransfer.Enumerate(store, default).Skip(1).Select(x => x.Path));
            VaultTransfer.Export(target, store, _ => { }, default, available: () => long.MaxValue);
        }
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "sub", "a.bin")), File.ReadAllBytes(Path.Combine(target, "sub", "a.bin")));
        Assert.Equal("texto", File.ReadAllText(Path.Combine(target, "b.txt")));
    }

    [Fact]
    public void TransferRefusesWhenSpaceIsShort()
    {
        var source = Directory.CreateDirectory(Path.Combine(root, "origem")).FullName;
        File.WriteAllBytes(Path.Combine(source, "a.bin"), new byte[1000]);
        var id = Guid.NewGuid().ToString("N");
        var key = RandomNumberGenerator.GetBytes(32);
        using (var store = new VaultStore(root, id, key, create: true))
            VaultTransfer.Import(source, store, _ => { }, default, available: () => long.MaxValue);
        using (var store = new VaultStore(root, id, key))
            Assert.Throws<InsufficientTransferSpaceException>(() =>
                VaultTransfer.Export(Path.Combine(root, "destino"), store, _ => { }, default, available: () => 1000));
        Assert.False(File.Exists(Path.Combine(root, "destino", "a.bin")));
    }

    [Fact]
    public void SpaceEstimateCountsEncodedBlocksAndEconomy()
    {
        // Sizes round up to whole 65536-byte blocks of 80 KiB each when encoded: 1 byte takes one
        // block, 65537 bytes take two, and a negative size is invalid.
        Assert.Equal(0, TransferSpace.EncodedBytes(0));
        Assert.Equal(80 * 1024, TransferSpace.EncodedBytes(1));
        Assert.Equal(2 * 80 * 1024, TransferSpace.EncodedBytes(65537));
        Assert.Throws<InvalidDataException>(() => TransferSpace.EncodedBytes(-1));
        // The items are the root directory and ten files of 65536 bytes each, one of them with
        // attributes 0x220 and nine with 0x20.
        var items = new List<TransferItem> { new(".", true, 0, 0x10, 0, 0, 0), new("sparse", false, 65536, 0x220, 0, 0, 0) };
        items.AddRange(Enumerable.Range(0, 9).Select(i => new TransferItem("f" + i, false, 65536, 0x20, 0, 0, 0)));
        var full = TransferSpace.ForImport(new(items, 100), 1L << 40, false);
        var economy = TransferSpace.ForImport(new(items, 100), 1L << 40, true);
        // The overhead is Reserve, plus 32 KiB for each of the 11 items, plus 400; the full
        // estimate is one 80 KiB block for each of the 10 files.
        long overhead = TransferSpace.Reserve + 11 * 32 * 1024 + 400;
        Assert.Equal(10 * 80 * 1024 + overhead, full.RequiredBytes);
        Assert.Equal(80 * 1024 + 9 * 16 * 1024 + 80 * 1024 + overhead, economy.RequiredBytes);
        Assert.Equal(10, full.Files);
        Assert.True(full.Fits);
        // The same items with 1000 bytes free do not fit.
        Assert.False(TransferSpace.ForImport(new(items, 0), 1000, true).Fits);
    }
}
