/*
 * Moves a folder tree into a VaultStore and back out in steps that can be resumed and checked.
 * Import records a manifest of the source once, copies each file into the store chunk by chunk
 * while hashing it, and keeps a per-file proof; CleanOriginals later deletes originals that still
 * match their proofs. Export writes each vault file to a temporary file beside its destination,
 * verifies it and renames it; VerifyRestored and RestoreMetadata then check the restored tree and
 * finish its dates and attributes. Progress is kept in store info keys such as "source-manifest",
 * "import/<id>", "original-release/<id>", "export/<id>" and "import-finished", so a repeated call
 * carries on where the last one stopped. RestoreInterruptedImport turns a half-finished
 * space-saving import into a space-saving export.
 */
namespace RalviTia.Crypto;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

internal static class VaultTransfer
{
    /// <summary>
    /// One mebibyte, used as the file stream buffer size and as the largest chunk copied, compared
    /// or hashed in one step.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Walks the tree under root depth-first with an explicit stack and records each entry once,
    /// the root itself as "." because Path.GetRelativePath(root, root) returns ".". Directories get
    /// length 0, and times are stored as FILETIME values. The result is sorted by the number of
    /// backslashes, then directories before files, so every folder comes before what it contains.
    /// For example "a" (depth 0) precedes "a\b" (depth 1), which precedes "a\b\c.txt" (depth 2).
    /// The sort is stable, so "." stays first.
    /// </summary>
    public static List<TransferItem> Capture(string root, CancellationToken token)
    {
        var items = new List<TransferItem>();
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.TryPop(out string? path))
        {
            token.ThrowIfCancellationRequested();
            // Checked before reading attributes or listing children, so a symbolic link or
            // junction anywhere in the tree aborts the walk instead of being followed.
            NoLink(path);
            var info = new FileInfo(path);
            var directory = (info.Attributes & FileAttributes.Directory) != 0;
            items.Add(new TransferItem(
                Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '\\'),
                directory,
                directory ? 0 : info.Length,
                (uint)info.Attributes,
                info.CreationTimeUtc.ToFileTimeUtc(),
                info.LastAccessTimeUtc.ToFileTimeUtc(),
                info.LastWriteTimeUtc.ToFileTimeUtc()));

            if (directory)
            {
                foreach (var child in Directory.EnumerateFileSystemEntries(path))
                {
                    stack.Push(child);
                }
            }
        }

        return items.OrderBy(x => x.Path.Count(c => c == '\\')).ThenBy(x => !x.Directory).ToList();
    }

    /// <summary>
    /// Checks every original that has gone missing before it writes anything, then copies the
    /// manifest into the store in order, directories first. It can be called again after an
    /// interruption: content already in the store is compared rather than rewritten, and originals
    /// released earlier are checked against their proofs. With economizeSpace, each original is
    /// deleted as soon as its copy is verified.
    /// </summary>
    public static void Import(
        string root,
        VaultStore store,
        Action<TransferProgress> report,
        CancellationToken token,
        IPreservedStreamAccess? streams = null,
        bool economizeSpace = false,
        Func<long>? available = null)
    {
        // A space-saving export flag means a restore has already begun from this vault, so
        // importing again is refused. RestoreInterruptedImport sets this flag.
        if (store.GetInfo<bool>("space-saving-export"))
        {
            throw new IOException("A restauração já começou. Use Continuar para restaurar.");
        }

        // OR-ing with the stored flag keeps a resumed import in space-saving mode even if the
        // caller passes false. Once the flag has been stored it is never cleared here.
        economizeSpace |= store.GetInfo<bool>("space-saving-import");
        if (economizeSpace)
        {
            store.PutInfo("space-saving-import", true);
        }
        // The manifest is captured only on the first run. Resumed runs compare against that
        // snapshot, not against the tree as it is now.
        var manifest = store.GetInfo<List<TransferItem>>("source-manifest");
        if (manifest is null)
        {
            manifest = Capture(root, token);
            store.PutInfo("source-manifest", manifest);
        }
        // Pre-pass: an original may be absent only if the import already finished, or if in
        // space-saving mode its release was recorded. Otherwise the run stops before the store is
        // touched.
        foreach (var item in manifest.Where(x => !x.Directory))
        {
            token.ThrowIfCancellationRequested();
            if (File.Exists(SafePath(root, item.Path)))
            {
                continue;
            }

            VaultNode missing;
            try
            {
                missing = store.Find(item.Path);
            }
            catch (FileNotFoundException)
            {
                // No vault node at this path means the file vanished before any copy existed.
                throw new IOException("Um original desapareceu sem uma cópia registrada: " + item.Path);
            }

            if (!store.GetInfo<bool>("import-finished") &&
                (!economizeSpace || !store.GetInfo<bool>("original-release/" + missing.Id)))
            {
                throw new IOException("Um original desapareceu sem confirmação da liberação: " + item.Path);
            }
        }
        // Directories have Length 0, so total is the sum of file bytes.
        long total = manifest.Sum(x => x.Length), done = 0;
        int files = 0, count = manifest.Count(x => !x.Directory);
        // buffer holds each source chunk; existing holds the bytes the store already has at that
        // offset, for comparison.
        byte[] buffer = new byte[BufferSize], existing = new byte[BufferSize];

        try
        {
            foreach (var item in manifest)
            {
                token.ThrowIfCancellationRequested();
                // The manifest root "." maps to the vault root "\\".
                string logical = item.Path == "." ? "\\" : item.Path;

                if (item.Directory)
                {
                    // Directories are ensured again on every run. Their streams and metadata are
                    // captured again, so the latest values overwrite earlier ones.
                    VaultNode node = store.EnsureDirectory(logical);
                    CaptureStreams(store, node.Id, SafePath(root, item.Path), streams, token);
                    Metadata(store, node.Id, item);
                    continue;
                }

                VaultNode target;
                try
                {
                    target = store.Find(logical);
                    if (target.Directory)
                    {
                        // This exception is not a FileNotFoundException, so the catch below does
                        // not swallow it.
                        throw new IOException("Uma subpasta ocupa o lugar de um arquivo.");
                    }
                }
                catch (FileNotFoundException)
                {
                    // A new file node starts at length 0, so the whole source will be written.
                    target = store.Create(logical, false, 0);
                }

                string source = SafePath(root, item.Path);
                // A missing source passes only under the same rule as the pre-pass. Its stored
                // copy is then rechecked through Proof and counted as done without reading
                // anything.
                if (!File.Exists(source))
                {
                    if (!store.GetInfo<bool>("import-finished") &&
                        (!economizeSpace || !store.GetInfo<bool>("original-release/" + target.Id)))
                    {
                        throw new IOException("Um original desapareceu. A conversão foi interrompida.");
                    }

                    Proof(store, target, item, token);
                    done += item.Length;
                    files++;
                    report(new TransferProgress("Conferindo", done, total, files, count));
                    continue;
                }

                NoLink(source);
                CaptureStreams(store, target.Id, source, streams, token);
                // Only the bytes not yet stored are passed. For example, a 10 MiB file with 4 MiB
                // already in the store passes 6 MiB. A stored copy longer than the source passes 0
                // and is rejected just below.
                TransferSpace.BeforeFile(root, Math.Max(0, item.Length - target.Length), true, available);
                using (var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
                {
                    // Size and last-write time must still match the manifest. A stored copy longer
                    // than the source cannot be a prefix of it.
                    if (stream.Length != item.Length || File.GetLastWriteTimeUtc(source).ToFileTimeUtc() != item.Write || target.Length > item.Length)
                    {
                        throw new IOException("Um original mudou desde o início. Ele foi preservado.");
                    }

                    long position = 0;
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    int read;
                    while ((read = stream.Read(buffer)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        hash.AppendData(buffer, 0, read);
                        // Number of bytes in this chunk that the store already holds. Example:
                        // target.Length 1.5 MiB, position 1 MiB, read 1 MiB gives 0.5 MiB to
                        // compare. At position 2 MiB, Math.Max clamps the negative remainder to 0.
                        int existingLength = (int)Math.Min(read, Math.Max(0, target.Length - position));
                        // A short read from the store counts as a mismatch, just as differing
                        // bytes do.
                        if (existingLength > 0 && (store.Read(target.Id, position, existing.AsSpan(0, existingLength)) != existingLength ||
                            !buffer.AsSpan(0, existingLength).SequenceEqual(existing.AsSpan(0, existingLength))))
                        {
                            throw new CryptographicException("O trecho convertido não confere com o original.");
                        }

                        if (existingLength < read)
                        {
                            TransferSpace.BeforeWrite(root, available);
                            // When part of the chunk is new, the whole chunk is written from
                            // position, including the prefix that was just confirmed equal.
                            store.Write(target.Id, position, buffer.AsSpan(0, read), false, false);
                        }
                        position += read;
                        report(new TransferProgress("Criptografando e conferindo", done + position, total, files, count));
                    }

                    // A different total means the file grew or shrank while it was being read,
                    // even though its length matched when it was opened.
                    if (position != item.Length)
                    {
                        throw new IOException("O original mudou durante a conversão.");
                    }

                    byte[] actual = hash.GetHashAndReset();
                    // The SHA-256 of the source is compared with the digest the store reports for
                    // the whole node. FixedTimeEquals also returns false if the lengths differ.
                    if (!CryptographicOperations.FixedTimeEquals(actual, store.HashFile(target.Id, token)))
                    {
                        throw new CryptographicException("A cópia criptografada não passou na conferência.");
                    }

                    // This proof is what Proof, CleanOriginals and RemoveVerifiedOriginal later
                    // rely on before deleting or trusting a copy.
                    store.PutInfo("import/" + target.Id, new ImportProof(true, item.Length, Convert.ToHexString(actual)));
                    Metadata(store, target.Id, item);
                }

                if (economizeSpace)
                {
                    report(new TransferProgress("Cópia conferida; liberando o original", done + item.Length, total, files, count));
                    // Progress is reported before deletion so the interface shows the release
                    // step. Deletion happens only after the proof above was written.
                    RemoveVerifiedOriginal(root, store, item, streams, token);
                }
                done += item.Length;
                files++;
                report(new TransferProgress(economizeSpace ? "Original liberado; conversão continua" : "Criptografando e conferindo", done, total, files, count));
            }

            // Set only after every manifest entry has passed. From then on, missing originals are
            // accepted and CleanOriginals may run.
            store.PutInfo("import-finished", true);
        }
        finally
        {
            // Both buffers held file content, so they are wiped even when an exception ends the
            // import.
            CryptographicOperations.ZeroMemory(buffer);
            CryptographicOperations.ZeroMemory(existing);
        }
    }

    /// <summary>
    /// Runs only after a finished import. It deletes each original file that still matches its
    /// proof, then the emptied subfolders, then the root's alternate streams, and records
    /// "originals-removed". Originals already gone are counted as done, provided the stored copy
    /// still passes Proof.
    /// </summary>
    public static void CleanOriginals(
        string root,
        VaultStore store,
        Action<TransferProgress> report,
        CancellationToken token,
        IPreservedStreamAccess? streams = null)
    {
        if (!store.GetInfo<bool>("import-finished"))
        {
            throw new InvalidOperationException("A cópia ainda não foi conferida.");
        }

        var manifest = store.GetInfo<List<TransferItem>>("source-manifest") ?? throw new InvalidDataException("Registro da conversão ausente.");
        long total = manifest.Sum(x => x.Length), done = 0;
        int files = 0, count = manifest.Count(x => !x.Directory);
        foreach (var item in manifest.Where(x => !x.Directory))
        {
            token.ThrowIfCancellationRequested();
            VaultNode node = store.Find(item.Path);
            // The stored copy is rechecked before its original is deleted, so a damaged copy stops
            // the cleanup while the original still exists.
            ImportProof proof = Proof(store, node, item, token);
            string? path = SafePath(root, item.Path);
            if (File.Exists(path))
            {
                NoLink(path);
                VerifyStreams(node, path, streams, token);
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize))
                {
                    // The original must still hash to the value recorded at import.
                    if (stream.Length != item.Length || Convert.ToHexString(HashStream(stream, token)) != proof.Hash)
                    {
                        throw new IOException("O original mudou e não foi removido.");
                    }
                }

                // Normal clears read-only and similar flags that would make File.Delete fail.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }

            done += item.Length;
            files++;
            report(new TransferProgress("Finalizando a proteção", done, total, files, count));
        }

        // Longest paths first: a subfolder's path is always longer than its parent's, so children
        // are removed before their parents. The root "." is kept.
        foreach (var item in manifest.Where(x => x.Directory && x.Path != ".").OrderByDescending(x => x.Path.Length))
        {
            token.ThrowIfCancellationRequested();
            string? path = SafePath(root, item.Path);
            if (Directory.Exists(path))
            {
                NoLink(path);
                VerifyStreams(store.Find(item.Path), path, streams, token);
                // Resets the folder's attributes so flags such as read-only do not block deletion.
                // Directory.Delete is not recursive, so a folder that still has content fails
                // instead of losing it.
                File.SetAttributes(path, FileAttributes.Directory);
                Directory.Delete(path);
            }
        }

        // Anything left in the root was not in the manifest, so it is kept and the step fails.
        if (Directory.EnumerateFileSystemEntries(root).Any())
        {
            throw new IOException("A origem recebeu novos arquivos. Eles foram preservados.");
        }

        VaultNode rootNode = store.Get(VaultStore.RootId);
        Dictionary<string, byte[]>? currentRootStreams = ReadStreams(root, streams, token);
        try
        {
            // A previous run that began deleting root streams may have stopped partway. In that
            // case, a remaining subset of the recorded streams is accepted as long as those
            // streams are unchanged.
            bool recoverableCleanup = store.GetInfo<bool>("root-stream-cleanup");
            if (!PreservedStreams.Equal(rootNode.PreservedStreams, currentRootStreams) &&
                (!recoverableCleanup || !PreservedStreams.UnchangedSubset(rootNode.PreservedStreams, currentRootStreams)))
            {
                throw new IOException("Os metadados adicionais da raiz mudaram. Eles foram preservados.");
            }

            if (rootNode.PreservedStreams.Count > 0)
            {
                if (streams is null)
                {
                    throw new IOException("A limpeza dos metadados NTFS exige o componente de fluxos.");
                }

                token.ThrowIfCancellationRequested();
                // The flag is stored before any deletion, so a crash partway through is recognized
                // as recoverable on the next run.
                store.PutInfo("root-stream-cleanup", true);
                File.SetAttributes(root, FileAttributes.Directory);
                foreach (string name in rootNode.PreservedStreams.Keys)
                {
                    streams.Delete(root, name, token);
                }

                Dictionary<string, byte[]>? confirmed = ReadStreams(root, streams, token);
                try
                {
                    // All streams, not only the recorded ones, must be gone afterwards.
                    if (confirmed.Count != 0)
                    {
                        throw new IOException("A limpeza do metadado da raiz não foi confirmada.");
                    }
                }
                finally
                {
                    PreservedStreams.Clear(confirmed);
                }
            }
        }
        finally
        {
            PreservedStreams.Clear(currentRootStreams);
        }

        store.PutInfo("originals-removed", true);
    }

    /// <summary>
    /// Depth-first walk of the vault from the root, building backslash paths; top-level children
    /// get no "." prefix. The visited set is keyed by node id, so a node reached a second time,
    /// whether through a loop or under two parents, is reported as a cycle. The result is sorted
    /// like Capture's, so parents come before children.
    /// </summary>
    public static List<(string Path, VaultNode Node)> Enumerate(VaultStore store, CancellationToken token)
    {
        var result = new List<(string Path, VaultNode Node)>();
        var stack = new Stack<(string Path, VaultNode Node)>();
        var visited = new HashSet<string>();
        stack.Push((".", store.Get(VaultStore.RootId)));

        while (stack.TryPop(out var item))
        {
            token.ThrowIfCancellationRequested();
            if (!visited.Add(item.Node.Id))
            {
                throw new InvalidDataException("Ciclo no cofre.");
            }

            result.Add(item);
            if (item.Node.Directory)
            {
                foreach (var child in store.List(item.Node.Id))
                {
                    stack.Push((item.Path == "." ? child.Name : item.Path + "\\" + child.Name, child.Node));
                }
            }
        }

        return result.OrderBy(x => x.Path.Count(c => c == '\\')).ThenBy(x => !x.Node.Directory).ToList();
    }

    /// <summary>
    /// Writes the vault back to disk under root. Each file goes to a temporary file beside its
    /// destination, is compared and hashed, then renamed. Destinations that already hold the
    /// expected content are kept and counted. With economizeSpace, the vault data of each restored
    /// file is released through ReleaseRestoredFile once the file is confirmed.
    /// </summary>
    public static void Export(
        string root,
        VaultStore store,
        Action<TransferProgress> report,
        CancellationToken token,
        IPreservedStreamAccess? streams = null,
        bool economizeSpace = false,
        Func<long>? available = null)
    {
        // As in Import, space-saving mode sticks once stored. It also blocks any later Import.
        economizeSpace |= store.GetInfo<bool>("space-saving-export");
        if (economizeSpace)
        {
            store.PutInfo("space-saving-export", true);
        }

        var list = Enumerate(store, token);
        // Checked before anything is written, so a vault that needs stream restoration is not
        // half-exported without it.
        if (streams is null && list.Any(x => x.Node.PreservedStreams.Count > 0))
        {
            throw new IOException("A restauração dos metadados NTFS exige o componente de fluxos. O cofre foi preservado.");
        }

        TransferSpaceEstimate estimate = EstimateExport(root, store, economizeSpace, token, available);
        report(new TransferProgress("Verificação de espaço: " + estimate.Description,
            0, estimate.SourceBytes, 0, estimate.Files));
        // The required space is checked against the free space before the first file is written.
        TransferSpace.Require(estimate.RequiredBytes, estimate.AvailableBytes);
        long total = list.Sum(x => x.Node.Directory ? 0 : x.Node.Length), done = 0;
        int files = 0, count = list.Count(x => !x.Node.Directory);
        byte[] buffer = new byte[BufferSize], existing = new byte[BufferSize];

        try
        {
            foreach (var (path, node) in list)
            {
                token.ThrowIfCancellationRequested();
                string? destination = SafePath(root, path);
                if (node.Directory)
                {
                    Directory.CreateDirectory(destination);
                    NoLink(destination);
                    RestoreStreams(node, destination, streams, token);
                    continue;
                }

                ExportReleaseProof? recoveredProof = store.ReleasedProof(node);
                // When a release proof exists, its recorded hash is used instead of hashing the
                // node's data in the store.
                string expected = recoveredProof?.Hash ?? Convert.ToHexString(store.HashFile(node.Id, token));
                if (File.Exists(destination))
                {
                    NoLink(destination);
                    using (var existingStream = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // An existing destination is accepted only if its length and hash match.
                        // Any other file there is left untouched.
                        if (existingStream.Length != node.Length || Convert.ToHexString(HashStream(existingStream, token)) != expected)
                        {
                            throw new IOException("Há um arquivo diferente no destino. Ele não foi substituído.");
                        }
                    }

                    RestoreStreams(node, destination, streams, token);
                    if (economizeSpace)
                    {
                        ReleaseRestoredFile(
                            destination, store, node, expected, token,
                            () => report(new TransferProgress(
                                "Liberando espaço do arquivo restaurado",
                                done + node.Length, total, files, count)));
                    }
                    done += node.Length;
                    files++;
                    report(new TransferProgress("Restaurando arquivos", done, total, files, count));
                    continue;
                }

                // The destination is gone and its vault copy was already released, so nothing is
                // left to restore from.
                if (recoveredProof is not null)
                {
                    throw new IOException("Um arquivo já restaurado foi removido. A cópia criptografada dele já havia sido liberada: " + destination);
                }

                ExportCheckpoint? checkpoint = store.GetInfo<ExportCheckpoint>("export/" + node.Id);
                if (checkpoint is null)
                {
                    // The temporary name is saved before the file is created. A resumed run
                    // therefore finds and continues the same partial file.
                    checkpoint = new ExportCheckpoint(".pp-export-" + Guid.NewGuid().ToString("N") + ".tmp");
                    store.PutInfo("export/" + node.Id, checkpoint);
                }
                // The name must be a single path component so the temporary file stays in the
                // destination's folder.
                if (VaultStore.Parts(checkpoint.Name).Length != 1)
                {
                    throw new InvalidDataException("Temporário inválido.");
                }

                string direct = Path.Combine(Path.GetDirectoryName(destination)!, checkpoint.Name);
                if (File.Exists(direct))
                {
                    NoLink(direct);
                }

                TransferSpace.BeforeFile(
                    root,
                    Math.Max(0, node.Length - (File.Exists(direct) ? new FileInfo(direct).Length : 0)),
                    false,
                    available);
                // OpenOrCreate keeps any bytes from an earlier run. FileShare.None stops other
                // writers while the file is filled.
                using var destinationStream = new FileStream(direct, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, BufferSize);
                if (destinationStream.Length > node.Length)
                {
                    throw new IOException("O temporário foi alterado.");
                }

                long position = 0;
                while (position < node.Length)
                {
                    token.ThrowIfCancellationRequested();
                    int read = store.Read(node.Id, position, buffer.AsSpan(0, (int)Math.Min(BufferSize, node.Length - position)));
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    // Bytes of this chunk already in the temporary file. Example: temporary length
                    // 2.5 MiB, position 2 MiB, read 1 MiB gives 0.5 MiB to compare and 0.5 MiB to
                    // write starting at 2.5 MiB.
                    int existingLength = (int)Math.Min(read, Math.Max(0, destinationStream.Length - position));
                    destinationStream.Position = position;
                    if (existingLength > 0)
                    {
                        destinationStream.ReadExactly(existing.AsSpan(0, existingLength));
                        if (!buffer.AsSpan(0, existingLength).SequenceEqual(existing.AsSpan(0, existingLength)))
                        {
                            throw new IOException("O temporário não confere com o cofre.");
                        }
                    }
                    if (existingLength < read)
                    {
                        TransferSpace.BeforeWrite(root, available);
                        destinationStream.Position = position + existingLength;
                        destinationStream.Write(buffer, existingLength, read - existingLength);
                        // Flush(true) asks the OS to write through to disk, so a crash leaves only
                        // bytes that a resume can verify.
                        destinationStream.Flush(true);
                    }
                    position += read;
                    report(new TransferProgress("Descriptografando e conferindo", done + position, total, files, count));
                }

                destinationStream.Position = 0;
                // The whole temporary file is hashed again from the start, including bytes written
                // in earlier runs.
                if (Convert.ToHexString(HashStream(destinationStream, token)) != expected)
                {
                    throw new CryptographicException("A cópia restaurada não passou na conferência.");
                }

                destinationStream.Flush(true);
                // Disposed explicitly because the using declaration would hold the exclusive
                // handle until the end of the loop body, and File.Move needs it closed.
                destinationStream.Dispose();
                // File.Move without overwrite throws if a file appeared at the destination in the
                // meantime.
                File.Move(direct, destination);
                RestoreStreams(node, destination, streams, token);
                if (economizeSpace)
                {
                    ReleaseRestoredFile(
                        destination, store, node, expected, token,
                        () => report(new TransferProgress(
                            "Liberando espaço do arquivo restaurado",
                            done + node.Length, total, files, count)));
                }
                done += node.Length;
                files++;
                report(new TransferProgress(
                    economizeSpace ? "Arquivo restaurado; espaço do cofre liberado" : "Restaurando arquivos",
                    done, total, files, count));
            }

            store.PutInfo("export-finished", true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            CryptographicOperations.ZeroMemory(existing);
        }
    }

    /// <summary>
    /// Confirms that the restored tree matches the vault exactly. Every expected entry must exist
    /// with the right type, length, hash and streams, and a second walk rejects any extra entry or
    /// any link. Expected paths are kept as full paths in a case-insensitive set, so entries that
    /// differ only in letter case count as the same.
    /// </summary>
    public static void VerifyRestored(string root, VaultStore store, CancellationToken token, IPreservedStreamAccess streams,
        Action<TransferProgress>? report = null)
    {
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("A pasta restaurada não existe.");
        }

        NoLink(root);
        var expected = Enumerate(store, token);
        var expectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long verifiedBytes = 0;
        long totalBytes = expected.Sum(x => x.Node.Directory ? 0L : x.Node.Length);
        int verifiedFiles = 0, totalFiles = expected.Count(x => !x.Node.Directory);
        report?.Invoke(new TransferProgress("Conferindo arquivos restaurados", verifiedBytes, totalBytes, verifiedFiles, totalFiles));
        foreach (var (path, node) in expected)
        {
            token.ThrowIfCancellationRequested();
            string destination = SafePath(root, path);
            NoLink(destination);
            expectedPaths.Add(Path.GetFullPath(destination));
            if (node.Directory)
            {
                if (!Directory.Exists(destination))
                {
                    throw new IOException("Diretório restaurado ausente: " + destination);
                }
            }
            else
            {
                if (!File.Exists(destination))
                {
                    throw new IOException("Arquivo restaurado ausente: " + destination);
                }

                using var sourceStream = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
                if (sourceStream.Length != node.Length ||
                    !CryptographicOperations.FixedTimeEquals(HashStream(sourceStream, token), ExpectedRestoredHash(store, node, token)))
                {
                    throw new IOException("O arquivo restaurado não confere com o cofre: " + destination);
                }
            }

            VerifyStreams(node, destination, streams, token);
            if (!node.Directory)
            {
                verifiedBytes += node.Length;
                verifiedFiles++;
            }

            report?.Invoke(new TransferProgress("Conferindo arquivos restaurados", verifiedBytes, totalBytes, verifiedFiles, totalFiles));
        }

        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.TryPop(out string? directory))
        {
            token.ThrowIfCancellationRequested();
            foreach (string child in Directory.EnumerateFileSystemEntries(directory))
            {
                NoLink(child);
                if (!expectedPaths.Contains(Path.GetFullPath(child)))
                {
                    throw new IOException("Existe um item adicional na pasta restaurada: " + child);
                }

                if (Directory.Exists(child))
                {
                    stack.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Sets dates and attributes from the vault on everything already restored under root. Any IO
    /// or access failure is turned into an IOException that says the step can be resumed.
    /// </summary>
    public static void RestoreMetadata(
        string root,
        VaultStore store,
        CancellationToken token,
        Action<TransferProgress>? report = null)
    {
        var expected = Enumerate(store, token);
        long total = expected.Sum(x => x.Node.Directory ? 0L : x.Node.Length);
        int count = expected.Count(x => !x.Node.Directory);
        report?.Invoke(new TransferProgress(
            "Finalizando restauração: datas e atributos",
            total, total, count, count));

        // Longest paths first, so each folder's dates are set after the items inside it have been
        // handled.
        foreach (var (path, node) in expected.OrderByDescending(x => x.Path.Length))
        {
            token.ThrowIfCancellationRequested();
            string destination = SafePath(root, path);
            try
            {
                NoLink(destination);
                FileAttributes attributes = File.GetAttributes(destination);
                bool directory = (attributes & FileAttributes.Directory) != 0;
                if (directory != node.Directory)
                {
                    throw new IOException("O tipo do item restaurado mudou.");
                }

                bool temporaryReadOnly =
                    (attributes & FileAttributes.ReadOnly) != 0;
                // Read-only is lifted for the time being because setting times on a read-only item
                // can be refused. The finally block puts the original attributes back.
                if (temporaryReadOnly)
                {
                    File.SetAttributes(destination, attributes & ~FileAttributes.ReadOnly);
                }

                try
                {
                    if (node.Directory)
                    {
                        Directory.SetCreationTimeUtc(
                            destination, DateTime.FromFileTimeUtc(node.CreationTime));
                        Directory.SetLastAccessTimeUtc(
                            destination, DateTime.FromFileTimeUtc(node.AccessTime));
                        Directory.SetLastWriteTimeUtc(
                            destination, DateTime.FromFileTimeUtc(node.WriteTime));
                    }
                    else
                    {
                        File.SetCreationTimeUtc(
                            destination, DateTime.FromFileTimeUtc(node.CreationTime));
                        File.SetLastAccessTimeUtc(
                            destination, DateTime.FromFileTimeUtc(node.AccessTime));
                        File.SetLastWriteTimeUtc(
                            destination, DateTime.FromFileTimeUtc(node.WriteTime));
                    }
                }
                finally
                {
                    if (temporaryReadOnly)
                    {
                        File.SetAttributes(destination, attributes);
                    }
                }

                // Only these seven flags are restored; any other bits in the stored attributes are
                // dropped. If none remain, Normal is used.
                var preserved = node.Attributes &
                    (uint)(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive |
                    FileAttributes.Temporary | FileAttributes.Offline | FileAttributes.NotContentIndexed);
                File.SetAttributes(destination, preserved == 0 ? FileAttributes.Normal : (FileAttributes)preserved);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new IOException(
                    "Restauração pendente ao devolver datas ou atributos de: " + destination +
                    ". Os arquivos, o cadastro e o cofre foram mantidos. Use Repetir ou Continuar para retomar. Detalhe: " +
                    ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Reads an item's alternate streams, or returns an empty case-insensitive set when there is no
    /// stream access or the read returns null, so the result is never null. If validation fails,
    /// the buffers are wiped before rethrowing.
    /// </summary>
    private static Dictionary<string, byte[]>? ReadStreams(string path, IPreservedStreamAccess? streams, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Dictionary<string, byte[]>? captured = streams?.Read(path, token) ??
            new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            PreservedStreams.Validate(captured);
            return captured;
        }
        catch
        {
            PreservedStreams.Clear(captured);
            throw;
        }
    }

    /// <summary>
    /// Stores the streams currently on disk for a node. The local copy is wiped whether or not the
    /// store call succeeds.
    /// </summary>
    private static void CaptureStreams(
        VaultStore store,
        string id,
        string path,
        IPreservedStreamAccess? streams,
        CancellationToken token)
    {
        Dictionary<string, byte[]>? captured = ReadStreams(path, streams, token);
        try
        {
            store.SetPreservedStreams(id, captured);
        }
        finally
        {
            PreservedStreams.Clear(captured);
        }
    }

    /// <summary>
    /// Throws if the streams on disk differ from those recorded for the node. With no stream access
    /// this compares the recorded set against an empty one.
    /// </summary>
    private static void VerifyStreams(VaultNode node, string path, IPreservedStreamAccess? streams, CancellationToken token)
    {
        Dictionary<string, byte[]>? actual = ReadStreams(path, streams, token);
        try
        {
            if (!PreservedStreams.Equal(node.PreservedStreams, actual))
            {
                throw new IOException("Os metadados adicionais mudaram. O original não foi removido: " + path);
            }
        }
        finally
        {
            PreservedStreams.Clear(actual);
        }
    }

    /// <summary>
    /// Writes the recorded streams, when access is available, then reads them back to confirm them.
    /// </summary>
    private static void RestoreStreams(VaultNode node, string path, IPreservedStreamAccess? streams, CancellationToken token)
    {
        streams?.Restore(path, node.PreservedStreams, token);
        VerifyStreams(node, path, streams, token);
    }

    /// <summary>
    /// A stored copy counts as proven only if a complete proof exists, both the proof and the node
    /// have the manifest length, and a fresh hash of the stored data equals the recorded hash. The
    /// proof is returned so callers can compare the original against it.
    /// </summary>
    private static ImportProof Proof(VaultStore store, VaultNode node, TransferItem item, CancellationToken token)
    {
        ImportProof? proof = store.GetInfo<ImportProof>("import/" + node.Id);
        if (proof is null || !proof.Complete || proof.Length != item.Length || node.Length != item.Length ||
            Convert.ToHexString(store.HashFile(node.Id, token)) != proof.Hash)
        {
            throw new CryptographicException("Uma cópia criptografada não confere. Os originais restantes foram preservados.");
        }

        return proof;
    }

    /// <summary>
    /// Hashes from the stream's current position to its end. Callers open a fresh stream or reset
    /// Position first. The chunk buffer is wiped afterwards.
    /// </summary>
    private static byte[] HashStream(Stream stream, CancellationToken token)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[BufferSize];
        try
        {
            int read;
            while ((read = stream.Read(buffer)) > 0)
            {
                token.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
            }
            return hash.GetHashAndReset();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    private static void Metadata(VaultStore store, string id, TransferItem item) =>
        store.SetMetadata(id, item.Attributes, item.Creation, item.Access, item.Write, item.Write);

    /// <summary>
    /// Turns a manifest or vault path into a full path under root and refuses anything outside it.
    /// The prefix test adds a separator, so with root C:\data a result such as C:\data2\f is
    /// rejected. The comparison ignores case on Windows only. Every existing ancestor from the
    /// parent up to the root is then checked for links, so a linked folder on the way is also
    /// refused.
    /// </summary>
    internal static string SafePath(string root, string relative)
    {
        string[] parts = relative == "." ? [] : VaultStore.Parts(relative);
        string full = Path.GetFullPath(Path.Combine([root, .. parts]));
        string normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (full != normalized && !full.StartsWith(normalized + Path.DirectorySeparatorChar,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("Caminho fora da pasta.");
        }

        DirectoryInfo? directory = new(Path.GetDirectoryName(full)!);
        // Stops once the path is shorter than the root, so the root itself is the last folder
        // checked.
        while (directory is not null && directory.FullName.Length >= normalized.Length)
        {
            if (directory.Exists)
            {
                NoLink(directory.FullName);
            }
            directory = directory.Parent;
        }

        return full;
    }

    /// <summary>
    /// File.GetAttributes throws when the path does not exist, so callers check for existence first
    /// or expect that exception.
    /// </summary>
    private static void NoLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Links não são aceitos na conversão.");
        }
    }

    /// <summary>
    /// Space-saving release of one original: the stored copy passes Proof, the streams and content
    /// on disk match the proof, then the release is recorded and the file is deleted.
    /// </summary>
    private static void RemoveVerifiedOriginal(
        string root,
        VaultStore store,
        TransferItem item,
        IPreservedStreamAccess? streams,
        CancellationToken token)
    {
        VaultNode node = store.Find(item.Path);
        ImportProof proof = Proof(store, node, item, token);
        string path = SafePath(root, item.Path);
        NoLink(path);
        VerifyStreams(node, path, streams, token);
        using (var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, BufferSize))
        {
            if (stream.Length != proof.Length || Convert.ToHexString(HashStream(stream, token)) != proof.Hash)
            {
                throw new IOException("O original mudou e foi preservado: " + path);
            }

            token.ThrowIfCancellationRequested();
            // The release is recorded before deletion, so a crash between the two steps leaves a
            // missing original that Import accepts.
            store.PutInfo("original-release/" + node.Id, true);
            token.ThrowIfCancellationRequested();
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
    }

    /// <summary>
    /// Returns the digest a restored file must have: the release proof's hash when one exists,
    /// otherwise the store's digest of the node.
    /// </summary>
    private static byte[] ExpectedRestoredHash(
        VaultStore store,
        VaultNode node,
        CancellationToken token)
    {
        ExportReleaseProof? proof = store.ReleasedProof(node);
        return proof is null
            ? store.HashFile(node.Id, token)
            : Convert.FromHexString(proof.Hash);
    }

    /// <summary>
    /// Checks a restored file once more, then lets the store release the node's vault data.
    /// Read-only is lifted while the file is open for writing and put back afterwards if the file
    /// still exists.
    /// </summary>
    private static void ReleaseRestoredFile(
        string path,
        VaultStore store,
        VaultNode node,
        string expectedHash,
        CancellationToken token,
        Action? progress = null)
    {
        NoLink(path);
        FileAttributes original = File.GetAttributes(path);
        bool temporaryReadOnly = (original & FileAttributes.ReadOnly) != 0;
        if (temporaryReadOnly)
        {
            File.SetAttributes(path, original & ~FileAttributes.ReadOnly);
        }

        try
        {
            using var restored = new FileStream(
                path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, BufferSize);
            // The handle is opened for writing so that Flush(true) can push the restored data to
            // disk before the vault copy is released.
            restored.Flush(true);
            if (restored.Length != node.Length ||
                Convert.ToHexString(HashStream(restored, token)) != expectedHash)
            {
                throw new IOException(
                    "O arquivo restaurado mudou. A cópia do cofre não foi liberada: " + path);
            }

            store.ReleaseRestoredData(node, expectedHash, token, progress);
        }
        finally
        {
            if (temporaryReadOnly && File.Exists(path))
            {
                File.SetAttributes(path, original);
            }
        }
    }

    /// <summary>
    /// Rebuilds the vault's view of a space-saving import that was stopped, then runs a
    /// space-saving Export to put back the originals that were already released. Originals still on
    /// disk are checked against any recorded hash and handed to ReleaseRestoredData with their
    /// hash, so Export then finds them already in place.
    /// </summary>
    public static void RestoreInterruptedImport(
        string root,
        VaultStore store,
        Action<TransferProgress> report,
        CancellationToken token,
        IPreservedStreamAccess? streams = null,
        Func<long>? available = null)
    {
        List<TransferItem> manifest = store.GetInfo<List<TransferItem>>("source-manifest")
            ?? throw new InvalidDataException("Registro da conversão ausente.");
        // Set first, so Import refuses to run on this vault from here on.
        store.PutInfo("space-saving-export", true);
        long total = manifest.Sum(x => x.Length), done = 0;
        int count = manifest.Count(x => !x.Directory), files = 0;
        foreach (var item in manifest)
        {
            token.ThrowIfCancellationRequested();
            string destination = SafePath(root, item.Path);
            string logical = item.Path == "." ? "\\" : item.Path;
            VaultNode? node;
            try
            {
                node = store.Find(logical);
            }
            catch (FileNotFoundException)
            {
                node = null;
            }

            if (item.Directory)
            {
                if (!Directory.Exists(destination))
                {
                    throw new IOException("Uma subpasta original desapareceu: " + destination);
                }
                NoLink(destination);
                node ??= store.EnsureDirectory(logical);
                CaptureStreams(store, node.Id, destination, streams, token);
                Metadata(store, node.Id, item);
                continue;
            }

            if (!File.Exists(destination))
            {
                if (node is null || !store.GetInfo<bool>("original-release/" + node.Id))
                {
                    throw new IOException("Um original desapareceu sem confirmação da cópia: " + destination);
                }
                // A missing file that already has a release proof has lost both its original and
                // its vault data.
                if (store.ReleasedProof(node) is not null)
                {
                    throw new IOException("Um arquivo restaurado foi removido após a liberação de sua cópia: " + destination);
                }
                Proof(store, node, item, token);
            }
            else
            {
                NoLink(destination);
                ExportReleaseProof? releasedProof = node is null ? null : store.ReleasedProof(node);
                using var stream = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
                // The write time is compared only before any release proof exists. Once a proof
                // exists, its hash settles the question.
                if (stream.Length != item.Length || (releasedProof is null &&
                    File.GetLastWriteTimeUtc(destination).ToFileTimeUtc() != item.Write))
                {
                    throw new IOException("Um original mudou. Ele foi preservado: " + destination);
                }

                string hash = Convert.ToHexString(HashStream(stream, token));
                ImportProof? existing = node is null ? null : store.GetInfo<ImportProof>("import/" + node.Id);
                // The file must match whichever hash is on record, the release proof or a complete
                // import proof.
                if ((releasedProof is not null && releasedProof.Hash != hash) ||
                    (existing is not null && existing.Complete && existing.Hash != hash))
                {
                    throw new IOException("O original não confere com o registro: " + destination);
                }

                node ??= store.Create(logical, false, 0);
                CaptureStreams(store, node.Id, destination, streams, token);
                // A stored copy longer than the original is rejected. A shorter one is extended to
                // the original's length before its metadata is set.
                if (node.Length > item.Length)
                {
                    throw new IOException("Tamanho convertido inválido.");
                }
                if (node.Length != item.Length)
                {
                    store.SetLength(node.Id, item.Length);
                }
                Metadata(store, node.Id, item);
                // The node is fetched again so the length and metadata passed to
                // ReleaseRestoredData are current.
                node = store.Get(node.Id);
                store.ReleaseRestoredData(node, hash, token);
            }

            done += item.Length;
            files++;
            report(new TransferProgress("Preparando restauração dos arquivos restantes", done, total, files, count));
        }

        // Always runs in space-saving mode, matching the flag set above.
        Export(root, store, report, token, streams, true, available);
    }

    /// <summary>
    /// Estimates the space an export needs. Only destinations that are missing count, reduced by
    /// bytes already in a matching temporary file. Without saving, the requirement is all remaining
    /// bytes plus TransferSpace.Reserve. With saving, it is the smaller of that total and the
    /// largest single remainder plus each file's length minus its reclaimable bytes. Example:
    /// missing files of 100, 200 and 300 MB with no partial data and all bytes reclaimable need
    /// min(600, 300 + 0) = 300 MB plus the reserve.
    /// </summary>
    public static TransferSpaceEstimate EstimateExport(
        string root,
        VaultStore store,
        bool economizeSpace,
        CancellationToken token,
        Func<long>? available = null)
    {
        List<(string Path, VaultNode Node)> list = Enumerate(store, token);
        long sourceBytes = 0, destinationBytes = 0, maxFile = 0, maxRemaining = 0, immediateSaving = 0;
        int files = 0;
        foreach (var (path, node) in list.Where(x => !x.Node.Directory))
        {
            token.ThrowIfCancellationRequested();
            // checked makes an overflowing sum throw OverflowException instead of wrapping.
            sourceBytes = checked(sourceBytes + node.Length);
            files++;
            maxFile = Math.Max(maxFile, node.Length);
            string destination = SafePath(root, path);
            if (!File.Exists(destination))
            {
                if (store.ReleasedProof(node) is not null)
                {
                    throw new IOException("Um arquivo já restaurado foi removido após liberar sua cópia no cofre: " + destination);
                }
                long remaining = node.Length;
                var checkpoint = store.GetInfo<ExportCheckpoint>("export/" + node.Id);
                if (checkpoint is not null)
                {
                    if (VaultStore.Parts(checkpoint.Name).Length != 1)
                    {
                        throw new InvalidDataException("Temporário inválido.");
                    }
                    string temporary = Path.Combine(
                        Path.GetDirectoryName(destination)!, checkpoint.Name);
                    if (File.Exists(temporary))
                    {
                        NoLink(temporary);
                        // A temporary file longer than the node leaves 0 remaining rather than a
                        // negative count.
                        remaining = Math.Max(0, remaining - new FileInfo(temporary).Length);
                    }
                }
                destinationBytes = checked(destinationBytes + remaining);
                maxRemaining = Math.Max(maxRemaining, remaining);
                long saved = Math.Max(0,
                    node.Length - store.ReclaimableBytes(node.Id));
                immediateSaving = checked(immediateSaving + saved);
            }
        }

        long required = checked(
            (economizeSpace
                ? Math.Min(destinationBytes, checked(maxRemaining + immediateSaving))
                : destinationBytes) + TransferSpace.Reserve);
        // Free space comes from the caller's function when one is given, otherwise from
        // TransferSpace.Available for the root.
        long free = (available ?? (() => TransferSpace.Available(root))).Invoke();
        return new TransferSpaceEstimate(
            sourceBytes, maxFile, files, required, free, economizeSpace);
    }
}
