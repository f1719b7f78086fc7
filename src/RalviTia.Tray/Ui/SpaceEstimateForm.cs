/*
 * Shows how much disk space protecting a folder needs in two modes: keeping every original, and
 * freeing each original after its encrypted copy is checked. The user then picks one of the two.
 * When the window is shown, and on each click of the refresh button, EstimateAsync runs the scan
 * and the free-space query off the UI thread and stores both results in full and economical.
 * Describe turns those results into the report text and the state of the Continue button. Ticking
 * or clearing the economy box only re-runs Describe on the stored results. Closing the form
 * cancels the lifetime token that the background work receives.
 */
using System.Windows.Forms;
using RalviTia.Crypto;

namespace RalviTia.Tray;

/// <summary>Espaço que a criptografia precisa, com e sem economia, antes de começar.</summary>
internal sealed class SpaceEstimateForm : AccessibleForm
{
    /// <summary>
    /// Starts checked, and the caller reads the final choice through EconomizeSpace after the
    /// dialog closes.
    /// </summary>
    private readonly WindowsCheckBox economy = new()
    {
        Text = "Economizar espaço: liberar cada original depois de conferir sua cópia criptografada", Checked = true
    };
    private readonly TextBox report = new()
    {
        Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, AccessibleName = "Estimativa de espaço"
    };
    /// <summary>
    /// Starts disabled and only Describe enables it, so the dialog can close with OK only when the
    /// chosen mode fits.
    /// </summary>
    private readonly Button proceed = new() { Text = "Continuar", AutoSize = true, DialogResult = DialogResult.OK, Enabled = false };
    /// <summary>
    /// Stays disabled until the first estimate ends, whether it succeeds or fails, because the
    /// finally block in EstimateAsync enables it.
    /// </summary>
    private readonly Button refresh = new() { Text = "Atualizar espaço livre", AutoSize = true, Enabled = false };
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds the result of the folder scan once it succeeds, so each later refresh reuses it and
    /// only asks for free space again.
    /// </summary>
    private TransferSource? source;
    /// <summary>
    /// Both are null while an estimate runs or after one fails, and Describe does nothing in that
    /// state.
    /// </summary>
    private TransferSpaceEstimate? full, economical;

    public bool EconomizeSpace => economy.Checked;

    public SpaceEstimateForm(string path)
    {
        Text = "Espaço para proteger a pasta";
        Width = 740; Height = 380;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        var panel = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, Padding = new(14), ColumnCount = 1, RowCount = 3 };
        panel.RowStyles.Add(new(SizeType.Percent, 100));
        panel.RowStyles.Add(new());
        panel.RowStyles.Add(new());
        report.Text = "Calculando o espaço necessário para " + path + "...";
        panel.Controls.Add(report);
        panel.Controls.Add(economy);
        var buttons = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(proceed);
        buttons.Controls.Add(refresh);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = proceed;
        CancelButton = cancel;
        economy.CheckedChanged += (_, _) => Describe();
        // The estimate starts on Shown, so the window is already visible during a long scan.
        Shown += async (_, _) => await EstimateAsync(path);
        refresh.Click += async (_, _) => await EstimateAsync(path);
        FormClosed += (_, _) => lifetime.Cancel();
    }

    // A primeira consulta percorre a pasta; Atualizar espaço livre consulta de novo só o disco.
    private async Task EstimateAsync(string path)
    {
        // Disabling both buttons stops a second click from starting a parallel estimate and stops
        // Continue from being accepted on old figures.
        refresh.Enabled = proceed.Enabled = false;
        // Clearing the old results means that toggling economy during the run cannot redraw
        // figures that are out of date.
        full = economical = null;
        try
        {
            var token = lifetime.Token;
            (full, economical) = await Task.Run(() =>
            {
                // The ??= operator scans only on the first pass. If the scan throws, source stays
                // null and the next refresh scans again.
                source ??= TransferSpace.Scan(path, null, token);
                long available = TransferSpace.Available(path);
                // Both estimates use the same free-space figure, so the two modes are compared
                // against one snapshot.
                return (TransferSpace.ForImport(source, available, false), TransferSpace.ForImport(source, available, true));
            }, token);
            // The form may have closed while the await was pending, and its controls must not be
            // touched after that.
            if (IsDisposed) return;
            Describe();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // On failure, the report explains the error and Continue stays disabled.
            report.Text = "Não foi possível calcular o espaço: " + ex.Message + "\r\nUse Atualizar espaço livre para consultar novamente.";
            Notify(report.Text);
        }
        finally { if (!IsDisposed) refresh.Enabled = true; }
    }

    private void Describe()
    {
        // Describe can be called by the checkbox before any estimate exists, and this check makes
        // that call do nothing.
        if (full is null || economical is null) return;
        var chosen = economy.Checked ? economical : full;
        report.Text = "Sem economia: " + full.Description + (full.Fits ? "" : " Espaço insuficiente.") + "\r\n\r\n"
            + "Com economia: " + economical.Description + (economical.Fits ? "" : " Espaço insuficiente.") + "\r\n\r\n"
            + (chosen.Fits ? "O espaço livre é suficiente para a opção escolhida." : "Libere espaço no disco ou escolha a economia de espaço.");
        // Example: if full does not fit but economical fits, clearing the economy box disables
        // Continue and changes the last report line.
        proceed.Enabled = chosen.Fits;
        Notify(chosen.Fits ? "Espaço suficiente." : "Espaço insuficiente para a opção escolhida.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) lifetime.Dispose();
        base.Dispose(disposing);
    }
}
