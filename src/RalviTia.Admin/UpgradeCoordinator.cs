/*
 * Coordinates an installer upgrade through a marker file, upgrade-pending.json in the data
 * directory, that records the phase and what a rollback needs. Prepare writes the marker in phase
 * Preparing before calling the host's stop, close, compatibility, backup and relock steps. It then
 * records Prepared, and any failure triggers Abort. Complete accepts only a Prepared marker from
 * the same installer process, target directory and version; it revalidates, archives the ticket in
 * the backup folder and deletes the marker. Abort restores the previous service only for the
 * owning installer and when the previous executables still match. The other classes write a capped
 * error file, copy configuration into a fresh backup folder, clear unlock state in the registry
 * and build SDDL descriptors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;using System.Security.AccessControl;using System.Security.Principal;

namespace RalviTia.Admin
{
    /// <summary>
    /// Serialized as the marker. Phase goes from Preparing to Prepared in Prepare, and to Completed
    /// in Complete.
    /// </summary>
    internal sealed class UpgradeTicket
    {
        public int Format { get; set; } = 1;
        /// <summary>
        /// InstallerPid and InstallerStarted are always compared together, so a reused process id
        /// with a different start value does not count as the same installer.
        /// </summary>
        public int InstallerPid { get; set; }
        public long InstallerStarted { get; set; }
        public string Phase { get; set; } = "Preparing";
        public string TargetDirectory { get; set; } = "";
        public string PreviousDirectory { get; set; } = "";
        public string TargetVersion { get; set; } = "";
        public bool PreviousServiceRunning { get; set; }
        public string BackupDirectory { get; set; } = "";
        public Dictionary<string, string> PreviousHashes { get; set; } = new();
        public List<WindowsMountUpgradeState> WindowsMounts { get; set; } = new();
    }

    internal static class UpgradeCoordinator
    {
        public static string MarkerPath(string dataDirectory) => Path.Combine(dataDirectory, "upgrade-pending.json");

        public static bool Pending(string dataDirectory) => File.Exists(MarkerPath(dataDirectory));

        public static UpgradeTicket? Read(string dataDirectory)
        {
            string marker = MarkerPath(dataDirectory);
            if (!File.Exists(marker)) return null;
            // Files over 4 MiB are refused before they are read.
            if (new FileInfo(marker).Length > 4 * 1024 * 1024) throw new InvalidDataException("Registro de atualização inválido.");
            var ticket = JsonSerializer.Deserialize<UpgradeTicket>(File.ReadAllBytes(marker));
            // Rejects explicit JSON nulls for the collections, which would otherwise replace their
            // empty defaults.
            if (ticket is null || ticket.Format != 1 || ticket.PreviousHashes is null || ticket.WindowsMounts is null) throw new InvalidDataException("Registro de atualização inválido.");
            return ticket;
        }

        public static void Prepare(IUpgradeHost host)
        {
            Directory.CreateDirectory(host.DataDirectory);
            var ticket = Read(host.DataDirectory);
            // Example: a pending ticket for 2.1.0 blocks an installer for 2.0.5. An unparsable
            // pending version is ignored, while an unparsable host version makes Version.Parse
            // throw.
            if (ticket != null && Version.TryParse(ticket.TargetVersion, out var interrupted) && interrupted > Version.Parse(host.TargetVersion))
                throw new IOException("Há uma atualização mais nova pendente. Use o instalador dessa versão ou de uma posterior.");
            // A still-running installer whose pid or start value differs owns the marker. A dead
            // one is taken over.
            if (ticket != null && host.InstallerAlive(ticket) && (ticket.InstallerPid != host.InstallerPid || ticket.InstallerStarted != host.InstallerStarted))
                throw new IOException("Outra instalação já está em andamento.");
            // Reusing an interrupted ticket keeps its description of the previous install, its
            // hashes and its saved mounts.
            ticket ??= host.DescribePrevious();
            ticket.TargetDirectory = host.TargetDirectory;
            ticket.TargetVersion = host.TargetVersion;
            ticket.InstallerPid = host.InstallerPid;
            ticket.InstallerStarted = host.InstallerStarted;
            ticket.Phase = "Preparing";
            // The marker exists before anything is stopped, so Abort can find it and roll back.
            Write(MarkerPath(host.DataDirectory), ticket);
            try
            {
                host.StopService();
                // Reloaded from disk so that mounts added to the marker since the first Write,
                // such as through SaveWindowsMounts, are not overwritten by the in-memory copy.
                ticket.WindowsMounts = Read(host.DataDirectory)!.WindowsMounts;
                host.CloseTrays(ticket);
                host.WithStateLock(() =>
                {
                    host.ValidateCompatibility();
                    ticket.BackupDirectory = host.BackupMetadata();
                    host.RelockState();
                });
                host.VerifyProgramsStopped(ticket);
                ticket.Phase = "Prepared";
                Write(MarkerPath(host.DataDirectory), ticket);
            }
            catch
            {
                // Abort errors are swallowed so the original failure is the one rethrown.
                try { Abort(host); } catch { }
                throw;
            }
        }

        public static void SaveWindowsMounts(string dataDirectory, List<WindowsMountUpgradeState> states)
        {
            var ticket = Read(dataDirectory) ?? throw new IOException("Preparação da atualização ausente.");
            // Only Ids not already present are added, so the first saved state for an Id wins,
            // including among duplicates within states.
            foreach (var state in states) if (!ticket.WindowsMounts.Any(x => x.Id == state.Id)) ticket.WindowsMounts.Add(state);
            Write(MarkerPath(dataDirectory), ticket);
        }

        public static void Complete(IUpgradeHost host)
        {
            var ticket = Read(host.DataDirectory)
                ?? throw new IOException("Preparação da atualização ausente.");
            // Both the process identity and the exact target directory (ignoring case) and version
            // must match, and the phase must be Prepared.
            if (ticket.InstallerPid != host.InstallerPid ||
                ticket.InstallerStarted != host.InstallerStarted ||
                ticket.Phase != "Prepared" ||
                !string.Equals(ticket.TargetDirectory, host.TargetDirectory, StringComparison.OrdinalIgnoreCase) ||
                ticket.TargetVersion != host.TargetVersion)
                throw new IOException("A preparação não pertence a esta versão/diretório.");
            host.StopService();
            host.ValidateNewExecutables();
            host.WithStateLock(host.ValidateCompatibility);
            ticket.Phase = "Completed";
            // With no backup folder recorded, the completed ticket is discarded with the marker.
            if (ticket.BackupDirectory.Length > 0) Write(Path.Combine(ticket.BackupDirectory, "atualizacao.json"), ticket);
            File.Delete(MarkerPath(host.DataDirectory));
        }

        public static bool Abort(IUpgradeHost host)
        {
            var ticket = Read(host.DataDirectory);
            // No marker means there is nothing to undo, which counts as success.
            if (ticket == null) return true;
            if (ticket.InstallerPid != host.InstallerPid ||
                ticket.InstallerStarted != host.InstallerStarted)
                return false;
            // Returning false leaves the marker in place, so a later Prepare or Abort still sees
            // it.
            if (!host.PreviousExecutablesMatch(ticket)) return false;
            host.ConfigurePreviousService(ticket);
            // The marker is deleted before the previous service is started again.
            File.Delete(MarkerPath(host.DataDirectory));
            if (ticket.PreviousServiceRunning) host.StartPreviousService();
            return true;
        }

        private static void Write(string file, UpgradeTicket value)
        {
            // Same temporary-then-rename pattern as StorageOrganizer.AtomicWrite. File.Delete in
            // finally ignores a temporary file that was already renamed.
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, value);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporary, file, overwrite: true);
            }
            finally { File.Delete(temporary); }
        }
    }

    internal static class UpgradeErrorMessage
    {
        public const string FileName = "RalviTia.Atualizacao-erro.txt";

        public static void Clear(string directory) =>
            File.Delete(Path.Combine(directory, FileName));

        /// <summary>
        /// CreateNew throws if the file already exists, so Clear must run before a new message is
        /// written.
        /// </summary>
        public static void Write(string directory, string message)
        {
            using var stream = new FileStream(
                Path.Combine(directory, FileName),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read);
            using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            // Messages are cut to 4000 UTF-16 characters and written as UTF-8 with a byte order
            // mark.
            writer.Write(message.Length <= 4000 ? message : message[..4000]);
        }
    }

    internal static class UpgradeFiles
    {
        public static string BackupMetadata(string dataDirectory, string backupRoot)
        {
            // The UTC timestamp plus a GUID gives a new folder each call, so Copy's CreateNew
            // never meets an existing file.
            string root = Path.Combine(backupRoot, $"Atualizacao-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(root);
            foreach (string file in new[] { "folders.json", "settings.json", "master.configured" })
            {
                string source = Path.Combine(dataDirectory, file);
                if (File.Exists(source)) Copy(source, Path.Combine(root, file));
            }
            foreach (string directory in new[] { "Private", "Jobs" })
            {
                string source = Path.Combine(dataDirectory, directory);
                if (!Directory.Exists(source)) continue;
                // Directories are walked with an explicit stack. Each directory, including the top
                // one, and each file is rejected if it is a reparse point.
                var pending = new Stack<string>();
                pending.Push(source);
                while (pending.TryPop(out var current))
                {
                    NoLink(current);
                    string relative = Path.GetRelativePath(source, current);
                    Directory.CreateDirectory(Path.Combine(root, directory, relative));
                    foreach (string file in Directory.EnumerateFiles(current))
                        Copy(file, Path.Combine(root, directory, relative, Path.GetFileName(file)));
                    foreach (string child in Directory.EnumerateDirectories(current)) pending.Push(child);
                }
            }
            return root;
        }

        public static void Relock(string stateFile)
        {
            var state = JsonNode.Parse(File.ReadAllText(stateFile)) as JsonArray
                ?? throw new InvalidDataException("Cadastro inválido.");
            foreach (var item in state)
            {
                if (item is not JsonObject record) throw new InvalidDataException("Pasta inválida no cadastro.");
                record["IsUnlocked"] = false;
                record["UnlockSessionId"] = null;
                // A fresh random token replaces the old one, so any unlock token issued before the
                // upgrade no longer matches.
                record["UnlockToken"] = Guid.NewGuid().ToString("N");
                record["UnlockedUntil"] = null;
            }
            // The whole registry is rewritten compactly, after every record has been checked,
            // through a flushed temporary file that replaces the original.
            string temporary = stateFile + ".upgrade-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new Utf8JsonWriter(stream))
                {
                    state.WriteTo(writer);
                    writer.Flush();
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporary, stateFile, overwrite: true);
            }
            finally { File.Delete(temporary); }
        }

        private static void NoLink(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Link inesperado na configuração.");
        }

        private static void Copy(string source, string target)
        {
            NoLink(source);
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
            output.Flush(flushToDisk: true);
        }
    }

    internal static class VaultAccess
    {
        public const string InteractiveSid = "S-1-5-4";
        /// <summary>
        /// Delete (0x10000) plus DeleteSubdirectoriesAndFiles (0x40) gives 0x10040.
        /// </summary>
        public const int DeniedDeleteRights = (int)(FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete);

        /// <summary>
        /// Example for a guarded directory:
        /// O:BAG:SYD:P(D;OICI;0x10040;;;IU)(A;OICI;FA;;;SY)(A;OICI;FA;;;BA). P blocks inherited
        /// entries, and the deny entry comes before the full-access grants for SYSTEM and
        /// Administrators.
        /// </summary>
        public static string Descriptor(bool directory, bool guard = true) =>
            "O:BAG:SYD:P" + (guard ? $"(D;{(directory ? "OICI" : "")};0x{DeniedDeleteRights:X};;;IU)" : "") +
            $"(A;{(directory ? "OICI" : "")};FA;;;SY)(A;{(directory ? "OICI" : "")};FA;;;BA)";

        public static DirectorySecurity Directory(bool guard = true)
        {
            var security = new DirectorySecurity();
            security.SetSecurityDescriptorSddlForm(Descriptor(directory: true, guard));
            return security;
        }

        public static FileSecurity File(bool guard = true)
        {
            var security = new FileSecurity();
            security.SetSecurityDescriptorSddlForm(Descriptor(directory: false, guard));
            return security;
        }
    }
}
