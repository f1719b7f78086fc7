using System.Globalization;
using System.Security.Principal;
using WForms = System.Windows.Forms;

namespace RalviTia.Tray;

internal sealed partial class MainForm
{
    private string? accountSid;
    private string trayJobText = "RalviTia";

    // O texto do ícone: a operação em andamento e o download de uma atualização, com suas porcentagens.
    private void ShowTrayText()
        => trayIcon.Text = trayJobText + (updates.DownloadPercent is int percent ? $" - Atualização: {percent}%" : "");

    // O painel fala português; só uma interface do Windows em inglês recebe o texto em inglês.
    internal static string L(string portuguese, string english)
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? english : portuguese;

    private void ShowHelp()
    {
        using var manual = new UserManualForm();
        manual.ShowDialog(this);
    }

    protected override void OnHelpRequested(WForms.HelpEventArgs hevent)
    {
        hevent.Handled = true;
        ShowHelp();
    }

    private static string JobTitle(BackgroundJobStatus job) => job.State switch
    {
        "Completed" => "Operação concluída",
        "Failed" => "Operação interrompida",
        "Paused" or "NeedsPassword" => "Operação pausada",
        "Warning" => "Atenção",
        _ => "Operação em andamento"
    };

    // Um balão, o aviso acessível e a fala nativa anunciam cada operação nova e cada mudança
    // de estado das operações desta conta; a primeira leitura só registra os estados já
    // existentes.
    private void RefreshJobsTray()
    {
        List<BackgroundJobStatus> jobs;
        try
        {
            // The account SID is read once and cached for later ticks.
            var sid = accountSid ??= WindowsIdentity.GetCurrent().User!.Value;
            jobs = BackgroundJobFiles.Load().Where(job => job.OwnerSid == sid
                || (job.OwnerSid.Length == 0 && !job.Kind.StartsWith("vhd", StringComparison.Ordinal))).ToList();
        }
        catch (Exception) { return; } // a bandeja tenta de novo no próximo ciclo
        foreach (var job in jobs)
        {
            bool known = jobStates.TryGetValue(job.Id, out var previous);
            jobStates[job.Id] = job.State;
            // An announcement happens only for a new id or a changed state, and never on the first
            // pass.
            if (!jobsPrimed || (known && previous == job.State)) continue;
            var title = JobTitle(job);
            var message = job.Path + ": " + job.Stage + (job.Error.Length > 0 ? ". " + job.Error : "");
            trayIcon.ShowBalloonTip(6000, title, message,
                job.State is "Failed" or "Warning" ? WForms.ToolTipIcon.Warning : WForms.ToolTipIcon.Info);
            Notify(title + ". " + message);
            NativeSpeech.Speak(title + ". " + message, true);
        }
        // Finished jobs are dropped, so a later job that reuses an id is treated as new.
        foreach (var gone in jobStates.Keys.Except(jobs.Select(job => job.Id)).ToArray()) jobStates.Remove(gone);
        // The tray text follows the first active job only.
        var running = jobs.FirstOrDefault(job => job.Active);
        trayJobText = running is null ? "RalviTia" : $"RalviTia - {JobTitle(running)}: {running.Percent}%";
        ShowTrayText();
        jobsPrimed = true;
    }
}
