/*
 * Runs one long-lived PowerShell child that handles JSON requests one line at a time. On start it
 * passes Bootstrap as an encoded command, sends the embedded script as the first input line and
 * waits for a "ready" frame. After that, each Run writes a frame carrying a fresh id and reads
 * "PPVHD:" output lines until the Result for that id arrives, passing Stage frames on as progress.
 * The gate semaphore serializes requests, starts, idle expiry and disposal, and every call to
 * StopLocked happens while it is held. Timeouts and cancellation kill the process tree, and
 * protocol errors replace the process before the next request.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RalviTia.Service.VirtualDrives;

internal sealed class StorageProcess : IAsyncDisposable
{
    private const int MaximumInput = 256 * 1024;
    private const int MaximumOutput = 64 * 1024;
    /// <summary>
    /// Reads the first line as JSON holding Script and compiles it into $body, then announces
    /// ready. Each later line must carry a 32-hex-digit Id (the Guid "N" form Run produces) and a
    /// Request; the request is given a StorageRequestId and passed to $body. Any failure inside the
    /// loop writes an Ok=false Result with the same Id, so the host never waits on a lost frame. A
    /// failure during boot exits with code 1.
    /// </summary>
    internal const string Bootstrap = """
$ErrorActionPreference='Stop'
$ProgressPreference='SilentlyContinue'
$WarningPreference='SilentlyContinue'
[Console]::InputEncoding=[Text.UTF8Encoding]::new($false)
[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false)
try {
    $boot=[Console]::ReadLine()|ConvertFrom-Json
    $body=[ScriptBlock]::Create([string]$boot.Script)
    $boot=$null
    [Console]::WriteLine('PPVHD:{"Id":"ready","Result":{"Ok":true}}')
    while ($null -ne ($line=[Console]::ReadLine())) {
        $envelope=$null
        try {
            $envelope=$line|ConvertFrom-Json
            if ([string]$envelope.Id -notmatch '^[0-9a-f]{32}$' -or $null -eq $envelope.Request) { throw 'Invalid frame' }
            $envelope.Request|Add-Member -NotePropertyName StorageRequestId -NotePropertyValue ([string]$envelope.Id) -Force
            & $body $envelope.Request
        } catch {
            [Console]::WriteLine('PPVHD:'+(@{Id=[string]$envelope.Id;Result=@{Ok=$false;Error='O componente de armazenamento falhou. Confira o estado da unidade antes de repetir a operação.'}}|ConvertTo-Json -Depth 4 -Compress))
        } finally {
            $line=$null; $envelope=$null; $script:SafeError=$null; $Error.Clear()
        }
    }
} catch { exit 1 }
""";
    private readonly string script;
    private readonly string executable;
    /// <summary>
    /// Allows one holder at a time and guards process, lines, lastUsed and the timer.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private Process? process;
    private BoundedLines? lines;
    private readonly TimeSpan requestTimeout;
    private readonly TimeSpan idleTimeout;
    private readonly Timer idle;
    /// <summary>
    /// Holds a Stopwatch timestamp, not a DateTime, so ExpireAsync can measure idle time with
    /// GetElapsedTime.
    /// </summary>
    private long lastUsed;
    private bool disposed;
    internal int Starts { get; private set; }

    public StorageProcess(string script, string executable,
        TimeSpan? requestTimeout = null, TimeSpan? idleTimeout = null)
    {
        this.script = script;
        this.executable = executable;
        this.requestTimeout = requestTimeout ?? TimeSpan.FromMinutes(2);
        this.idleTimeout = idleTimeout ?? TimeSpan.FromMinutes(5);
        // The timer starts disarmed and is first armed by Run.
        idle = new Timer(state => _ = ExpireAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public async Task<JsonElement> Run(object payload, CancellationToken token,
        Action<string>? progress = null)
    {
        // Holds the latest stage reported, so a timeout message can name where the script stopped.
        var stage = "Solicitação inicial";
        var reportedStage = false;
        void Notify(string text)
        {
            stage = text;
            progress?.Invoke(text);
        }
        token.ThrowIfCancellationRequested();
        await gate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            // A failed start is stopped at once, so a half-started child is not reused.
            try { await EnsureStarted(token); } catch { await StopLocked(); throw; }
            lastUsed = Stopwatch.GetTimestamp();
            // Each request re-arms the idle timer from its start.
            idle.Change(idleTimeout, Timeout.InfiniteTimeSpan);
            var id = Guid.NewGuid().ToString("N");
            var request = JsonSerializer.Serialize(new { Id = id, Request = payload });
            if (Encoding.UTF8.GetByteCount(request) > MaximumInput) throw new IOException("Solicitação interna muito grande.");
            await process!.StandardInput.WriteLineAsync(request.AsMemory(), token);
            await process.StandardInput.FlushAsync(token);
            // The linked source fires on caller cancellation or after requestTimeout. Its
            // registration kills the child, which ends output and unblocks Response.
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(token);
            operation.CancelAfter(requestTimeout);
            var active = process;
            using var stopping = operation.Token.Register(() => Kill(active));
            var clock = Stopwatch.StartNew();
            try
            {
                return await Response(id, operation.Token, text =>
                {
                    reportedStage = true;
                    Notify(text);
                });
            }
            catch (Exception ex) when (operation.IsCancellationRequested && !token.IsCancellationRequested)
            {
                throw new StorageCommandTimeoutException(stage, clock.Elapsed, ex);
            }
            catch (Exception ex) when (ex is IOException or JsonException
                && (ex is not StorageCommandFailedException || progress is not null && reportedStage))
            {
                await StopLocked();
                throw;
            }
        }
        finally { gate.Release(); }
    }

    private async Task EnsureStarted(CancellationToken token)
    {
        // A running child is reused; an exited or missing one is stopped and replaced.
        if (process is { HasExited: false }) return;
        await StopLocked();
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        foreach (var argument in new[]
            {
                "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand",
                Convert.ToBase64String(Encoding.Unicode.GetBytes(Bootstrap))
            }) start.ArgumentList.Add(argument);
        process = Process.Start(start) ?? throw new IOException("O componente de armazenamento do Windows não iniciou.");
        Starts++;
        lines = new BoundedLines(process.StandardOutput);
        // Standard error is read and thrown away so the child does not block on a full pipe.
        _ = DrainErrors(process.StandardError);
        var load = JsonSerializer.Serialize(new { Script = script });
        if (load.Length > MaximumInput) throw new IOException("Componente de armazenamento muito grande.");
        await process.StandardInput.WriteLineAsync(load.AsMemory(), token);
        await process.StandardInput.FlushAsync(token);
        await Response("ready", token);
    }

    private async Task<JsonElement> Response(string id, CancellationToken token,
        Action<string>? progress = null)
    {
        var total = 0;
        while (true)
        {
            var line = await lines!.Read(token) ?? throw new IOException("O componente de armazenamento foi encerrado. Confira o estado da unidade antes de repetir a operação.");
            // Counts every line plus its newline, protocol or not, against one 64 KiB limit for
            // the whole response.
            total += line.Length + 1;
            if (total > MaximumOutput) throw new IOException("Resposta de armazenamento muito grande.");
            if (!line.StartsWith("PPVHD:", StringComparison.Ordinal)) continue;
            using var document = JsonDocument.Parse(line[6..]);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("Id", out var responseId)
                || responseId.ValueKind != JsonValueKind.String
                || responseId.GetString() != id)
                throw new IOException("A resposta de armazenamento não pertence à solicitação atual. Confira o estado da unidade antes de repetir.");
            // A Stage frame may not also hold a Result and must be 1–160 characters with no
            // control characters.
            if (document.RootElement.TryGetProperty("Stage", out var stageElement))
            {
                if (document.RootElement.TryGetProperty("Result", out _)
                    || stageElement.ValueKind != JsonValueKind.String
                    || stageElement.GetString() is not { Length: > 0 and <= 160 } stageText
                    || stageText.Any(char.IsControl))
                    throw new IOException("O componente de armazenamento retornou uma etapa inválida.");
                progress?.Invoke(stageText);
                continue;
            }
            if (!document.RootElement.TryGetProperty("Result", out var result)
                || result.ValueKind != JsonValueKind.Object
                || !result.TryGetProperty("Ok", out var ok)
                || ok.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new IOException("O Windows retornou uma resposta de armazenamento inválida.");
            if (ok.ValueKind == JsonValueKind.False)
                throw new StorageCommandFailedException(result.TryGetProperty("Error", out var error) && error.ValueKind == JsonValueKind.String
                    ? error.GetString() : "O componente de armazenamento falhou. Confira o estado da unidade antes de repetir a operação.");
            // Cloned because the JsonDocument is disposed when the loop iteration ends.
            return result.Clone();
        }
    }

    private static async Task DrainErrors(StreamReader reader)
    {
        try
        {
            var buffer = new char[1024];
            while (await reader.ReadAsync(buffer.AsMemory()) > 0)
            {
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    private static void Kill(Process? active)
    {
        try { if (active is { HasExited: false }) active.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
    }

    /// <summary>
    /// Clears both fields before killing, so later calls see no process even if the wait fails. The
    /// wait is limited to 3 seconds.
    /// </summary>
    private async Task StopLocked()
    {
        var active = process;
        process = null;
        lines = null;
        if (active is null) return;
        using (active)
        {
            Kill(active);
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await active.WaitForExitAsync(timeout.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException or Win32Exception) { }
        }
    }

    private async Task ExpireAsync()
    {
        // Gives up at once when the gate is busy rather than waiting behind a request.
        if (!await gate.WaitAsync(0)) return;
        try
        {
            if (disposed || process is null) return;
            // For example, with a 5-minute idle timeout and the last use 3 minutes ago, the timer
            // is re-armed for 2 minutes.
            var remaining = idleTimeout - Stopwatch.GetElapsedTime(lastUsed);
            if (remaining > TimeSpan.Zero)
            {
                idle.Change(remaining, Timeout.InfiniteTimeSpan);
                return;
            }
            await StopLocked();
        }
        catch (ObjectDisposedException) { }
        finally { gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits without a token for any running request, and a second call does nothing.
        await gate.WaitAsync();
        try
        {
            if (disposed) return;
            disposed = true;
            idle.Dispose();
            await StopLocked();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Keeps offset and available between calls, so text after one newline is kept for the next
    /// Read. For example, "a\r\nb" gives "a" and then "b". At end of stream it returns the partial
    /// line, or null if nothing was read, and it caps one line at MaximumOutput characters.
    /// </summary>
    private sealed class BoundedLines(StreamReader reader)
    {
        private readonly char[] buffer = new char[1024];
        private int offset, available;

        public async Task<string?> Read(CancellationToken token)
        {
            var line = new StringBuilder();
            while (true)
            {
                if (offset == available)
                {
                    offset = 0;
                    available = await reader.ReadAsync(buffer.AsMemory(), token);
                    if (available == 0) return line.Length == 0 ? null : line.ToString();
                }
                var value = buffer[offset++];
                if (value == '\n') return line.ToString().TrimEnd('\r');
                if (line.Length >= MaximumOutput) throw new IOException("Resposta de armazenamento muito grande.");
                line.Append(value);
            }
        }
    }
}

internal sealed class StorageCommandFailedException(string? message) : IOException(message);

/// <summary>
/// Elapsed time is floored to whole seconds with a minimum of 1, so 0.4 s shows 1 and 125.9 s shows
/// 125.
/// </summary>
internal sealed class StorageCommandTimeoutException(string stage, TimeSpan elapsed,
        Exception? inner)
    : IOException($"O Windows não respondeu no prazo durante a etapa: {stage}. " +
        $"Tempo decorrido: {Math.Max(1, (int)elapsed.TotalSeconds)} segundos. " +
        "A imagem pode continuar anexada. Use Atualizar status para conferir o estado " +
        "e Montar conteúdo para retomar; os dados e o cadastro foram preservados.", inner);
