/*
 * Shows background jobs in a window: it polls a job-reading function once a second, lists the
 * jobs, and shows the selected job's progress, details and only the buttons that fit its kind and
 * state. The public constructor reads the job files and keeps jobs owned by the current user's
 * SID, plus unowned jobs whose kind is not "vhd". ApplyJobs rebuilds the list only when the
 * sequence of ids changes; otherwise it copies fields into the items already listed. Describe
 * derives every button's visibility, text and enabled state from the selection and the shared busy
 * flag, which each async action sets before awaiting and clears in finally before refreshing.
 */
using System.Security.Principal;
using System.Windows.Forms;

namespace RalviTia.Tray;

internal sealed class JobProgressForm : AccessibleForm
{
    private readonly ListBox list = new() { Dock = DockStyle.Fill, AccessibleName = "Operações em segundo plano" };
    private readonly ProgressBar bar = new() { Dock = DockStyle.Top, AccessibleName = "Progresso da operação" };
    private readonly TextBox detail = new()
    {
        Multiline = true,
        ReadOnly = true,
        Dock = DockStyle.Fill,
        ScrollBars = ScrollBars.Vertical,
        AccessibleName = "Detalhes do progresso"
    };
    private readonly Button pause = new() { Text = "Pausar", AutoSize = true };
    private readonly Button resume = new() { Text = "Continuar...", AutoSize = true };
    private readonly Button restore = new() { Text = "Cancelar e restaurar...", AutoSize = true };
    private readonly Button acknowledge = new() { Text = "OK", AutoSize = true };
    private readonly Button dismissError = new() { Text = "Cancelar", AutoSize = true };
    private readonly Button hide = new() { Text = "Continuar em segundo plano", AutoSize = true };
    private readonly Button back = new() { Text = "Voltar à tela principal", AutoSize = true };
    private readonly Button discardAll = new()
    {
        Text = "Descartar todas...",
        AccessibleName = "Descartar todas as operações de unidades virtuais",
        AutoSize = true
    };
    private readonly Button clearFolders = new()
    {
        Text = "Limpar histórico de pastas...",
        AccessibleName = "Limpar registros antigos de operações de pastas",
        AutoSize = true
    };
    /// <summary>
    /// Started in Shown and stopped in FormClosed; each tick runs RefreshJobs on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private readonly Action background;
    /// <summary>
    /// True while a service request is in flight; Describe disables the action buttons, and the
    /// discard and clear handlers return early, so a second request cannot start alongside the
    /// first.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Suppresses the SelectedIndexChanged handler while ApplyJobs clears and re-adds items, so
    /// Describe runs once at the end instead of once per intermediate selection.
    /// </summary>
    private bool refreshingJobs;
    private readonly Func<IReadOnlyList<BackgroundJobStatus>> readJobs;

    /// <summary>
    /// Set only by the hide button, so the caller can tell a close-to-background apart from the
    /// other ways of closing.
    /// </summary>
    public bool GoingToBackground { get; private set; }
    internal void SetReturnCaption(string value) => back.Text = value;

    public JobProgressForm(Action background) : this(background, () =>
    {
        // The identity is disposed once the SID string has been read; the null-forgiving operator
        // assumes the token has a user SID.
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User!.Value;
        // An empty OwnerSid counts as shared only for non-vhd kinds, so a virtual-disk job with no
        // owner is shown to no user.
        return BackgroundJobFiles.Load()
            .Where(job => job.OwnerSid == sid
                || (job.OwnerSid.Length == 0 && !job.Kind.StartsWith("vhd", StringComparison.Ordinal)))
            .ToList();
    })
    {
    }

    internal JobProgressForm(Action background, Func<IReadOnlyList<BackgroundJobStatus>> readJobs)
    {
        this.background = background;
        this.readJobs = readJobs;
        Text = "Progresso - RalviTia";
        AccessibleName = Text;
        Width = 880;
        Height = 610;
        MinimumSize = new(720, 500);
        list.DisplayMember = nameof(BackgroundJobStatus.Path);
        // The fourth artwork flag is true only for jobs in the Failed or Paused state; anything in
        // the list that is not a job gets false.
        ListArtwork.Attach(list, index => list.Items[index] is BackgroundJobStatus job
            ? new ItemArtwork(ItemSymbol.Activity, false, false, job.State is "Failed" or "Paused")
            : new ItemArtwork(ItemSymbol.Activity, false, false, false));
        AppAppearance.Emphasize(resume, ButtonEmphasis.Positive);
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;
        // Controls added below fill the five rows in order: header, list (40%), progress bar,
        // detail box (60%), buttons.
        var panel = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, Padding = new(12), ColumnCount = 1, RowCount = 5 };
        panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.Percent, 40));
        panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.Percent, 60));
        panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.Controls.Add(AppAppearance.Header("Progresso das operações", "O trabalho continua pelo serviço. F3 lê o progresso selecionado."));
        panel.Controls.Add(list);
        panel.Controls.Add(bar);
        panel.Controls.Add(detail);
        var buttons = new AccessibleFlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        buttons.Controls.Add(pause);
        buttons.Controls.Add(resume);
        buttons.Controls.Add(restore);
        // The flag is set before Close so handlers that run while closing already see it; the
        // background callback runs after the window has closed.
        hide.Click += (_, _) => { GoingToBackground = true; Close(); background(); };
        back.Click += (_, _) => Close();
        acknowledge.Click += (_, _) => Close();
        dismissError.Click += (_, _) => Close();
        buttons.Controls.Add(hide);
        buttons.Controls.Add(acknowledge);
        buttons.Controls.Add(dismissError);
        buttons.Controls.Add(discardAll);
        buttons.Controls.Add(clearFolders);
        buttons.Controls.Add(back);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        // Pause sends its command without a password; resume and cancel-and-restore open a
        // password prompt first.
        pause.Click += async (_, _) => await Command("pause-job", false);
        resume.Click += async (_, _) => await Command("resume-job", true);
        restore.Click += async (_, _) => await Command("cancel-job", true);
        discardAll.Click += async (_, _) =>
        {
            // Guards against a second click while a request is running.
            if (busy) return;
            busy = true;
            Describe();
            try
            {
                await VirtualDiskJobActions.DiscardAll(this);
            }
            catch (Exception ex)
            {
                if (!IsDisposed) AccessibleMessage.Show(this, ex.Message, Text);
            }
            finally
            {
                busy = false;
                // The refresh is skipped if the window was disposed during the await.
                if (!IsDisposed) RefreshJobs();
            }
        };
        clearFolders.Click += async (_, _) =>
        {
            // Busy is checked before the confirmation, so no dialog appears while a request is in
            // flight; any answer other than Yes sends nothing.
            if (busy || AccessibleMessage.Show(this,
                    "Remover do histórico os registros de operações de pastas já concluídas ou sem trabalho pendente?"
                    + "\r\n\r\nEssa limpeza retira somente os registros de progresso. Os registros necessários para retomar operações ainda pendentes permanecem.",
                    "Limpar histórico de pastas", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            busy = true;
            Describe();
            try
            {
                var response = await ServiceClient.SendAsync(new ControlRequest
                {
                    Command = "clear-folder-job-history"
                });
                // The service's message is shown whatever its code, unlike Command, which shows it
                // only on a non-zero code.
                if (!IsDisposed) AccessibleMessage.Show(this, response.Message, "Histórico de pastas");
            }
            catch (Exception ex)
            {
                if (!IsDisposed) AccessibleMessage.Show(this, ex.Message, Text);
            }
            finally
            {
                busy = false;
                if (!IsDisposed) RefreshJobs();
            }
        };
        list.SelectedIndexChanged += (_, _) => { if (!refreshingJobs) Describe(); };
        timer.Tick += (_, _) => RefreshJobs();
        // The first refresh runs before the timer starts, so the list is filled as soon as the
        // window appears.
        Shown += (_, _) => { RefreshJobs(); timer.Start(); list.Focus(); };
        FormClosed += (_, _) => timer.Stop();
    }

    private void RefreshJobs() => ApplyJobs(readJobs());

    private void ApplyJobs(IReadOnlyList<BackgroundJobStatus> jobs)
    {
        // Remembers the selection by Id, because a rebuild replaces the item objects.
        var selectedId = (list.SelectedItem as BackgroundJobStatus)?.Id;
        var existing = list.Items.Cast<BackgroundJobStatus>().ToList();
        // Same ids in the same order update in place; any addition, removal or reorder rebuilds.
        // For example, [A,B] to [A,B,C] or to [B,A] rebuilds, and [A,B] to [A,B] only copies
        // fields.
        if (!existing.Select(x => x.Id).SequenceEqual(jobs.Select(x => x.Id)))
        {
            refreshingJobs = true;
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (var job in jobs) list.Items.Add(job);
                var selected = -1;
                for (var i = 0; i < jobs.Count; i++)
                    if (jobs[i].Id == selectedId) { selected = i; break; }
                // Selects the remembered job if it is still listed, else the first. For example, B
                // selected in [A,B,C] becomes [A,C]: selected stays -1, so index 0 (A) is
                // selected. An empty list selects nothing.
                list.SelectedIndex = jobs.Count == 0 ? -1 : Math.Max(0, selected);
            }
            finally { list.EndUpdate(); refreshingJobs = false; }
        }
        else for (var i = 0; i < existing.Count; i++)
        {
            // Indexing jobs by i works because the id check above proved both lists have the same
            // length and order; keeping the same objects keeps SelectedItem valid.
            var updated = jobs[i];
            existing[i].Path = updated.Path;
            existing[i].Kind = updated.Kind;
            existing[i].UpdatedAt = updated.UpdatedAt;
            existing[i].State = updated.State;
            existing[i].Stage = updated.Stage;
            existing[i].Bytes = updated.Bytes;
            existing[i].OverallPercent = updated.OverallPercent;
            existing[i].TotalBytes = updated.TotalBytes;
            existing[i].Files = updated.Files;
            existing[i].TotalFiles = updated.TotalFiles;
            existing[i].Error = updated.Error;
        }
        Describe();
    }

    private void Describe()
    {
        var selected = list.SelectedItem as BackgroundJobStatus;
        // With no selection, vhd, done, failed and active all evaluate to false.
        var vhd = selected?.Kind.StartsWith("vhd", StringComparison.Ordinal) == true;
        var done = selected?.State == "Completed";
        var failed = selected?.State is "Failed" or "NeedsPassword" or "Warning";
        var active = selected?.Active == true;
        acknowledge.Visible = done;
        dismissError.Visible = failed;
        // Enter confirms a completed job, dismisses a failed vhd job, or retries a failed folder
        // job; otherwise Escape maps to the return button.
        AcceptButton = done ? acknowledge : failed ? (vhd ? dismissError : resume) : null;
        CancelButton = done ? acknowledge : failed ? dismissError : back;
        pause.Visible = active;
        pause.Text = vhd ? "Interromper operação" : "Pausar";
        pause.Enabled = !busy && active;
        // Only non-vhd jobs that are neither active nor completed can be continued, such as paused
        // or failed folder jobs.
        var resumable = selected is not null && !active && !done && !vhd;
        resume.Visible = resumable;
        resume.Text = failed ? "Repetir..." : "Continuar...";
        resume.Enabled = !busy && resumable;
        // Cancel-and-restore applies only to encrypt jobs that have neither completed nor failed.
        var restorable = selected is not null && selected.Kind == "encrypt" && !done && !failed;
        restore.Visible = restorable;
        restore.Enabled = !busy && restorable;
        // The hide button stays visible with no selection, so the window can still be sent to the
        // background when the list is empty.
        hide.Visible = selected is null || active || selected.State == "Paused";
        acknowledge.Enabled = !busy;
        dismissError.Enabled = !busy;
        // These two buttons depend on every listed item, not on the selection.
        discardAll.Enabled = !busy && list.Items.Cast<BackgroundJobStatus>()
            .Any(x => x.Kind is "vhd" or "vhd-space");
        clearFolders.Enabled = !busy && list.Items.Cast<BackgroundJobStatus>()
            .Any(x => x.Kind is "encrypt" or "decrypt" or "restore");
        if (selected is null)
        {
            detail.Text = "Nenhuma operação registrada.";
            bar.Value = 0;
            return;
        }
        // Marquee is used when an active job reports neither total bytes nor an overall percent,
        // so there is nothing to measure progress against.
        bar.Style = selected.Active && selected.TotalBytes == 0 && selected.OverallPercent is null
            ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
        bar.Value = selected.Percent;
        // Bytes are divided by 1048576 and formatted with one decimal in the current culture; for
        // example, 1572864 bytes shows as 1.5 MB.
        var text = $"{selected.Path}\r\n{selected.Stage}\r\nProgresso: {selected.Percent}%."
            + (vhd
                ? "\r\nUse Unidades virtuais para anexar, montar, retomar uma criação ou ejetar. A imagem permanece cadastrada."
                : $" Arquivos: {selected.Files} de {selected.TotalFiles}.\r\nDados: {selected.Bytes / 1048576.0:N1} de {selected.TotalBytes / 1048576.0:N1} MB.")
            + (selected.Error.Length > 0 ? $"\r\nDetalhe: {selected.Error}" : "");
        var itemOutcome = done
            ? "Operação concluída com sucesso. Pressione OK para fechar esta janela.\r\n"
            : vhd && failed
                ? "Operação não concluída. Confira o detalhe abaixo e use Unidades virtuais para repetir a ação. Cancelar fecha somente esta janela.\r\n"
                : failed
                    ? "Operação não concluída. Confira o erro abaixo. Repetir tenta retomar; Cancelar fecha somente esta janela, preservando os dados e o registro da operação.\r\n"
                    : "";
        text = itemOutcome + text;
        // Assigning only on change keeps the once-per-second refresh from resetting the box's
        // caret and scroll position.
        if (detail.Text != text) detail.Text = text;
    }

    private async Task Command(string command, bool passwordRequired)
    {
        if (list.SelectedItem is not BackgroundJobStatus selected) return;
        // Virtual-disk jobs accept only pause, which is sent as vhd-cancel with the job's FolderId
        // as the disk id; resume and cancel do nothing for them.
        if (selected.Kind.StartsWith("vhd", StringComparison.Ordinal))
        {
            if (command != "pause-job") return;
            busy = true;
            Describe();
            try
            {
                var response = await ServiceClient.SendAsync(new ControlRequest
                {
                    Command = "vhd-cancel",
                    VirtualDisk = new RalviTia.VirtualDisks.VirtualDiskRequest { Id = selected.FolderId }
                });
                if (!IsDisposed && response.Code != 0)
                    AccessibleMessage.Show(this, response.Message, Text);
            }
            catch (Exception ex)
            {
                if (!IsDisposed) AccessibleMessage.Show(this, ex.Message, Text);
            }
            finally
            {
                busy = false;
                if (!IsDisposed) RefreshJobs();
            }
            return;
        }
        // The password stays empty when the command does not need one.
        var password = "";
        if (passwordRequired)
        {
            using var dialog = new PasswordForm(command == "cancel-job" ? "Restaurar originais" : "Continuar operação",
                "Digite a senha mestra, a senha desta pasta ou a chave de recuperação.");
            // Dismissing the prompt returns before busy is set, so the buttons are never left
            // disabled.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            password = dialog.Password;
        }
        busy = true;
        Describe();
        try
        {
            // Folder commands go through CloudRiskRequests with this form as owner and target the
            // job by its Path.
            var response = await CloudRiskRequests.SendAsync(this, new ControlRequest
            {
                Command = command,
                Path = selected.Path,
                Password = password
            });
            // An error is shown only for a non-zero code; success is left to the next refresh to
            // show.
            if (!IsDisposed && response.Code != 0)
                AccessibleMessage.Show(this, response.Message, Text);
        }
        catch (Exception ex)
        {
            if (!IsDisposed) AccessibleMessage.Show(this, ex.Message, Text);
        }
        finally { busy = false; if (!IsDisposed) RefreshJobs(); }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not a child control, so it is disposed here explicitly.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
