/*
 * Decides when to ask an IUpdateSource for a newer build, downloads the candidate through it and
 * runs the installer through an IUpdateInstallationHost. Progress goes out through Changed and
 * user messages through Notice. CheckDueAsync checks the saved preferences and UpdateSchedule
 * before calling CheckNowAsync, which stores any candidate found in pending. InstallRequiredAsync
 * later takes pending, asks about an optional version or spaces out mandatory attempts, and hands
 * it to InstallAsync. The flags checking, waiting, Installing and DownloadPercent make up Busy,
 * which those two entry points test before starting, and one lifetime token that Dispose cancels
 * stops whatever is running.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace RalviTia.Updates;

/// <summary>
/// Procura atualizações conforme a frequência escolhida, oferece uma versão opcional e
/// instala uma obrigatória quando o painel está livre, sempre com o instalador conferido.
/// Uma consulta ou o download de uma opcional pode ser cancelado; o de uma obrigatória, não.
/// </summary>
internal sealed class UpdateController : IDisposable
{
    private readonly Func<bool> canCheck, canInstallAutomatically;
    private readonly IUpdateSource source;
    private readonly IUpdateInstallationHost host;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Token of the step that can be cancelled, exposed through CanCancel. Only checks and optional
    /// downloads set it, so Cancel cannot stop a mandatory download or the installer.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// failedCheck holds the last failed check, which Due uses for its one-hour retry.
    /// mandatoryAttempt holds the last automatic mandatory attempt, which MandatoryAttemptDue uses
    /// for its 30-minute spacing.
    /// </summary>
    private DateTimeOffset? failedCheck, mandatoryAttempt;
    private readonly Version installed = Version.Parse(typeof(UpdateController).Assembly.GetName().Version!.ToString(3));
    private UpdateCandidate? pending;
    /// <summary>
    /// offered keeps the optional version already put to the user, so each version is asked about
    /// once per run even if declined. announced keeps the last version sent through Notice, so
    /// repeated checks do not repeat the message.
    /// </summary>
    private Version? offered, announced;
    private bool checking, waiting, disposed;

    public UpdateController(Func<bool> canCheck, Func<bool> canInstallAutomatically)
        : this(canCheck, canInstallAutomatically, new InstallerUpdateSource(), new WindowsUpdateInstallationHost()) { }

    internal UpdateController(Func<bool> canCheck, Func<bool> canInstallAutomatically, IUpdateSource source, IUpdateInstallationHost host)
    {
        this.canCheck = canCheck;
        this.canInstallAutomatically = canInstallAutomatically;
        this.source = source;
        this.host = host;
    }

    public bool Installing { get; private set; }
    public int? DownloadPercent { get; private set; }
    public bool Busy => checking || waiting || Installing || DownloadPercent is not null;
    public bool CanCancel => operation is not null;
    public UpdateCandidate? Pending => pending;
    public event Action? Changed;
    public event Action<string>? Notice;

    public async Task CheckDueAsync(bool startup)
    {
        var preferences = UserInterfacePreferences.Load();
        // The last argument asks Due for a mandatory recheck only when the saved preferences mark
        // one pending but this run has not found it yet, as after a restart.
        if (Busy || !canCheck() || !UpdateSchedule.Due(preferences.UpdateFrequency, preferences.LastUpdateCheck, DateTimeOffset.UtcNow, startup,
            failedCheck, preferences.MandatoryUpdatePending && pending is null)) return;
        // Network, file, data and cancellation failures only record failedCheck, which delays the
        // next try by an hour; any other exception reaches the caller.
        try { await CheckNowAsync(); }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or OperationCanceledException)
        { failedCheck = DateTimeOffset.UtcNow; }
    }

    public void Cancel() => operation?.Cancel();

    // Consulta os servidores agora e devolve a versão nova, se houver.
    public async Task<UpdateCandidate?> CheckNowAsync()
    {
        checking = true;
        using var cancel = operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            var probe = await source.CheckAsync(installed, cancel.Token);
            var preferences = UserInterfacePreferences.Load();
            // Preferences are saved only after a successful probe, so a failed or cancelled check
            // leaves LastUpdateCheck and the mandatory flag unchanged.
            preferences.LastUpdateCheck = DateTimeOffset.UtcNow;
            preferences.MandatoryUpdatePending = probe.Candidate?.Mandatory == true;
            preferences.Save();
            failedCheck = null;
            pending = probe.Candidate;
            if (pending is not null && pending.Version != announced)
            {
                announced = pending.Version;
                Notice?.Invoke(pending.Mandatory
                    ? $"A versão {pending.Version.ToString(3)} é obrigatória e será instalada quando o painel estiver livre."
                    : $"A versão {pending.Version.ToString(3)} está disponível.");
            }
            return pending;
        }
        finally { checking = false; operation = null; }
    }

    public async Task InstallRequiredAsync(IWin32Window owner)
    {
        if (pending is not { } candidate || Busy || !canInstallAutomatically()) return;
        if (!candidate.Mandatory)
        {
            // offered is set before asking, so a declined or dismissed optional version is not
            // shown again.
            if (offered == candidate.Version) return;
            offered = candidate.Version;
            if (!host.ConfirmOptional(owner, candidate)) return;
        }
        else if (!UpdateSchedule.MandatoryAttemptDue(mandatoryAttempt, DateTimeOffset.UtcNow)) return;
        // Cancellation ends quietly and other failures become a Notice. A mandatory attempt is
        // timestamped in finally, whether it succeeded, failed or was cancelled, so the next
        // automatic try waits 30 minutes.
        try { await InstallAsync(candidate); }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            Notice?.Invoke("A atualização não foi instalada: " + exception.Message);
        }
        finally { if (candidate.Mandatory) mandatoryAttempt = DateTimeOffset.UtcNow; }
    }

    // Baixa e confere o instalador (até três tentativas), com a porcentagem em DownloadPercent, e o
    // abre pela instalação atual. Antes de uma obrigatória, quinze segundos para salvar e fechar os
    // arquivos, e a espera de um pedido de senha ou outra janela de operação terminar.
    public async Task InstallAsync(UpdateCandidate candidate)
    {
        DownloadedUpdate? download = null;
        using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
        {
            // Only an optional download is exposed to Cancel; a mandatory one can still end
            // through lifetime when Dispose runs.
            if (!candidate.Mandatory) operation = cancel;
            DownloadPercent = 0;
            Changed?.Invoke();
            // Reports that arrive after the finally below has reset DownloadPercent to null are
            // dropped, so a late callback cannot restore the progress display.
            var progress = new Progress<int>(percent => { if (DownloadPercent is null) return; DownloadPercent = percent; Changed?.Invoke(); });
            try
            {
                // Retry trace: attempt 1 fails and waits 10 s, attempt 2 fails and waits 20 s, and
                // a failure on attempt 3 escapes the filter. Other exception types escape at once.
                // The loop ends only with download set, which the launch below relies on.
                for (int attempt = 1; download is null; attempt++)
                {
                    try { download = await source.DownloadAsync(candidate, progress, cancel.Token); }
                    catch (Exception exception) when (attempt < 3 && exception is HttpRequestException or IOException)
                    { await host.Delay(TimeSpan.FromSeconds(10 * attempt), cancel.Token); }
                }
            }
            finally
            {
                DownloadPercent = null;
                operation = null;
                Changed?.Invoke();
            }
        }
        if (candidate.Mandatory)
        {
            Notice?.Invoke($"A versão obrigatória {candidate.Version.ToString(3)} será instalada em quinze segundos. Salve e feche os arquivos abertos.");
            waiting = true;
            try
            {
                // Waits at least fifteen seconds, then polls every five seconds until the owner
                // allows an automatic install; only Dispose, through lifetime, ends this wait
                // early.
                await host.Delay(TimeSpan.FromSeconds(15), lifetime.Token);
                while (!canInstallAutomatically()) await host.Delay(TimeSpan.FromSeconds(5), lifetime.Token);
            }
            finally { waiting = false; }
        }
        Installing = true;
        Changed?.Invoke();
        try
        {
            // The host throws when the installer cannot start or exits with a nonzero code, so
            // pending and the saved mandatory flag are cleared only after a zero exit.
            await host.LaunchAsync(download.Path, AppContext.BaseDirectory, [], lifetime.Token);
            pending = null;
            var preferences = UserInterfacePreferences.Load();
            preferences.MandatoryUpdatePending = false;
            preferences.Save();
        }
        finally
        {
            Installing = false;
            Changed?.Invoke();
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        lifetime.Dispose();
        source.Dispose();
    }
}

internal sealed class WindowsUpdateInstallationHost : IUpdateInstallationHost
{
    public bool ConfirmOptional(IWin32Window owner, UpdateCandidate candidate)
        => AccessibleMessage.Show(owner, $"A versão {candidate.Version.ToString(3)} do RalviTia está disponível. Baixar, conferir e instalar agora? Seus cofres são preservados.",
            "Atualização do RalviTia", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    public Task Delay(TimeSpan duration, CancellationToken token) => Task.Delay(duration, token);

    // O instalador conferido roda elevado; o painel aguarda o fim dele.
    public async Task LaunchAsync(string path, string installedDirectory, IReadOnlyList<string> arguments, CancellationToken token)
    {
        // Each argument is quoted and joined with spaces, and the runas verb with shell execute
        // asks Windows to elevate. A null process becomes an IOException, which
        // InstallRequiredAsync reports as a Notice.
        using var process = Process.Start(new ProcessStartInfo(path, string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = installedDirectory
        }) ?? throw new IOException("O instalador não iniciou.");
        await process.WaitForExitAsync(token);
        if (process.ExitCode != 0) throw new IOException($"O instalador não concluiu a atualização (código {process.ExitCode}).");
    }
}
