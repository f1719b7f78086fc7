/*
 * Finds a newer setup program on two fixed servers and downloads it into a fresh directory for
 * each operation. CheckAsync probes each source through ProbeReleaseAsync. That method gets the
 * installer's version from ProbeAsync, which uses byte-range requests fed to
 * InstallerVersionReader, or a full download when ranges are refused. It then pairs that version
 * with the JSON release file beside the installer. DownloadAsync starts at the chosen candidate's
 * source and falls back to other sources with the same version, checking length, validators,
 * embedded version and any published SHA-256 before renaming the file. All requests go through
 * SendAsync, which follows redirects by hand within an allow-list.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalviTia.Updates;

// A small HTTP configuration file and, only after its size and digest are known, an
// installer. Two servers may carry different files, so the first validated combination
// is kept whole. The configuration contains metadata only; no .exe code ever runs while
// it is parsed.
internal sealed class InstallerUpdateSource : IUpdateSource, IDisposable
{
    /// <summary>
    /// CheckAsync probes the sources in this order. DownloadAsync tries them in this order after
    /// the candidate's own source. For installer requests, SendAsync also treats this list as the
    /// only permitted redirect targets.
    /// </summary>
    public static readonly IReadOnlyList<Uri> Sources =
        Array.AsReadOnly(new[]
        {
            new Uri("https://download.updates-primary.example/RalviTia-WinFsp-Setup.exe"),
            new Uri("https://mirror.updates-secondary.example/~owner/RalviTia-WinFsp-Setup.exe")
        });

    /// <summary>
    /// Resolving the JSON name against each source replaces the last path segment, so each metadata
    /// file sits in the same directory as its installer. SendAsync uses this list as the redirect
    /// allow-list when a request starts at a metadata URL.
    /// </summary>
    internal static readonly IReadOnlyList<Uri> ReleaseSources =
        Array.AsReadOnly(Sources.Select(
            source => new Uri(source, "RalviTia-WinFsp-Atualizacao.json")).ToArray());

    private readonly HttpClient http;
    private readonly string downloadRoot;

    /// <summary>
    /// Raised by CheckAsync once for each source whose probe fails with a recoverable exception.
    /// Failures inside DownloadAsync are not reported here.
    /// </summary>
    internal event Action<Uri, Exception>? SourceFailed;

    /// <summary>
    /// A supplied handler is used unchanged; only the default handler gets the redirect and
    /// decompression settings below.
    /// </summary>
    public InstallerUpdateSource(HttpMessageHandler? handler = null, string? downloadRoot = null)
    {
        var transport = handler;
        if (transport is null)
        {
            var http = new HttpClientHandler();
            // Redirects are followed manually, and automatic decompression would break
            // total-length validation.
            http.AllowAutoRedirect = false;
            http.AutomaticDecompression = DecompressionMethods.None;
            transport = http;
        }
        // With ResponseHeadersRead, this timeout only bounds the wait for response headers. Body
        // reads depend on the per-read idle tokens in DownloadBytesAsync and ReadExactlyAsync.
        this.http = new HttpClient(transport) { Timeout = TimeSpan.FromSeconds(30) };
        this.http.DefaultRequestHeaders.UserAgent.ParseAdd("RalviTia/3.9.4");
        this.downloadRoot = downloadRoot ?? Path.Combine(
            UserInterfacePreferences.DirectoryPath,
            "Updates");
        // Runs on each construction with the current UTC time, before this instance creates any
        // download directory under the root.
        UpdateDownloadCache.Cleanup(this.downloadRoot, DateTime.UtcNow);
    }

    /// <summary>
    /// Returns the preferred newer candidate, or null when none is newer, together with counts of
    /// responding and failed sources. Example: with 3.9.4 installed, if A offers a non-mandatory
    /// 3.9.6 and B a mandatory 3.9.5, B wins; if both are non-mandatory, A's higher version wins.
    /// </summary>
    public async Task<UpdateProbe> CheckAsync(Version installed, CancellationToken token)
    {
        UpdateCandidate? newest = null;
        var responding = 0;
        var failed = 0;
        foreach (var source in Sources)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var candidate = await ProbeReleaseAsync(source, token);
                responding++;
                if (candidate.Version <= installed)
                    continue; // a current server is not a non-update failure
                // Prefer a mandatory release; otherwise advertise the most recent version.
                if (newest is null ||
                    (candidate.Mandatory && !newest.Mandatory) ||
                    (candidate.Mandatory == newest.Mandatory &&
                        candidate.Version > newest.Version))
                    newest = candidate;
            }
            catch (Exception exception) when (Recoverable(exception, token))
            {
                failed++;
                SourceFailed?.Invoke(source, exception);
            }
        }
        // This single message covers the case where every source failed; the individual exceptions
        // reach callers only through SourceFailed.
        if (responding == 0)
            throw new HttpRequestException(
                "Não foi possível consultar nenhum dos dois endereços. Confira a conexão e tente novamente mais tarde.");
        return new UpdateProbe(newest, responding, failed);
    }

    /// <summary>
    /// Once the caller's token is cancelled, nothing is recoverable, so cancellation propagates. An
    /// OperationCanceledException without caller cancellation comes from the client timeout or an
    /// idle token, and is treated as a failure of that source. Exception types not listed here
    /// propagate out of both loops.
    /// </summary>
    private static bool Recoverable(Exception exception, CancellationToken token) =>
        !token.IsCancellationRequested &&
        exception is
            HttpRequestException or
            IOException or
            InvalidDataException or
            OperationCanceledException or
            OverflowException;

    /// <summary>
    /// Probes the installer first and then its metadata. A 404 or 410 for the metadata yields a
    /// candidate with a null Release; any other metadata must agree with the installer on version
    /// and length.
    /// </summary>
    private async Task<UpdateCandidate> ProbeReleaseAsync(Uri source, CancellationToken token)
    {
        var candidate = await ProbeAsync(source, token);
        var metadataSource = new Uri(source, "RalviTia-WinFsp-Atualizacao.json");
        // A null offset with no validators makes a plain GET, and allowMissing lets 404 and 410
        // through instead of throwing.
        using var response = await SendAsync(metadataSource, null,
            0, null, null, token, allowMissing: true);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            // A publication without release metadata is returned without it.
            return candidate;
        }
        // The declared length is only an early rejection. The loop below enforces the same cap
        // because Content-Length may be absent.
        var contentLength = response.Content.Headers.ContentLength;
        if (contentLength > UpdateRelease.MaximumSize)
            throw new InvalidDataException("O arquivo de atualização ultrapassa o tamanho permitido.");
        using var input = await response.Content.ReadAsStreamAsync(token);
        using var bytes = new MemoryStream();
        var buffer = new byte[2 * 1024];
        while (true)
        {
            var count = await input.ReadAsync(buffer, token);
            if (count == 0)
                break;
            // The check comes before the write, so the buffer never holds more than MaximumSize
            // bytes.
            if (bytes.Length + count > UpdateRelease.MaximumSize)
                throw new InvalidDataException("O arquivo de atualização ultrapassa o tamanho permitido.");
            bytes.Write(buffer, 0, count);
        }
        var release = UpdateRelease.Parse(bytes.ToArray());
        // A mismatch throws InvalidDataException, which is recoverable, so CheckAsync counts this
        // source as failed.
        if (release.Version != candidate.Version || release.Length != candidate.Length)
            throw new InvalidDataException(
                "O instalador e suas instruções ainda não correspondem. A publicação pode estar " +
                "em andamento; tente novamente mais tarde.");
        return candidate with { Release = release };
    }

    /// <summary>
    /// The lambda shares setupLength, setupTag and setupModified across calls. The first range
    /// response records them, and every later range must match them. The stored validators are also
    /// sent as If-Range, so a changed file answers with 200. Any 200 throws
    /// RangeUnsupportedException and switches to the full download below.
    /// </summary>
    private async Task<UpdateCandidate> ProbeAsync(Uri source, CancellationToken token)
    {
        DateTimeOffset? setupModified = null;
        long setupLength = 0;
        string? setupTag = null;
        try
        {
            // Read only the parts of the installer needed for its version, by byte range,
            // and require every range to come from the same file.
            var version = await InstallerVersionReader.ReadAsync(async (offset, count, ct) =>
            {
                using var response = await SendAsync(source,
                    offset, count, setupTag, setupModified, ct);
                if (response.StatusCode == HttpStatusCode.OK)
                    throw new RangeUnsupportedException();
                var range = response.Content.Headers.ContentRange;
                // Example: offset 0, count 64 requires a 206 reply with "bytes 0-63/total", where
                // the total lies between 1024 bytes and 512 MiB.
                if (response.StatusCode != HttpStatusCode.PartialContent ||
                    range?.Unit != "bytes" ||
                    range.From != offset || range.To != offset + count - 1 ||
                    range.Length is not { } expectedLength ||
                    expectedLength is < 1024 or > 512L * 1024 * 1024)
                    throw new InvalidDataException(
                        "O servidor não informou corretamente a parte do instalador.");
                // A setupLength of 0 marks the first range, which has nothing to compare against.
                if (setupLength != 0 &&
                    (setupLength != expectedLength ||
                        setupTag != response.Headers.ETag?.ToString() ||
                        setupModified != response.Content.Headers.LastModified))
                    throw new IOException("O instalador mudou durante a consulta. Tente novamente.");
                setupLength = expectedLength;
                setupTag = response.Headers.ETag?.ToString();
                setupModified = response.Content.Headers.LastModified;
                return await ReadExactlyAsync(response, count, ct);
            }, token);
            // The length is the total from Content-Range. The tag and date become the validators
            // used later by DownloadAsync.
            return new UpdateCandidate(source, version.Version, setupLength, setupTag, setupModified, null);
        }
        catch (RangeUnsupportedException)
        {
            // Servers without byte ranges fall back to a full download below.
        }
        // The fallback candidate carries no ETag or date, so a later download from this source is
        // not conditional.
        var directory = NewDownloadDirectory();
        try
        {
            var file = Path.Combine(directory, "probe.part");
            await DownloadBytesAsync(source, file, null, null, token);
            var version = await ReadFileAsync(file, token);
            return new UpdateCandidate(source, version.Version,
                new FileInfo(file).Length, null, null, null);
        }
        finally
        {
            // Runs on success as well, so only the version and length survive the probe.
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Returns the first file that passes every check, stored in a new directory. Any exception,
    /// including the final IOException, deletes that directory. Example: for a candidate from the
    /// second source, the order is second, then first.
    /// </summary>
    public async Task<DownloadedUpdate> DownloadAsync(UpdateCandidate candidate,
        IProgress<int>? progress, CancellationToken token)
    {
        var directory = NewDownloadDirectory();
        var temporary = Path.Combine(directory, "setup.part");
        try
        {
            // Distinct drops the repeat of candidate.Source from Sources, so each server is tried
            // at most once.
            foreach (var source in new[] { candidate.Source }.Concat(Sources).Distinct())
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // The candidate's own source reuses its probed length and validators. Other
                    // sources are probed again so that their own values apply.
                    var current = source == candidate.Source
                        ? candidate
                        : await ProbeAsync(source, token);
                    if (current.Version != candidate.Version)
                        continue; // the files are atomically and independently replaced
                    // Removes a partial file left by an earlier source, because DownloadBytesAsync
                    // opens with CreateNew and would fail on an existing file.
                    File.Delete(temporary);
                    await DownloadBytesAsync(source, temporary, current, progress, token);
                    // The full file's version is checked again, because it may differ from what
                    // the byte-range probe saw.
                    var metadata = await ReadFileAsync(temporary, token);
                    if (metadata.Version != candidate.Version)
                        throw new InvalidDataException(
                            "A versão baixada mudou. Procure atualizações novamente antes de instalar.");
                    string digest;
                    // Convert.ToHexString gives uppercase hex, and it is compared exactly with
                    // release.Sha256.
                    using (var file = File.OpenRead(temporary))
                        digest = Convert.ToHexString(await SHA256.HashDataAsync(file, token));
                    // When no metadata was published, Release is null and no digest comparison
                    // happens, but the digest is still returned.
                    if (candidate.Release is { } release && digest != release.Sha256)
                        throw new InvalidDataException(
                            "O instalador não corresponde ao SHA-256 publicado. Nenhum arquivo será executado.");
                    // The file gets its .exe name only after every check has passed.
                    var setup = Path.Combine(directory, "RalviTia-WinFsp-Setup.exe");
                    File.Move(temporary, setup);
                    // This is the only report of 100; DownloadBytesAsync caps its reports at 99.
                    progress?.Report(100);
                    return new DownloadedUpdate(setup, metadata.Version, digest);
                }
                catch (Exception exception) when (Recoverable(exception, token))
                {
                    // A later server may carry a coherent file.
                }
            }
            throw new IOException(
                "O instalador não pôde ser baixado e conferido. Procure atualizações novamente " +
                "ou tente mais tarde. A instalação atual permanece disponível.");
        }
        catch
        {
            Directory.Delete(directory, true); // never install a half-hashed or partial file
            throw;
        }
    }

    /// <summary>
    /// Each call creates a unique 32-hex-digit GUID subdirectory, so concurrent operations never
    /// share files.
    /// </summary>
    private string NewDownloadDirectory()
    {
        var directory = Path.Combine(
            downloadRoot,
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// expected is null for the probe fallback. Otherwise the probed length, ETag and date must all
    /// match this response.
    /// </summary>
    private async Task DownloadBytesAsync(
        Uri source, string path, UpdateCandidate? expected,
        IProgress<int>? progress, CancellationToken token)
    {
        // With no offset, SendAsync turns a strong tag into If-Match, or else the date into
        // If-Unmodified-Since.
        using var response = await SendAsync(source, null,
            0, expected?.EntityTag, expected?.Modified, token);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("O servidor não entregou o instalador completo.");
        var length = response.Content.Headers.ContentLength;
        // A null Content-Length matches neither pattern, so a missing header passes here and is
        // checked later against the received count.
        if (length is < 1024 or > 512L * 1024 * 1024 ||
            (expected is not null && length is not null && length != expected.Length))
            throw new InvalidDataException("O tamanho do instalador não corresponde à consulta.");
        var tag = expected?.EntityTag;
        // The ETag is compared as its full header text, including quotes and any weak prefix.
        if (tag is not null && tag != response.Headers.ETag?.ToString())
            throw new IOException("O instalador mudou durante o download.");
        var modified = expected?.Modified;
        if (modified is { } expectedModified &&
            expectedModified != response.Content.Headers.LastModified)
            throw new IOException("O instalador mudou durante o download.");
        using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        var buffer = new byte[64 * 1024];
        var received = 0L;
        var previous = -1;
        while (true)
        {
            // A fresh linked source for each read restarts the 30-second timer for every chunk, so
            // a slow but steady transfer is never cut off.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A stalled read must not leave the download waiting forever.
            idle.CancelAfter(TimeSpan.FromSeconds(30));
            var count = await input.ReadAsync(buffer, idle.Token);
            if (count == 0)
                break;
            received += count;
            if (received > 512L * 1024 * 1024 ||
                (expected is not null && received > expected.Length))
                throw new InvalidDataException("O download ultrapassou o tamanho permitido.");
            await output.WriteAsync(buffer.AsMemory(0, count), token);
            // The divisor is the probed length, then Content-Length, then 512 MiB. Example:
            // 1,000,000 of 2,000,000 bytes gives 50.
            var percent = (int)Math.Clamp(
                100.0 * received / (expected?.Length ?? length ?? 512L * 1024 * 1024), 0, 99);
            // Reporting only on change limits progress to at most one report per percent.
            if (percent != previous)
            {
                progress?.Report(percent);
                previous = percent;
            }
        }
        if (received < 1024 || (length is not null && received != length) ||
            expected is not null && received != expected.Length)
            throw new EndOfStreamException(
                "O download terminou antes de receber todo o instalador.");
        await output.FlushAsync(token);
        // A privileged setup program must not be launched unless its bytes are also
        // durable. Without storage flush, the SHA-256 below only proves what the OS
        // handle served and a power loss could leave a short or inconsistent file.
        output.Flush(true);
    }

    /// <summary>
    /// Returns a successful response with only its headers read; the caller must dispose it. Up to
    /// three redirects are followed, so at most four requests are sent. The allow-list depends on
    /// whether the original URL is a metadata URL, and it is also checked before the first request.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Uri source, long? offset, int count, string? tag,
        DateTimeOffset? modified, CancellationToken token, bool allowMissing = false)
    {
        const int MaximumRedirects = 3;
        var current = source;
        for (var redirect = 0; redirect <= MaximumRedirects; redirect++)
        {
            if (!(ReleaseSources.Contains(source) ? ReleaseSources : Sources).Contains(current))
                throw new HttpRequestException(
                    "Redirecionamento para um endereço de atualização não autorizado.");
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            // Always revalidate with the server and refuse compressed transfers so the
            // lengths can be checked.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            request.Headers.AcceptEncoding.ParseAdd("identity");
            if (offset is { } partialOffset)
            {
                // checked turns an overflow into OverflowException, which Recoverable accepts.
                // Example: offset 100, count 24 requests bytes=100-123.
                request.Headers.Range = new RangeHeaderValue(
                    partialOffset, checked(partialOffset + count - 1));
                // Use a strong entity tag as If-Range, or else the modification date, so
                // ranges from a changed file are not joined together.
                if (EntityTagHeaderValue.TryParse(tag, out var strongTag) && !strongTag.IsWeak)
                    request.Headers.IfRange = new RangeConditionHeaderValue(strongTag);
                else if (modified is { } validator)
                    request.Headers.IfRange = new RangeConditionHeaderValue(validator);
            }
            else
            {
                // A server whose file no longer matches answers 412, which is not a success and
                // throws below.
                if (EntityTagHeaderValue.TryParse(tag, out var strongTag) && !strongTag.IsWeak)
                    request.Headers.IfMatch.Add(strongTag);
                else if (modified is not null)
                    request.Headers.IfUnmodifiedSince = modified;
            }
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // Handles 301, 302, 303, 307 and 308. A relative Location is resolved against the
            // current URL, and the next iteration checks the result against the allow-list.
            if (((int)response.StatusCode is >= 301 and <= 303 or 307 or 308))
            {
                var location = response.Headers.Location;
                response.Dispose();
                if (location is null) throw new HttpRequestException("Redirecionamento sem destino.");
                current = new Uri(current, location);
                continue;
            }
            // Only metadata requests pass allowMissing, so a missing installer is always an error.
            if (allowMissing &&
                response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                return response;
            }
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                response.Dispose();
                throw new HttpRequestException("Servidor de atualizações: HTTP " + status + ".");
            }
            if (response.Content.Headers.ContentEncoding.Any(
                    encoding => !encoding.Equals("identity", StringComparison.OrdinalIgnoreCase)))
            {
                response.Dispose();
                throw new InvalidDataException("O servidor alterou a codificação do instalador.");
            }
            return response;
        }
        throw new HttpRequestException("Muitos redirecionamentos na atualização.");
    }

    /// <summary>
    /// Unlike DownloadBytesAsync, one 30-second timer covers the whole range here. A stream that
    /// ends early makes ReadExactlyAsync throw EndOfStreamException, which is an IOException and
    /// therefore recoverable.
    /// </summary>
    private static async Task<byte[]> ReadExactlyAsync(
        HttpResponseMessage response, int count, CancellationToken token)
    {
        if (response.Content.Headers.ContentLength is { } actual && actual != count)
            throw new InvalidDataException("Parte do instalador com tamanho inválido.");
        using var input = await response.Content.ReadAsStreamAsync(token);
        var bytes = new byte[count];
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Stalled I/O is retryable/cancellable.
        idle.CancelAfter(TimeSpan.FromSeconds(30));
        await input.ReadExactlyAsync(bytes, idle.Token);
        return bytes;
    }

    /// <summary>
    /// Opens the file again for each requested range. Reads past the end become
    /// InvalidDataException, so a truncated download fails like a malformed one.
    /// </summary>
    internal static Task<InstallerVersion> ReadFileAsync(string path, CancellationToken token) =>
        InstallerVersionReader.ReadAsync(async (offset, count, cancellation) =>
        {
            using var file = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                4096, FileOptions.RandomAccess | FileOptions.Asynchronous);
            if (offset < 0 || offset + count > file.Length)
                throw new InvalidDataException("Instalador truncado.");
            file.Position = offset;
            var bytes = new byte[count];
            await file.ReadExactlyAsync(bytes, cancellation);
            return bytes;
        }, token);

    /// <summary>
    /// HttpClient built from a handler disposes that handler too, including one supplied by the
    /// caller.
    /// </summary>
    public void Dispose() => http.Dispose();

    /// <summary>
    /// Deriving from IOException still lets Recoverable accept it if it ever escapes ProbeAsync.
    /// </summary>
    private sealed class RangeUnsupportedException : IOException;
}
