/*
 * Runs one administrative step chosen by the first command-line argument and turns the outcome
 * into an exit code. Main wraps Run, writing any exception to stderr and to admin.log. Unprotect
 * receives its password over a named pipe, finds the folder in the WinFsp records, checks the
 * password or unlocks the vault key, and restores the data. The upgrade verbs clear the stored
 * upgrade error before the step and record the message on failure. RepairStartup walks an
 * IStartupRepairHost through fixed checks before it configures and starts the service.
 */
using System.IO.Pipes;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using RalviTia.Crypto;

namespace RalviTia.Admin;

// RalviTia.Admin.exe: the administrative steps the panel, the service and the
// installer start. Failures go to admin.log and end with 1, a wrong password
// or recovery key with 2, and the usage with 87.
internal static class Program
{
    /// <summary>
    /// Printed to stderr whenever no case matches, including a known verb with the wrong number of
    /// arguments.
    /// </summary>
    internal const string Usage = """
        Uso: RalviTia.Admin.exe <comando>
          set-master                                        cria a senha mestra
          unprotect <pasta> <canal> --space-mode=economy|full  restaura uma pasta sem o serviço
          relock-silent <pasta>                             bloqueia novamente uma pasta
          repair-startup-silent                             corrige o início automático do serviço
          upgrade-prepare <pasta-do-programa> <pid-do-instalador>
          upgrade-complete <pasta-do-programa> <pid-do-instalador>
          upgrade-abort <pasta-do-programa> <pid-do-instalador>
        """;

    public static int Main(string[] args)
    {
        try { return Run(args); }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            // Logging is best effort: a failure to append to admin.log is swallowed so the
            // original exception still decides the exit code.
            try { File.AppendAllText(Path.Combine(StateStore.DataDirectory, "admin.log"), $"{DateTimeOffset.Now:O} {args.FirstOrDefault()}: {e}\n"); }
            catch (Exception) { }
            return e is AuthenticationException ? 2 : 1;
        }
    }

    internal static int Run(string[] args)
    {
        // Each guard also checks the exact argument count. For example, "unprotect C:\x pipe
        // --space-mode=fast" gets null from SpaceMode, the `is bool` pattern fails, and the usage
        // path returns 87.
        switch (args.FirstOrDefault())
        {
            case "set-master" when args.Length == 1:
                SetMaster(ReadHidden("Nova senha mestra: "), ReadHidden("Confirme a senha mestra: "));
                Console.WriteLine("Senha mestra configurada.");
                return 0;
            case "unprotect" when args.Length == 4 && SpaceMode(args[3]) is bool economy:
                Unprotect(args[1], ReadSecret(args[2]), economy);
                return 0;
            case "relock-silent" when args.Length == 2:
                EncryptedProtection.Locked(() => FolderProtection.Relock(args[1]));
                return 0;
            case "repair-startup-silent" when args.Length == 1:
                RepairStartup(new WindowsStartupService(AppContext.BaseDirectory, WindowsSessionStartup.CurrentSession));
                return 0;
            // The `when` clause covers all three verbs. A non-numeric installer pid falls through
            // to the usage text.
            case "upgrade-prepare" or "upgrade-complete" or "upgrade-abort" when args.Length == 3 && int.TryParse(args[2], out int installer):
                // Clearing first means the stored message reflects only this run. On failure the
                // message is written and the exception rethrown, so Main still logs it and returns
                // 1.
                UpgradeErrorMessage.Clear(AppContext.BaseDirectory);
                try
                {
                    var host = new WindowsUpgradeHost(args[1], installer);
                    if (args[0] == "upgrade-prepare") UpgradeCoordinator.Prepare(host);
                    else if (args[0] == "upgrade-complete") UpgradeCoordinator.Complete(host);
                    else if (!UpgradeCoordinator.Abort(host)) throw new IOException("A atualização pendente pertence a outra instalação ou os executáveis anteriores mudaram. Nada foi desfeito.");
                }
                catch (Exception e) { UpgradeErrorMessage.Write(AppContext.BaseDirectory, e.Message); throw; }
                return 0;
            default:
                Console.Error.WriteLine(Usage);
                return 87;
        }
    }

    /// <summary>
    /// Null for any other spelling makes the unprotect guard reject the command line.
    /// </summary>
    internal static bool? SpaceMode(string option) => option switch
    {
        "--space-mode=economy" => true,
        "--space-mode=full" => false,
        _ => null
    };

    /// <summary>
    /// Checks run in this order: an existing master password is refused before the input is
    /// examined. The length counts UTF-16 chars, and whitespace-only input is refused at any
    /// length.
    /// </summary>
    internal static void SetMaster(string password, string confirmation, string? file = null)
    {
        if (SecretStore.HasMasterPassword(file)) throw new InvalidOperationException("A senha mestra já está configurada.");
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8) throw new ArgumentException("A senha mestra deve ter pelo menos 8 caracteres.");
        if (password != confirmation) throw new ArgumentException("As senhas digitadas não conferem.");
        SecretStore.SetMasterPassword(password, file);
    }

    private static string ReadHidden(string prompt)
    {
        Console.Write(prompt);
        var text = new StringBuilder();
        // Keys are read without echo. Backspace drops the last char, other control keys are
        // ignored, and Enter ends input, which may be empty.
        for (var key = Console.ReadKey(true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(true))
        {
            if (key.Key == ConsoleKey.Backspace) { if (text.Length > 0) text.Length--; }
            else if (!char.IsControl(key.KeyChar)) text.Append(key.KeyChar);
        }
        Console.WriteLine();
        return text.ToString();
    }

    // The panel sends the password once over its one-shot pipe: Int32 length, then UTF-8 bytes.
    private static string ReadSecret(string pipeName)
    {
        if (!pipeName.StartsWith("RalviTia.Secret.", StringComparison.Ordinal)) throw new ArgumentException("Canal de senha inválido.");
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In);
        // Waits up to 30 s for the panel's pipe; a timeout surfaces as a failure with exit code 1.
        pipe.Connect(30000);
        return ReadPassword(pipe);
    }

    internal static string ReadPassword(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        int length = reader.ReadInt32();
        // Accepts 1 to 8192 bytes, so a zero, negative or oversized prefix is rejected before
        // anything is allocated.
        if (length is <= 0 or > 8192) throw new InvalidDataException("Senha recebida em formato inválido.");
        var bytes = reader.ReadBytes(length);
        try
        {
            // ReadBytes returns fewer bytes at end of stream, so a truncated message is caught
            // here. The finally clause zeroes the buffer on both paths.
            if (bytes.Length != length) throw new EndOfStreamException("A senha não chegou completa.");
            return Encoding.UTF8.GetString(bytes);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static void Unprotect(string path, string password, bool economizeSpace)
    {
        string root = ProtectionPathPolicy.NormalizeInput(path);
        // Matching is case-insensitive on the normalized path and only considers WinFsp records.
        var folder = StateStore.Load().FirstOrDefault(x => x.Path.Equals(root, StringComparison.OrdinalIgnoreCase) && x.Backend == "WinFsp")
            ?? throw new InvalidOperationException("Pasta não encontrada no cadastro WinFsp.");
        if (!folder.IsEncrypted)
        {
            // Unencrypted folders accept either the folder's own password or the master password.
            if (!SecretStore.VerifyFolder(folder.Id, password) && !SecretStore.VerifyMaster(password))
                throw new AuthenticationException("Senha incorreta.");
            FolderProtection.Unprotect(folder.Path);
            return;
        }
        EncryptedProtection.VerifyVault(folder);
        byte[] key;
        // A failed unlock becomes AuthenticationException, which Main maps to exit code 2.
        try { key = VaultHeader.Load(folder.StoragePath).Unlock(password); }
        catch (CryptographicException) { throw new AuthenticationException("Senha ou chave de recuperação incorreta."); }
        try
        {
            // The space-mode choice is saved to the record before Run, which reads the record
            // again afterwards.
            EncryptedProtection.Update(folder.Id, x => x.ReleaseRestoredData = economizeSpace);
            using (VaultFiles.AdministrativeRecovery(folder))
                EncryptedProtection.Run(EncryptedProtection.Read(folder.Id), key, p => Console.WriteLine(p.Stage), default, restore: true);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    internal static void RepairStartup(IStartupRepairHost host)
    {
        // Refusals come first, then one of three actions: create the service, reject one whose
        // type or account changed, or reconfigure one that is not automatic or points elsewhere.
        if (host.UpgradePending) throw new IOException("Há uma atualização em andamento ou incompleta. Termine o instalador antes de corrigir.");
        if (!host.ComponentsPresent) throw new IOException("Faltam componentes. Execute novamente o instalador para reparar a instalação.");
        var status = host.Read();
        if (!status.Installed) host.CreateAutomatic();
        else if (!status.OwnSystemService) throw new IOException("O tipo ou a conta do serviço foi alterado. Execute novamente o instalador.");
        else if (!status.Automatic || !status.PathMatches(host.ServiceExecutable)) host.ConfigureAutomatic();
        host.ClearSessionSuppression();
        // Status is read again because the create or configure step may have changed it.
        if (!host.Read().Running) host.Start();
        host.WaitUntilRunning();
    }
}
