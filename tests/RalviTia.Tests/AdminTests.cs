/*
 * Exercises the admin program, whose types the extern alias admin reaches and the using aliases
 * name. It covers argument parsing, the length-prefixed password framing read from a stream,
 * one-time creation of the master password in a secrets file, and repair of the startup service.
 * Each test instance gets its own temporary directory, which Dispose deletes recursively, so
 * secrets files never carry over between tests. Startup repair runs against a host that only
 * records the name of each action it receives, so those assertions compare call sequences.
 */
extern alias admin;
using System.Text;
using AdminProgram = admin::RalviTia.Admin.Program;
using AdminSecrets = admin::RalviTia.Admin.SecretStore;
using AdminStartupHost = admin::RalviTia.IStartupRepairHost;
using AdminSnapshot = admin::RalviTia.StartupServiceSnapshot;

namespace RalviTia.Tests;

public sealed class AdminTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("ralvitia-admin-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void UnknownOrIncompleteCommandsPrintTheUsage()
    {
        // Each argument set is empty, names an unknown command, lacks arguments, or carries a
        // value Main does not accept, such as the space mode meio; every one must make Main return
        // 87.
        foreach (var args in new[] { [], ["formatar"], ["relock-silent"], ["unprotect", "C:\\Dados", "RalviTia.Secret.x", "--space-mode=meio"],
                     new[] { "upgrade-prepare", "C:\\Programa", "pid" } })
            Assert.Equal(87, AdminProgram.Main(args));
        // SpaceMode turns the flag into a nullable bool: economy gives true and full gives false.
        // Matching is case-sensitive, so Economy gives null.
        Assert.Equal(true, AdminProgram.SpaceMode("--space-mode=economy"));
        Assert.Equal(false, AdminProgram.SpaceMode("--space-mode=full"));
        Assert.Null(AdminProgram.SpaceMode("--space-mode=Economy"));
    }

    [Fact]
    public void PasswordArrivesInThePanelsFraming()
    {
        var stream = new MemoryStream();
        // leaveOpen lets disposing the writer flush it without closing the stream, which is then
        // rewound for reading.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            // The prefix counts bytes, not characters: "senha çõ" has 8 characters but 10 UTF-8
            // bytes, because ç and õ take two bytes each. BinaryWriter writes the length as 4
            // little-endian bytes.
            var bytes = Encoding.UTF8.GetBytes("senha çõ");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        stream.Position = 0;
        Assert.Equal("senha çõ", AdminProgram.ReadPassword(stream));
        // Both streams hold only the 4-byte prefix, so getting InvalidDataException rather than
        // EndOfStreamException shows that lengths of 0 and 9000 are rejected before any payload is
        // read.
        Assert.Throws<InvalidDataException>(() => AdminProgram.ReadPassword(new MemoryStream(BitConverter.GetBytes(0))));
        Assert.Throws<InvalidDataException>(() => AdminProgram.ReadPassword(new MemoryStream(BitConverter.GetBytes(9000))));
        // The prefix announces 5 bytes but only one follows, so the short read surfaces as
        // EndOfStreamException rather than as a truncated password.
        Assert.Throws<EndOfStreamException>(() => AdminProgram.ReadPassword(new MemoryStream([5, 0, 0, 0, 65])));
    }

    [Fact]
    public void MasterPasswordIsCreatedOnceWithEightCharactersConfirmed()
    {
        string file = Path.Combine(root, "secrets.json");
        // "curta" has five characters, below the eight required, and the next confirmation differs
        // by one letter; neither call may create the master, as the assertion after them checks.
        Assert.Throws<ArgumentException>(() => AdminProgram.SetMaster("curta", "curta", file));
        Assert.Throws<ArgumentException>(() => AdminProgram.SetMaster("senha-mestra", "senha-mestre", file));
        Assert.False(AdminSecrets.HasMasterPassword(file));
        AdminProgram.SetMaster("senha-mestra", "senha-mestra", file);
        Assert.True(AdminSecrets.VerifyMaster("senha-mestra", file));
        // Once a master exists, SetMaster refuses to replace it, even with a valid and confirmed
        // password.
        Assert.Throws<InvalidOperationException>(() => AdminProgram.SetMaster("outra-senha", "outra-senha", file));
    }

    [Fact]
    public void StartupRepairCreatesOrReconfiguresOnlyTheOwnService()
    {
        // A default snapshot, with nothing installed, leads repair to create the service, clear
        // session suppression, start it and wait for it.
        var missing = new FakeStartup(new AdminSnapshot());
        AdminProgram.RepairStartup(missing);
        Assert.Equal(["create", "clear", "start", "wait"], missing.Calls);

        // The service is installed and running, with the quoted path of the expected executable
        // but StartType 3: repair reconfigures it and leaves out start.
        var manual = new FakeStartup(new AdminSnapshot { Installed = true, StartType = 3, OwnSystemService = true, BinaryPath = "\"C:\\RalviTia\\RalviTia.Service.exe\"", Running = true });
        AdminProgram.RepairStartup(manual);
        Assert.Equal(["configure", "clear", "wait"], manual.Calls);

        // StartType 2, but the binary sits in another folder and takes an extra argument, so it is
        // still reconfigured; with Running not set, it is also started.
        var moved = new FakeStartup(new AdminSnapshot { Installed = true, StartType = 2, OwnSystemService = true, BinaryPath = "C:\\Outro\\RalviTia.Service.exe -x" });
        AdminProgram.RepairStartup(moved);
        Assert.Equal(["configure", "clear", "start", "wait"], moved.Calls);

        // An installed service not marked OwnSystemService makes repair throw instead of changing
        // it, and so does a pending upgrade.
        Assert.Throws<IOException>(() => AdminProgram.RepairStartup(new FakeStartup(new AdminSnapshot { Installed = true })));
        Assert.Throws<IOException>(() => AdminProgram.RepairStartup(new FakeStartup(new AdminSnapshot()) { Pending = true }));
    }

    /// <summary>
    /// Read answers with the given snapshot, the executable path is fixed, components are always
    /// present, and each action appends one word to Calls in call order.
    /// </summary>
    private sealed class FakeStartup(AdminSnapshot snapshot) : AdminStartupHost
    {
        public readonly List<string> Calls = [];
        public bool Pending;
        public string ServiceExecutable => "C:\\RalviTia\\RalviTia.Service.exe";
        public bool UpgradePending => Pending;
        public bool ComponentsPresent => true;
        public AdminSnapshot Read() => snapshot;
        public void CreateAutomatic() => Calls.Add("create");
        public void ConfigureAutomatic() => Calls.Add("configure");
        public void ClearSessionSuppression() => Calls.Add("clear");
        public void Start() => Calls.Add("start");
        public void WaitUntilRunning() => Calls.Add("wait");
    }
}
