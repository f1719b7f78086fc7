/*
 * Keeps a file tree in one SQLite database, with every node record, file block and named info
 * record sealed through CryptoEnvelope under the vault key and a context string naming the vault,
 * record kind and id. Public calls take the gate lock, check disposal, resolve paths from the root
 * node through each directory's Children map, and write changes inside transactions. File contents
 * are split into 64 KiB blocks, and the node keeps a Ranges list of which blocks exist, so missing
 * blocks read back as zeros. Deleting a node that still has references is deferred until the last
 * ReleaseReference, and later calls reclaim freed pages with incremental vacuum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
namespace RalviTia.Crypto;

/// <summary>
/// Each instance owns its connection and its own copy of the key until Dispose; the reference and
/// unlinked maps live only in memory.
/// </summary>
internal sealed class VaultStore : IDisposable
{
    /// <summary>
    /// Unit for file blocks, and also the size limit for each preserved stream.
    /// </summary>
    public const int BlockSize = 64 * 1024;
    /// <summary>
    /// MaxMetadata caps stored node and info payloads; Save and PutInfo reject plaintext within 64
    /// bytes of it, and the reads ignore larger rows.
    /// </summary>
    public const string RootId = "00000000000000000000000000000000"; const int MaxMetadata = 32 * 1024 * 1024; readonly SqliteConnection db; readonly byte[] key; readonly string vault;
    /// <summary>
    /// references counts AddReference calls per node id; unlinked holds ids removed from the tree
    /// while still referenced, waiting for the last release to erase them.
    /// </summary>
    public static string DatabasePath(string root) => Path.Combine(root, "dados.ppdb"); bool disposed; readonly object gate = new(); readonly Dictionary<string, int> references = new(); readonly HashSet<string> unlinked = new();
    public VaultStore(string root, string id, byte[] key, bool create = false)
    {
        // The key must be exactly 32 bytes and the id a 32-digit GUID in "N" form, because the id
        // is part of every seal context.
        if (key.Length != 32 || !Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Cofre inválido.");
        // The key is cloned so that zeroing it on failure or Dispose leaves the caller's array
        // alone.
        vault = id; this.key = (byte[])key.Clone();
        var path = DatabasePath(root);
        // Creating never overwrites: an existing file with create set throws before anything is
        // opened.
        if (create && File.Exists(path)) throw new IOException("O cofre já existe e não foi substituído.");
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Links não são aceitos no cofre.");
        // Pooling is off, so disposing this connection closes the file itself.
        db = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite, Pooling = false, Cache = SqliteCacheMode.Private }.ToString());
        try
        {
            db.Open();
            Exec("PRAGMA trusted_schema=OFF;PRAGMA journal_mode=DELETE;PRAGMA synchronous=EXTRA;PRAGMA secure_delete=ON;PRAGMA temp_store=MEMORY;PRAGMA busy_timeout=5000;");
            if (create)
            {
                // auto_vacuum is set before the first table exists, which SQLite needs for
                // incremental mode to apply; ReclaimableBytes and the vacuum calls rely on it.
                Exec("PRAGMA auto_vacuum=INCREMENTAL;CREATE TABLE nodes(id TEXT PRIMARY KEY,payload BLOB NOT NULL) WITHOUT ROWID;CREATE TABLE blocks(node TEXT NOT NULL,number INTEGER NOT NULL,payload BLOB NOT NULL,PRIMARY KEY(node,number)) WITHOUT ROWID;CREATE TABLE info(name TEXT PRIMARY KEY,payload BLOB NOT NULL) WITHOUT ROWID;PRAGMA application_id=1347441202;PRAGMA user_version=1;");
                // The root is its own parent, which is where Rename's ancestor walk stops.
                using var tx = db.BeginTransaction(); Save(new() { Id = RootId, ParentId = RootId, Directory = true, Attributes = 0x10 }, tx); tx.Commit();
            }
            // Opening an existing file also proves the key works, since the root record must open
            // and parse as a directory.
            if (!ReadNode(RootId).Directory) throw new InvalidDataException("Raiz inválida.");
        }
        catch { db.Dispose(); CryptographicOperations.ZeroMemory(this.key); throw; }
    }
    public VaultNode Find(string path) { lock (gate) { Check(); return Resolve(path); } } public VaultNode Get(string id) { lock (gate) { Check(); return ReadNode(id); } }
    /// <summary>
    /// Directories get bit 0x10 added; files get 0x10 cleared and 0x20 set, so attributes 0x10 on a
    /// file become 0x20. The name check is case-insensitive because ReadNode rebuilds Children with
    /// OrdinalIgnoreCase, and the new node and its parent are committed together.
    /// </summary>
    public VaultNode Create(string path, bool directory, uint attributes = 0) { lock (gate) { Check(); var (parent, name) = Parent(path); if (parent.Children.ContainsKey(name)) throw new IOException("O destino já existe.", unchecked((int)0x800700B7)); var n = new VaultNode { Id = Guid.NewGuid().ToString("N"), ParentId = parent.Id, Directory = directory, Attributes = directory ? attributes | 0x10u : (attributes & ~0x10u) | 0x20u }; parent.Children.Add(name, n.Id); Touch(parent); using var tx = db.BeginTransaction(); Save(n, tx); Save(parent, tx); tx.Commit(); return n; } }
    /// <summary>
    /// Walks the path one part at a time, creating each missing folder; "\a\b" checks "\a" then
    /// "\a\b", and a file in either place throws.
    /// </summary>
    public VaultNode EnsureDirectory(string path) { lock (gate) { var cur = ""; foreach (var p in Parts(path)) { cur += "\\" + p; try { if (!Resolve(cur).Directory) throw new IOException("Um arquivo ocupa o lugar da pasta."); } catch (FileNotFoundException) { Create(cur, true); } } return Resolve(cur); } }
    /// <summary>
    /// Entries are read one node at a time and sorted by name, ignoring case.
    /// </summary>
    public List<VaultEntry> List(string id) { lock (gate) { Check(); var n = ReadNode(id); if (!n.Directory) throw new IOException("O objeto não é uma pasta."); return n.Children.Select(x => new VaultEntry(x.Key, ReadNode(x.Value))).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList(); } }
    /// <summary>
    /// ReadNode runs first so that only ids with a readable record are counted.
    /// </summary>
    public void AddReference(string id) { lock (gate) { Check(); ReadNode(id); references[id] = references.GetValueOrDefault(id) + 1; }
    }
    /// <summary>
    /// Runs quietly after Dispose. The last release removes the count and, if the node was already
    /// unlinked from the tree, erases its data then.
    /// </summary>
    public void ReleaseReference(string id) { lock (gate) { if (disposed) return; if (references.GetValueOrDefault(id) > 1) { references[id]--; return; } references.Remove(id); if (unlinked.Remove(id)) Erase(id); } }
    /// <summary>
    /// expected lets a caller refuse the delete when the name now points to a different id than the
    /// one it opened. The parent is saved in its own transaction before Retire removes the node
    /// data.
    /// </summary>
    public void Delete(string path, string? expected = null) { lock (gate) { Check(); var (parent, name) = Parent(path); if (!parent.Children.TryGetValue(name, out var id)) throw new FileNotFoundException("Arquivo não encontrado."); if (expected is not null && expected != id) throw new IOException("O arquivo mudou desde a abertura."); var n = ReadNode(id); if (n.Directory && n.Children.Count > 0) throw new IOException("A pasta não está vazia.", unchecked((int)0x80070091)); parent.Children.Remove(name); Touch(parent);
        using (var tx = db.BeginTransaction()) { Save(parent, tx); tx.Commit(); } Retire(id); } }
    /// <summary>
    /// For a directory move, the walk goes from the target up to the root; meeting the moved id, or
    /// an id seen twice, means the target is inside the moved folder or the chain loops.
    /// </summary>
    public void Rename(string from, string to, bool replace) { lock (gate) { Check(); var (source, oldName) = Parent(from); var (target, newName) = Parent(to); if (source.Id == target.Id) target = source; if (!source.Children.TryGetValue(oldName, out var id)) throw new FileNotFoundException("Arquivo não encontrado."); var node = ReadNode(id); if (node.Directory) { var ancestor = target; var guard = new HashSet<string>(); while (true) { if (ancestor.Id == id || !guard.Add(ancestor.Id)) throw new IOException("Uma pasta não pode ser movida para dentro dela mesma."); if (ancestor.Id == RootId) break; ancestor = ReadNode(ancestor.ParentId); } }
            // A replace is only allowed when both sides are files; the replaced id is kept to
            // retire after the commit.
            string? old = null; if (target.Children.TryGetValue(newName, out var existing) && existing != id) { if (!replace || ReadNode(existing).Directory || node.Directory) throw new IOException("O destino já existe.", unchecked((int)0x800700B7)); old = existing; }
            // When both parents are the same folder, target was set to source, so both name edits
            // hit one object. Removing newName before adding lets a case-only rename work:
            // renaming "a" to "A" finds id itself under "A", removes "a", then adds "A".
            source.Children.Remove(oldName); target.Children.Remove(newName); target.Children.Add(newName, id); node.ParentId = target.Id; node.ChangeTime = DateTime.UtcNow.ToFileTimeUtc(); Touch(source); Touch(target);
            // The node is saved with its new ParentId in the same transaction as the folders' name
            // maps.
            using var tx = db.BeginTransaction(); Save(source, tx); if (source.Id != target.Id) Save(target, tx); Save(node, tx); tx.Commit();
            if (old is not null) Retire(old);
        }
    }
    /// <summary>
    /// Reads never go past Length. Example: Length 200000, offset 70000, 100000-byte output gives
    /// count 100000; block 1 from byte 4464 supplies 61072 bytes, then block 2 from byte 0 supplies
    /// 38928.
    /// </summary>
    public int Read(string id, long offset, Span<byte> output) { lock (gate) { Check(); var n = ReadNode(id); if (n.Directory || offset < 0) throw new IOException("Leitura inválida."); int count = (int)Math.Min(output.Length, Math.Max(0, n.Length - offset)); int done = 0; while (done < count) { long block = (offset + done) / BlockSize; int at = (int)((offset + done) % BlockSize); int part = Math.Min(count - done, BlockSize - at); var data = ReadBlock(n, block); try { data.AsSpan(at, part).CopyTo(output.Slice(done, part)); } finally { CryptographicOperations.ZeroMemory(data); } done += part; } return done; } }
    /// <summary>
    /// append moves offset to the current end; constrained limits count to bytes already inside
    /// Length, so it never grows the file. Every block touched is read, changed and resealed inside
    /// one transaction, then Include records the block span and Length grows to end if needed.
    /// </summary>
    public int Write(string id, long offset, ReadOnlySpan<byte> input, bool append = false, bool constrained = false) { lock (gate) { Check(); var n = ReadNode(id); if (n.Directory || offset < 0) throw new IOException("Gravação inválida."); if (append) offset = n.Length; int count = constrained ? (int)Math.Min(input.Length, Math.Max(0, n.Length - offset)) : input.Length; if (count == 0) return 0; long end = checked(offset + count); using var tx = db.BeginTransaction(); int done = 0; while (done < count) { long block = (offset + done) / BlockSize; int at = (int)((offset + done) % BlockSize); int part = Math.Min(count - done, BlockSize - at); var data = ReadBlock(n, block, tx); try { input.Slice(done, part).CopyTo(data.AsSpan(at)); SaveBlock(id, block, data, tx); } finally { CryptographicOperations.ZeroMemory(data); } done += part; } n.Include(offset / BlockSize, (end - 1) / BlockSize + 1); n.Length = Math.Max(n.Length, end); Touch(n); Save(n, tx); tx.Commit(); return count; } }
    /// <summary>
    /// Shrinking finds the first block that lies wholly past the new end; for length 70000 that is
    /// block 2, and for 65536 it is block 1.
    /// </summary>
    public void SetLength(string id, long length) { lock (gate) { Check(); if (length < 0) throw new ArgumentOutOfRangeException(nameof(length)); var n = ReadNode(id); if (n.Directory) throw new IOException("Tamanho de pasta não pode ser alterado."); using var tx = db.BeginTransaction(); if (length < n.Length) { long first = length / BlockSize + (length % BlockSize == 0 ? 0 : 1);
            // A partial last block has its tail zeroed and is resealed, so growing the file later
            // reads zeros there instead of old bytes; later blocks are deleted and Trim updates
            // the block map.
            if (length % BlockSize != 0 && n.HasBlock(length / BlockSize)) { var data = ReadBlock(n, length / BlockSize, tx); try { data.AsSpan((int)(length % BlockSize)).Clear(); SaveBlock(id, length / BlockSize, data, tx); } finally { CryptographicOperations.ZeroMemory(data); } } Exec("DELETE FROM blocks WHERE node=$id AND number >= $number", tx, ("$id", id), ("$number", first)); n.Trim(first); }
        n.Length = length; Touch(n); Save(n, tx); tx.Commit(); } }
    /// <summary>
    /// The 0x10 and 0x400 bits from the caller are dropped and 0x10 is set again only for
    /// directories. A time of null or 0 leaves that time unchanged. Unlike most changes, this one
    /// does not call Touch.
    /// </summary>
    public void SetMetadata(string id, uint? attributes = null, long? creation = null, long? access = null, long? write = null, long? change = null) { lock (gate) { Check(); var n = ReadNode(id); if (attributes is not null) n.Attributes = (attributes.Value & ~(0x10u | 0x400u)) | (n.Directory ? 0x10u : 0); if (creation is > 0) n.CreationTime = creation.Value; if (access is > 0) n.AccessTime = access.Value; if (write is > 0) n.WriteTime = write.Value; if (change is > 0) n.ChangeTime = change.Value; using var tx = db.BeginTransaction(); Save(n, tx); tx.Commit(); } }
    /// <summary>
    /// Streams are captured once: later calls must pass an equal set, or they throw and the first
    /// copy stays.
    /// </summary>
    public void SetPreservedStreams(string id, IReadOnlyDictionary<string, byte[]> streams) { lock (gate) { Check(); var n = ReadNode(id); if (n.PreservedStreamsCaptured) { if (!PreservedStreams.Equal(n.PreservedStreams, streams)) throw new IOException("Os metadados adicionais mudaram desde o início. Os originais foram preservados."); return; } n.PreservedStreams = PreservedStreams.Copy(streams); n.PreservedStreamsCaptured = true; try { using var tx = db.BeginTransaction(); Save(n, tx); tx.Commit(); } finally { PreservedStreams.Clear(n.PreservedStreams); } } }
    /// <summary>
    /// Named records are upserted, so a second PutInfo with the same name replaces the first.
    /// </summary>
    public void PutInfo<T>(string name, T value) { lock (gate) { Check(); var bytes = JsonSerializer.SerializeToUtf8Bytes(value); try { if (bytes.Length > MaxMetadata - 64) throw new IOException("Registro de metadados grande demais."); var sealed_ = CryptoEnvelope.Seal(key, bytes, vault + "/info/" + name); using var tx = db.BeginTransaction(); Exec("INSERT INTO info(name,payload) VALUES($id,$payload) ON CONFLICT(name) DO UPDATE SET payload=excluded.payload", tx, ("$id", name), ("$payload", sealed_)); tx.Commit(); } finally { CryptographicOperations.ZeroMemory(bytes); } } }
    /// <summary>
    /// A missing or oversized row gives default(T), such as false for GetInfo&lt;bool&gt;.
    /// </summary>
    public T? GetInfo<T>(string name) { lock (gate) { Check(); var raw = Payload("SELECT payload FROM info WHERE name=$id AND length(payload)<=$max", name, MaxMetadata, null); if (raw is null) return default; var data = CryptoEnvelope.Open(key, raw, vault + "/info/" + name); try { return JsonSerializer.Deserialize<T>(data); } finally { CryptographicOperations.ZeroMemory(data); } } }
    /// <summary>
    /// Each Read call takes the lock on its own, so the hash is built from separate locked reads of
    /// up to 64 KiB; cancellation is checked after each one.
    /// </summary>
    public byte[] HashFile(string id, CancellationToken token = default) { using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[BlockSize]; long at = 0; try { int n; while ((n = Read(id, at, buffer)) > 0) { token.ThrowIfCancellationRequested(); hash.AppendData(buffer, 0, n); at += n; } return hash.GetHashAndReset(); } finally { CryptographicOperations.ZeroMemory(buffer); } }
    /// <summary>
    /// If the parent no longer lists this id, the call returns without deleting anything.
    /// </summary>
    public void DeleteById(string id) { lock (gate) { Check(); if (id == RootId) throw new UnauthorizedAccessException("A raiz não pode ser excluída."); var n = ReadNode(id); if (n.Directory && n.Children.Count > 0) throw new IOException("A pasta não está vazia.", unchecked((int)0x80070091)); var parent = ReadNode(n.ParentId); var name = parent.Children.FirstOrDefault(x => x.Value == id).Key; if (name is null) return; parent.Children.Remove(name); Touch(parent); using (var tx = db.BeginTransaction()) { Save(parent, tx); tx.Commit(); } Retire(id); } }
    public void Flush() { lock (gate) Check(); }
    /// <summary>
    /// Both slashes separate parts and empty parts are dropped, so "/a//b\" gives ["a","b"] and ""
    /// gives the root. Parts of more than 255 chars, "." or "..", names ending in a dot or space,
    /// and control or &lt;&gt;:"|?* characters all throw.
    /// </summary>
    internal static string[] Parts(string path) { var parts = path.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries); if (parts.Any(x => x.Length > 255 || x is "." or ".." || x.EndsWith('.') || x.EndsWith(' ') || x.Any(c => c < ' ' || "<>:\"|?*".Contains(c)))) throw new UnauthorizedAccessException("Caminho inválido."); return parts; }
    /// <summary>
    /// Any part met under a file, or missing from a folder, throws FileNotFoundException.
    /// </summary>
    VaultNode Resolve(string path) { var node = ReadNode(RootId); foreach (var p in Parts(path)) { if (!node.Directory || !node.Children.TryGetValue(p, out var id)) throw new FileNotFoundException("Arquivo ou subpasta não encontrado."); node = ReadNode(id); } return node; }
    (VaultNode Directory, string Name) Parent(string path) { var p = Parts(path); if (p.Length == 0) throw new UnauthorizedAccessException("A raiz não pode ser alterada."); var dir = Resolve(string.Join('\\', p.SkipLast(1))); if (!dir.Directory) throw new DirectoryNotFoundException(); return (dir, p[^1]); }
    /// <summary>
    /// Beyond opening the envelope, the record must name this id, hold GUID ids, a non-negative
    /// Length, and single-part child names; streams found without the captured flag are refused.
    /// </summary>
    VaultNode ReadNode(string id) { var raw = Payload("SELECT payload FROM nodes WHERE id=$id AND length(payload)<=$max", id, MaxMetadata, null) ?? throw new InvalidDataException("Metadados ausentes ou inválidos."); var data = CryptoEnvelope.Open(key, raw, vault + "/node/" + id); try { var n = JsonSerializer.Deserialize<VaultNode>(data) ?? throw new InvalidDataException("Metadados vazios."); if (n.Id != id || !Guid.TryParseExact(id, "N", out _) || !Guid.TryParseExact(n.ParentId, "N", out _) || n.Length < 0 || n.Children is null || n.Ranges is null || n.Children.Any(x => Parts(x.Key).Length != 1 || !Guid.TryParseExact(x.Value, "N", out _))) throw new InvalidDataException("Metadados inconsistentes."); PreservedStreams.Validate(n.PreservedStreams); if (!n.PreservedStreamsCaptured && n.PreservedStreams.Count > 0) throw new InvalidDataException("Metadados adicionais sem confirmação de captura."); n.PreservedStreams = new Dictionary<string, byte[]>(n.PreservedStreams, StringComparer.OrdinalIgnoreCase);
            n.Children = new Dictionary<string, string>(n.Children, StringComparer.OrdinalIgnoreCase);
            // Ranges must be ascending, non-empty, non-overlapping and within the file's block
            // count. Length 100000 spans 2 blocks, so [0,1) then [1,2) is valid, but [1,3) or a
            // range starting below the previous end throws.
            long end = -1, length = n.Length / BlockSize + (n.Length % BlockSize == 0 ? 0 : 1); foreach (var r in n.Ranges) { if (r.Start < 0 || r.Start <= end || r.End <= r.Start || r.End > length) throw new InvalidDataException("Mapa de blocos inválido."); end = r.End - 1; } return n; } finally { CryptographicOperations.ZeroMemory(data); } }
    void Save(VaultNode n, SqliteTransaction tx) { var raw = JsonSerializer.SerializeToUtf8Bytes(n); try { if (raw.Length > MaxMetadata - 64) throw new IOException("Metadados grandes demais."); var sealed_ = CryptoEnvelope.Seal(key, raw, vault + "/node/" + n.Id); Exec("INSERT INTO nodes(id,payload) VALUES($id,$payload) ON CONFLICT(id) DO UPDATE SET payload=excluded.payload", tx, ("$id", n.Id), ("$payload", sealed_)); } finally { CryptographicOperations.ZeroMemory(raw); } }
    /// <summary>
    /// A block missing from the map comes back as 64 KiB of zeros without a query. A mapped block
    /// must exist with a stored size from 64 to BlockSize + 64 bytes. The opened data fills the
    /// front of a zeroed buffer, which restores zeros trimmed by SaveBlock.
    /// </summary>
    byte[] ReadBlock(VaultNode n, long index, SqliteTransaction? tx = null) { var result = new byte[BlockSize]; if (!n.HasBlock(index)) return result; using var cmd = db.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "SELECT payload FROM blocks WHERE node=$id AND number=$number AND length(payload) BETWEEN 64 AND $max"; cmd.Parameters.AddWithValue("$id", n.Id); cmd.Parameters.AddWithValue("$number", index); cmd.Parameters.AddWithValue("$max", BlockSize + 64); if (cmd.ExecuteScalar() is not byte[] raw) throw new CryptographicException("Um bloco alocado está ausente ou foi alterado."); var data = CryptoEnvelope.Open(key, raw, Context(n.Id, index)); try { data.CopyTo(result, 0); return result; } finally { CryptographicOperations.ZeroMemory(data); } }
    /// <summary>
    /// Trailing zeros are not stored; a block whose last nonzero byte is at 99 seals 100 bytes, and
    /// an all-zero block seals an empty span.
    /// </summary>
    void SaveBlock(string id, long index, byte[] block, SqliteTransaction tx) { int trim = block.Length; while (trim > 0 && block[trim - 1] == 0) trim--; var sealed_ = CryptoEnvelope.Seal(key, block.AsSpan(0, trim), Context(id, index)); Exec("INSERT INTO blocks(node,number,payload) VALUES($id,$number,$payload) ON CONFLICT(node,number) DO UPDATE SET payload=excluded.payload", tx, ("$id", id), ("$number", index), ("$payload", sealed_)); }
    /// <summary>
    /// Seal and Open get the same string for a block, so each block is opened with the context for
    /// its own vault, node and number.
    /// </summary>
    string Context(string id, long index) => vault + "/block/" + id + "/" + index.ToString(CultureInfo.InvariantCulture);
    byte[]? Payload(string sql, string id, int max, SqliteTransaction? tx) { using var cmd = db.CreateCommand(); cmd.CommandText = sql; cmd.Transaction = tx; cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$max", max); return cmd.ExecuteScalar() as byte[]; }
    void Exec(string sql, SqliteTransaction? tx = null, params (string, object)[] parameters) { using var cmd = db.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Item1, p.Item2); cmd.ExecuteNonQuery(); }
    /// <summary>
    /// A referenced id is only marked unlinked; otherwise its data is erased now.
    /// </summary>
    void Retire(string id) { if (references.GetValueOrDefault(id) > 0) unlinked.Add(id); else Erase(id); }
    /// <summary>
    /// Blocks and record go in one transaction; the vacuum runs after the commit, outside it.
    /// </summary>
    void Erase(string id) { using (var tx = db.BeginTransaction()) { Exec("DELETE FROM blocks WHERE node=$id;DELETE FROM nodes WHERE id=$id", tx, ("$id", id)); tx.Commit(); } Exec("PRAGMA incremental_vacuum(64)"); }
    static void Touch(VaultNode n) => n.WriteTime = n.ChangeTime = DateTime.UtcNow.ToFileTimeUtc();
    void Check() => ObjectDisposedException.ThrowIf(disposed, this);
    /// <summary>
    /// Repeated calls do nothing; later calls to most members throw, while ReleaseReference just
    /// returns.
    /// </summary>
    public void Dispose() { lock (gate) { if (disposed) return; disposed = true; db.Dispose(); CryptographicOperations.ZeroMemory(key); references.Clear(); unlinked.Clear(); } }
    public ExportReleaseProof? ReleasedProof(VaultNode node)
    {
        var proof = GetInfo<ExportReleaseProof>("export-released/" + node.Id);
        // A stored proof must match the node's current Length and hold a 64-digit hex hash.
        if (proof is not null && (proof.Length != node.Length || proof.Hash is null || proof.Hash.Length != 64 || !proof.Hash.All(Uri.IsHexDigit))) throw new CryptographicException("Registro da restauração inválido. Os arquivos restantes foram preservados.");
        return proof;
    }
    public long StoredPayloadBytes(string id) { lock (gate) { Check(); using var cmd = db.CreateCommand(); cmd.CommandText = "SELECT COALESCE(SUM(length(payload)),0) FROM blocks WHERE node=$id"; cmd.Parameters.AddWithValue("$id", id); return Convert.ToInt64(cmd.ExecuteScalar()); } }
    /// <summary>
    /// 2 is the INCREMENTAL value set at create; for a sparse or compressed file, or without
    /// incremental vacuum, this reports 0.
    /// </summary>
    public long ReclaimableBytes(string id) { lock (gate) { Check(); using var cmd = db.CreateCommand(); cmd.CommandText = "PRAGMA auto_vacuum"; return Convert.ToInt32(cmd.ExecuteScalar()) == 2 && (File.GetAttributes(db.DataSource) & (FileAttributes.SparseFile | FileAttributes.Compressed)) == 0 ? StoredPayloadBytes(id) : 0; } }
    public void ReleaseRestoredData(VaultNode node, string hash, CancellationToken token, Action? progress = null)
    {
        lock (gate) { Check(); token.ThrowIfCancellationRequested();
        // Release needs the "space-saving-export" info flag set and a 64-digit hex hash.
        if (!GetInfo<bool>("space-saving-export") || node.Directory || hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new InvalidOperationException("A liberação exige uma restauração conferida.");
        var released = ReleasedProof(node);
        // The proof is written before any block is deleted; a repeated call with the same hash
        // skips the write and keeps deleting, while a different hash throws.
        if (released is not null && released.Hash != hash) throw new CryptographicException("O arquivo restaurado mudou.");
        if (released is null) PutInfo("export-released/" + node.Id, new ExportReleaseProof(node.Length, hash));
        // Blocks go 16 per committed transaction, with space reclaimed and progress reported after
        // each batch; the loop ends after a batch deletes nothing.
        while (true) { token.ThrowIfCancellationRequested(); using var tx = db.BeginTransaction(); using var cmd = db.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "DELETE FROM blocks WHERE node=$id AND number IN (SELECT number FROM blocks WHERE node=$id LIMIT 16)"; cmd.Parameters.AddWithValue("$id", node.Id); int deleted = cmd.ExecuteNonQuery(); tx.Commit(); ReclaimSpace(token); progress?.Invoke(); if (deleted == 0) break; }
    } }
    /// <summary>
    /// Vacuums 64 pages at a time until the freelist is empty or a pass does not shrink it.
    /// </summary>
    void ReclaimSpace(CancellationToken token) { while (true) { token.ThrowIfCancellationRequested(); using var cmd = db.CreateCommand(); cmd.CommandText = "PRAGMA freelist_count"; var before = Convert.ToInt64(cmd.ExecuteScalar()); if (before == 0) break; Exec("PRAGMA incremental_vacuum(64)"); cmd.CommandText = "PRAGMA freelist_count"; if (Convert.ToInt64(cmd.ExecuteScalar()) >= before) break; } }
    public long StreamLength(string id, string name) { lock (gate) { Check(); return StreamBytes(ReadNode(id), name).Length; } }
    /// <summary>
    /// Only names that PreservedStreams accepts are allowed, checked before locking; a new stream
    /// starts empty and marks the node's streams captured.
    /// </summary>
    public void CreateStream(string id, string name) { if (!PreservedStreams.KnownName(name)) throw new NotSupportedException("Esse fluxo NTFS não é suportado."); lock (gate) { Check(); var n = ReadNode(id); if (n.PreservedStreams.ContainsKey(name)) throw new IOException("O fluxo já existe.", unchecked((int)0x800700B7)); n.PreservedStreams.Add(name, []); n.PreservedStreamsCaptured = true; Touch(n); SaveStreams(n); } }
    /// <summary>
    /// Reading at or past the stream's end returns 0.
    /// </summary>
    public int ReadStream(string id, string name, long offset, Span<byte> output) { if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset)); lock (gate) { Check(); var n = ReadNode(id); try { var stream = StreamBytes(n, name); int count = (int)Math.Min(output.Length, Math.Max(0, stream.Length - offset)); if (count > 0) stream.AsSpan((int)offset, count).CopyTo(output); return count; } finally { PreservedStreams.Clear(n.PreservedStreams); } } }
    public int WriteStream(string id, string name, long offset, ReadOnlySpan<byte> input, bool append = false, bool constrained = false)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        // Streams are rewritten whole and are capped at BlockSize. Writing 3 bytes at offset 10 of
        // a 4-byte stream makes a 13-byte stream with zeros at bytes 4 to 9.
        lock (gate) { Check(); var n = ReadNode(id); var current = StreamBytes(n, name); try { if (append) offset = current.Length; int count = constrained ? (int)Math.Min(input.Length, Math.Max(0, current.Length - offset)) : input.Length; if (count == 0) return 0; long end = checked(offset + count); if (end > BlockSize) throw new IOException("O fluxo excede 64 KiB.", unchecked((int)0x800700DF)); var next = new byte[(int)Math.Max(current.Length, end)]; current.CopyTo(next, 0); input[..count].CopyTo(next.AsSpan((int)offset)); n.PreservedStreams[name] = next; Touch(n); SaveStreams(n); return count; } finally { CryptographicOperations.ZeroMemory(current); PreservedStreams.Clear(n.PreservedStreams); } }
    }
    public void SetStreamLength(string id, string name, long length)
    {
        // The length is checked against the 64 KiB cap before taking the lock.
        if (length is < 0 or > BlockSize) throw new IOException("Tamanho de fluxo inválido.", unchecked((int)0x800700DF));
        // Shrinking cuts the bytes off; growing pads with zeros.
        lock (gate) { Check(); var node = ReadNode(id); var current = StreamBytes(node, name); try { var next = new byte[(int)length]; current.AsSpan(0, (int)Math.Min(current.Length, length)).CopyTo(next); node.PreservedStreams[name] = next; Touch(node); SaveStreams(node); } finally { CryptographicOperations.ZeroMemory(current); PreservedStreams.Clear(node.PreservedStreams); } }
    }
    public void DeleteStream(string id, string name)
    {
        lock (gate) { Check(); var n = ReadNode(id); var current = StreamBytes(n, name); try { n.PreservedStreams.Remove(name); Touch(n); SaveStreams(n); } finally { CryptographicOperations.ZeroMemory(current); PreservedStreams.Clear(n.PreservedStreams); } }
    }
    /// <summary>
    /// A missing stream name throws FileNotFoundException, which the stream methods let out.
    /// </summary>
    static byte[] StreamBytes(VaultNode n, string name) { if (!n.PreservedStreams.TryGetValue(name, out var bytes)) throw new FileNotFoundException("Fluxo adicional não encontrado."); return bytes; }
    /// <summary>
    /// PreservedStreams.Clear runs on the node's streams after the save, whether it commits or
    /// fails.
    /// </summary>
    void SaveStreams(VaultNode n) { try { using var tx = db.BeginTransaction(); Save(n, tx); tx.Commit(); } finally { PreservedStreams.Clear(n.PreservedStreams); } }
}
