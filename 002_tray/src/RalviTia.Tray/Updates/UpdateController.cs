using System.Diagnostics;
using System.Windows.Forms;

namespace RalviTia.Updates;

/// <summary>
/// Procura atualizações conforme a frequência escolhida, oferece uma versão opcional e
/// instala uma obrigatória quando o painel está livre, sempre com o instalador conferido.
/// </summary>
internal sealed class UpdateController : IDisposable
{
    private readonly Func<bool> canCheck, canInstallAutomatically;
    private readonly IUpdateSource source;
    private readonly IUpdateInstallationHost host;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Version installed = Version.Parse(typeof(UpdateController).Assembly.GetName().Version!.ToString(3));
    private UpdateCandidate? pending;
    private Version? offered, announced;
    private bool checking, disposed;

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
    public UpdateCandidate? Pending => pending;
    public event Action? Changed;
    public event Action<string>? Notice;

    public async Task CheckDueAsync(bool startup)
    {
        var preferences = UserInterfacePreferences.Load();
        if (checking || Installing || !canCheck() || !UpdateSchedule.Due(preferences.UpdateFrequency, preferences.LastUpdateCheck, DateTimeOffset.UtcNow, startup)) return;
        try { await CheckNowAsync(); }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or OperationCanceledException) { }
    }

    // Consulta os servidores agora e devolve a versão nova, se houver.
    public async Task<UpdateCandidate?> CheckNowAsync()
    {
        checking = true;
        try
        {
            var probe = await source.CheckAsync(installed, lifetime.Token);
            var preferences = UserInterfacePreferences.Load();
            preferences.LastUpdateCheck = DateTimeOffset.UtcNow;
            preferences.Save();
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
        finally { checking = false; }
    }

    public async Task InstallRequiredAsync(IWin32Window owner)
    {
        if (pending is not { } candidate || Installing || !canInstallAutomatically()) return;
        if (!candidate.Mandatory)
        {
            if (offered == candidate.Version) return;
            offered = candidate.Version;
            if (!host.ConfirmOptional(owner, candidate)) return;
        }
        try { await InstallAsync(candidate); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Notice?.Invoke("A atualização não foi instalada: " + exception.Message);
        }
    }

    // Baixa e confere o instalador (até três tentativas) e o abre pela instalação atual.
    public async Task InstallAsync(UpdateCandidate candidate)
    {
        Installing = true;
        Changed?.Invoke();
        try
        {
            DownloadedUpdate? download = null;
            for (int attempt = 1; download is null; attempt++)
            {
                try { download = await source.DownloadAsync(candidate, null, lifetime.Token); }
                catch (Exception exception) when (attempt < 3 && exception is HttpRequestException or IOException)
                { await host.Delay(TimeSpan.FromSeconds(10 * attempt), lifetime.Token); }
            }
            await host.LaunchAsync(download.Path, AppContext.BaseDirectory, [], lifetime.Token);
            pending = null;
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
        using var process = Process.Start(new ProcessStartInfo(path, string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = installedDirectory
        }) ?? throw new IOException("O instalador não iniciou.");
        await process.WaitForExitAsync(token);
    }
}
