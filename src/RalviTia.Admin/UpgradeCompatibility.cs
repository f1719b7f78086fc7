/*
 * Moves each registered folder's legacy hidden storage (and, for encrypted folders, its originals
 * folder) from beside the folder into a reserved destination, and resumes the move after an
 * interruption. Run reads the JSON registry and skips records that are already at their
 * destination or not at their legacy paths. For the rest it checks directory identities and
 * destination rules, saves a copy of the registry, writes a journal ticket and then calls Recover.
 * Recover does the moves from the journal, commits the new paths to the registry and deletes the
 * journal last, so an interrupted journal is finished by the next Recover or Run.
 * UpgradeCompatibility separately rejects registries that have null records or an unrecognized
 * backend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
namespace RalviTia.Admin
{
    internal sealed class StorageOrganizer
    {
        private readonly string stateFile, journalFile;
        private readonly Func<JsonObject, StorageDestinations> resolve;
        private readonly Func<string, string> identity;
        private readonly Action<StorageDestinations> prepare;
        private readonly Action<JsonObject> validate;
        /// <summary>
        /// Optional hook that receives "journal", "storage-moved", "staging-moved" and
        /// "state-committed" after each durable step. When it is null, those steps run without
        /// notification.
        /// </summary>
        private readonly Action<string>? checkpoint;
        public StorageOrganizer(string stateFile, string journalFile, Func<JsonObject, StorageDestinations> resolve, Func<string, string> identity, Action<StorageDestinations> prepare, Action<JsonObject> validate, Action<string>? checkpoint = null)
        { this.stateFile = stateFile; this.journalFile = journalFile; this.resolve = resolve; this.identity = identity; this.prepare = prepare; this.validate = validate; this.checkpoint = checkpoint; }
        /// <summary>
        /// Returns "" for a missing or null key, so later Length == 0 checks catch absent
        /// identities and paths.
        /// </summary>
        internal static string Text(JsonObject r, string k) => (string?)r[k] ?? "";
        private static bool Encrypted(JsonObject r) => (bool?)r["IsEncrypted"] ?? false;
        private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
        public void Run(Action<string>? log = null)
        {
            // Finishes any move left by an earlier interrupted run before the registry is scanned.
            Recover();
            foreach (JsonObject record in ReadState().OfType<JsonObject>())
            {
                var target = resolve(record);
                // The record already points at its destination, so only prepare runs again and
                // nothing is moved.
                if (Same(Text(record, "StoragePath"), target.Storage) && Same(Text(record, "StagingPath"), target.Staging)) { prepare(target); continue; }
                var (source, sourceStaging) = Legacy(record);
                // Records whose paths match neither the destination nor the legacy layout are left
                // as they are.
                if (!Same(Text(record, "StoragePath"), source) || !Same(Text(record, "StagingPath"), sourceStaging)) continue;
                // A missing vault is an error for encrypted folders. An unencrypted folder with no
                // storage has nothing to move.
                if (!Exists(source)) { if (Encrypted(record)) throw new IOException("Cofre não encontrado: " + source); continue; }
                validate(record);
                // Encrypted storage is checked against VaultIdentity and its originals against
                // RootIdentity. Unencrypted storage uses RootIdentity. An empty expected value
                // always fails.
                string expected = Text(record, Encrypted(record) ? "VaultIdentity" : "RootIdentity");
                if (expected.Length == 0 || identity(source) != expected) throw new IOException("A identidade dos dados reservados mudou.");
                string? stagingIdentity = null;
                if (sourceStaging.Length > 0 && Exists(sourceStaging)) { stagingIdentity = Text(record, "RootIdentity"); if (stagingIdentity.Length == 0 || identity(sourceStaging) != stagingIdentity) throw new IOException("A identidade dos originais mudou."); }
                CheckTargets(source, sourceStaging, target);
                prepare(target);
                // Moves never merge. After prepare, neither final storage nor staging folder may
                // exist yet.
                if (Exists(target.Storage) || (target.Staging.Length > 0 && Exists(target.Staging))) throw new IOException("O destino reservado já existe. Os dados não foram mesclados.");
                var ticket = new StorageMoveTicket { Id = Text(record, "Id"), Original = Text(record, "Path"), Source = source, SourceStaging = sourceStaging, Target = target.Storage, TargetStaging = target.Staging, Identity = expected, StagingIdentity = stagingIdentity };
                // The registry snapshot is written before the journal, so whenever a journal
                // exists, the pre-move registry copy exists too.
                AtomicWrite(journalFile + ".before.json", File.ReadAllBytes(stateFile));
                AtomicWrite(journalFile, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(ticket));
                checkpoint?.Invoke("journal");
                Recover();
                log?.Invoke("Armazenamento reunido na pasta reservada: " + ticket.Original);
            }
        }
        public void Recover()
        {
            NoLinks(journalFile);
            if (!File.Exists(journalFile)) return;
            if (new FileInfo(journalFile).Length > 64 * 1024) throw new InvalidDataException("Registro de organização inválido.");
            var ticket = System.Text.Json.JsonSerializer.Deserialize<StorageMoveTicket>(File.ReadAllBytes(journalFile)) ?? throw new InvalidDataException("Registro de organização inválido.");
            var state = ReadState();
            // The Id is matched exactly. If no record matches, recovery stops with data left in
            // place.
            var record = state.OfType<JsonObject>().SingleOrDefault(r => Text(r, "Id") == ticket.Id) ?? throw new InvalidDataException("A pasta da organização pendente não consta no cadastro.");
            var (source, sourceStaging) = Legacy(record);
            var target = resolve(record);
            // The registry may still show the source (stopped before commit) or already show the
            // target (stopped after commit but before the journal was deleted). Both states are
            // accepted, and any other state is rejected.
            bool legacy = Same(Text(record, "StoragePath"), ticket.Source) && Same(Text(record, "StagingPath"), ticket.SourceStaging);
            bool moved = Same(Text(record, "StoragePath"), ticket.Target) && Same(Text(record, "StagingPath"), ticket.TargetStaging);
            // Every ticket field must match the paths and identities recomputed from the registry,
            // so a journal that disagrees with the registry stops before any directory is touched.
            if (ticket.Format != 1 || ticket.Original != Text(record, "Path") || !Same(ticket.Source, source) || !Same(ticket.SourceStaging, sourceStaging) || !Same(ticket.Target, target.Storage) || !Same(ticket.TargetStaging, target.Staging) || (!legacy && !moved) || ticket.Identity.Length == 0 || ticket.Identity != Text(record, record["IsEncrypted"]?.GetValue<bool>() == true ? "VaultIdentity" : "RootIdentity") || (ticket.StagingIdentity != null && (ticket.StagingIdentity.Length == 0 || ticket.StagingIdentity != Text(record, "RootIdentity")))) throw new InvalidDataException("A organização pendente não corresponde ao cadastro. Os dados foram preservados.");
            CheckTargets(ticket.Source, ticket.SourceStaging, target);
            prepare(target);
            // Move can be repeated. If only the target exists, it is treated as already moved and
            // only its identity is verified.
            Move(ticket.Source, ticket.Target, ticket.Identity);
            checkpoint?.Invoke("storage-moved");
            // A null StagingIdentity means the originals folder was absent at journal time, so
            // Move then requires that both locations are still absent.
            if (ticket.SourceStaging.Length > 0) Move(ticket.SourceStaging, ticket.TargetStaging, ticket.StagingIdentity);
            prepare(target);
            checkpoint?.Invoke("staging-moved");
            // The new paths are committed only after both moves. The journal is deleted only after
            // this write, so a stop in between is replayed as the "moved" case.
            record["StoragePath"] = ticket.Target; record["StagingPath"] = ticket.TargetStaging;
            AtomicWrite(stateFile, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            checkpoint?.Invoke("state-committed");
            File.Delete(journalFile);
        }
        /// <summary>
        /// Exactly one of source and target must exist. Identity is checked before and after
        /// Directory.Move. When expected is null, neither may exist.
        /// </summary>
        private void Move(string source, string target, string? expected)
        { bool sourceExists = Exists(source), targetExists = Exists(target); if (expected is null) { if (sourceExists || targetExists) throw new IOException("Apareceu uma pasta inesperada durante a organização."); return; } if (sourceExists == targetExists) throw new IOException("Origem e destino conflitantes ou ausentes. Nenhum conteúdo foi mesclado."); if (identity(sourceExists ? source : target) != expected) throw new IOException("A identidade da pasta reservada mudou."); if (sourceExists) Directory.Move(source, target); if (identity(target) != expected) throw new IOException("Não foi possível confirmar a identidade depois de mover a pasta."); }
        /// <summary>
        /// The Id must be 32 hex digits. Example: Path C:\Dados\Fotos, encrypted, gives
        /// C:\Dados\.RalviTia-{id}.cofre and C:\Dados\.RalviTia-{id}.originais. Unencrypted gives
        /// C:\Dados\.RalviTia-{id} and "".
        /// </summary>
        private static (string Storage, string Staging) Legacy(JsonObject record)
        { string id = Text(record, "Id"); if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Identificador inválido."); string path = Text(record, "Path"); Absolute(path); string parent = Path.GetDirectoryName(path) ?? throw new InvalidDataException("Caminho inválido.");
            return (Path.Combine(parent, ".RalviTia-" + id + (Encrypted(record) ? ".cofre" : "")), Encrypted(record) ? Path.Combine(parent, ".RalviTia-" + id + ".originais") : ""); }
        /// <summary>
        /// The destination must sit directly in target.Directory, on the same volume root as the
        /// source, and differ from it. Staging follows the same rules, a staging target without a
        /// source is rejected, and no path may go through a link.
        /// </summary>
        private static void CheckTargets(string source, string staging, StorageDestinations target)
        { Absolute(source); Absolute(target.Directory); Absolute(target.Storage); if (!Same(Path.GetPathRoot(source)!, Path.GetPathRoot(target.Storage)!) || Same(source, target.Storage) || !Same(Path.GetDirectoryName(target.Storage)!, target.Directory)) throw new IOException("O destino deve ser reservado e permanecer no mesmo volume."); if (staging.Length > 0) { Absolute(staging); Absolute(target.Staging); if (!Same(Path.GetDirectoryName(target.Staging)!, target.Directory) || Same(staging, target.Staging) || !Same(Path.GetPathRoot(staging)!, Path.GetPathRoot(target.Staging)!)) throw new IOException("Destino dos originais inválido."); NoLinks(staging); NoLinks(target.Staging); } else if (target.Staging.Length > 0) throw new InvalidDataException("Originais inesperados."); NoLinks(source); NoLinks(target.Directory); NoLinks(target.Storage); }
        /// <summary>
        /// Capped at 4 MiB. The registry must be an array of objects whose Ids are unique ignoring
        /// case; records that lack an Id count as duplicates of each other.
        /// </summary>
        private JsonArray ReadState() { NoLinks(stateFile); if (new FileInfo(stateFile).Length > 4 * 1024 * 1024) throw new InvalidDataException("Cadastro excessivamente grande."); var state = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllBytes(stateFile)) as JsonArray ?? throw new InvalidDataException("Cadastro inválido."); if (state.Any(x => x is not JsonObject) || state.OfType<JsonObject>().Select(r => Text(r, "Id")).Distinct(StringComparer.OrdinalIgnoreCase).Count() != state.Count) throw new InvalidDataException("Cadastro inválido."); return state; }
        /// <summary>
        /// The path must already be in normalized form without a trailing separator. For example,
        /// C:\a\..\b and C:\b\ are both rejected.
        /// </summary>
        private static void Absolute(string path) { if (!Path.IsPathFullyQualified(path) || !Same(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), path)) throw new InvalidDataException("Caminho reservado inválido."); }
        /// <summary>
        /// Returns true for a directory and false for a missing path, and throws if the path is a
        /// file.
        /// </summary>
        internal static bool Exists(string path) { NoLinks(path); try { if ((File.GetAttributes(path) & FileAttributes.Directory) == 0) throw new IOException("O caminho reservado contém um arquivo: " + path); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } }
        /// <summary>
        /// Walks from the full path up to the root and rejects any existing component that is a
        /// reparse point. Missing components are skipped.
        /// </summary>
        internal static void NoLinks(string path) { for (string? p = Path.GetFullPath(path); p is not null; p = Path.GetDirectoryName(p)) { try { if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Links e junções não são aceitos no armazenamento: " + p); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } } }
        /// <summary>
        /// Data is flushed to disk in a uniquely named temporary file that then replaces the
        /// target. The finally block removes the temporary file only if the rename did not happen.
        /// </summary>
        internal static void AtomicWrite(string path, byte[] bytes)
        { NoLinks(path); string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(bytes); file.Flush(true); } File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    }
    internal static class UpgradeCompatibility
    {
        /// <summary>
        /// An empty sequence passes. A null record, or any backend other than "WinFsp", stops the
        /// check at the first occurrence.
        /// </summary>
        public static void ValidateFolders(IEnumerable<ProtectedFolderRecord> records)
        {
            foreach (var record in records)
            {
                if (record is null)
                    throw new InvalidDataException("O cadastro contém uma pasta inválida. Ele foi preservado.");
                if (record.Backend != "WinFsp")
                    throw new IOException("O cadastro usa um mecanismo antigo não reconhecido. A versão anterior foi preservada.");
            }
        }
    }
}
