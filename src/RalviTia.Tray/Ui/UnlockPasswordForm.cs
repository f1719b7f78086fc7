/*
 * Asks for the password that unlocks a folder, counts down to a deadline set by the caller, and
 * returns the chosen idle-lock minutes. The caller supplies the submit delegate that checks the
 * password. SendAsync passes it the password, the idle minutes and the form's lifetime token. The
 * response code decides whether the dialog closes as OK, stays open for another try, or closes as
 * Cancel. A one-second timer drives Tick, which refreshes the remaining time and closes the form
 * with TimedOut set once the deadline passes. Closing the form stops the timer and cancels any
 * submit still pending.
 */
using System.Windows.Forms;

namespace RalviTia.Tray;

/// <summary>
/// Senha para desbloquear uma pasta, com o prazo restante e o bloqueio por inatividade.
/// Uma senha errada mantém a janela aberta; o fim do prazo fecha com TimedOut.
/// </summary>
internal sealed class UnlockPasswordForm : AccessibleForm
{
    private readonly TextBox password = new() { UseSystemPasswordChar = true, AccessibleName = "Senha", Dock = DockStyle.Top };
    /// <summary>
    /// The range runs from 0 to 10080 minutes, which is seven days, with 5 as the default; zero
    /// turns the idle lock off.
    /// </summary>
    private readonly NumericUpDown idle = new() { Minimum = 0, Maximum = 10080, Value = 5, AccessibleName = "Bloquear após minutos sem atividade; zero desliga", Width = 120 };
    private readonly AccessibleLabel remaining = new() { AutoSize = true };
    private readonly AccessibleLabel status = new() { AutoSize = true, MaximumSize = new(560, 0) };
    private readonly Button ok = new() { Text = "Desbloquear", AutoSize = true };
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so Tick can update labels and call Close
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer clock = new() { Interval = 1000 };
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The deadline is absolute and is compared with the current UTC time on every tick, so a slow
    /// tick does not stretch it.
    /// </summary>
    private readonly DateTimeOffset expiresAt;
    private readonly Func<string, int, CancellationToken, Task<ControlResponse>> submit;
    /// <summary>
    /// Guards against a second submit while one is pending, for example if Enter is pressed again.
    /// </summary>
    private bool sending;

    /// <summary>
    /// Lets the caller tell an expired deadline from a user cancel, because both end with
    /// DialogResult.Cancel.
    /// </summary>
    public bool TimedOut { get; private set; }
    /// <summary>
    /// The cast does not lose anything, because the control has no decimal places and its maximum
    /// is 10080.
    /// </summary>
    public int IdleTimeoutMinutes => (int)idle.Value;

    public UnlockPasswordForm(string path, bool hasFolderPassword, DateTimeOffset expiresAt,
        Func<string, int, CancellationToken, Task<ControlResponse>> submit, bool passwordHotkeyRegistered, bool encrypted)
    {
        this.expiresAt = expiresAt;
        this.submit = submit;
        Text = "Pedido de senha - RalviTia";
        Width = 620; Height = 330;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        TopMost = true;
        var panel = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, Padding = new(14), ColumnCount = 1 };
        panel.Controls.Add(new AccessibleLabel
        {
            AutoSize = true, MaximumSize = new(570, 0),
            Text = path + "\r\n" + (hasFolderPassword ? "Digite a senha desta pasta ou a senha mestra" : "Digite a senha mestra")
                + (encrypted ? ", ou a chave de recuperação." : ".")
                + (passwordHotkeyRegistered ? " Ctrl+Alt+P traz esta janela de volta." : "")
        });
        panel.Controls.Add(password);
        var idleRow = new AccessibleFlowLayoutPanel { AutoSize = true, Margin = new(0, 10, 0, 0) };
        idleRow.Controls.Add(new AccessibleLabel { AutoSize = true, Text = "Bloquear após (minutos sem atividade, 0 desliga):", Margin = new(0, 6, 6, 0) });
        idleRow.Controls.Add(idle);
        panel.Controls.Add(idleRow);
        panel.Controls.Add(remaining);
        panel.Controls.Add(status);
        var buttons = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;
        // The OK button has no DialogResult, so pressing it or Enter only runs SendAsync, and the
        // form closes only when the response allows it.
        ok.Click += async (_, _) => await SendAsync();
        clock.Tick += (_, _) => Tick();
        // Tick runs once before the timer starts, so the remaining-time label is filled at once
        // and a deadline that has already passed closes the form straight away.
        Shown += (_, _) => { Tick(); clock.Start(); PresentPassword(); };
        FormClosed += (_, _) => { clock.Stop(); lifetime.Cancel(); };
    }

    /// <summary>
    /// This method is public so the owner can call it again to raise the window. Once the form is
    /// disposed, a call does nothing.
    /// </summary>
    public void PresentPassword()
    {
        if (IsDisposed) return;
        Activate();
        ForegroundHelper.TryBringToFront(this, true);
        password.Focus();
    }

    private void Tick()
    {
        // The remaining time is rounded up. For example, 4.2 seconds left is shown as "5
        // segundos".
        var left = expiresAt - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            TimedOut = true;
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }
        remaining.Text = $"Tempo restante: {Math.Ceiling(left.TotalSeconds)} segundos.";
    }

    private async Task SendAsync()
    {
        if (sending) return;
        // An empty password is never submitted. The form only asks for one and keeps focus in the
        // box.
        if (password.Text.Length == 0) { status.Text = "Digite a senha."; password.Focus(); return; }
        sending = true;
        ok.Enabled = false;
        status.Text = "Conferindo a senha...";
        try
        {
            // The lifetime token lets the pending check be cancelled when the window closes.
            var response = await submit(password.Text, IdleTimeoutMinutes, lifetime.Token);
            if (IsDisposed) return;
            // Code 0 unlocks and closes as OK. Code 2 keeps the form open with the message, and
            // the message is also spoken. Code 3 is treated like an expired deadline. Any other
            // code shows a warning and closes as Cancel.
            switch (response.Code)
            {
                case 0:
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                case 2:
                    status.Text = response.Message;
                    Notify(response.Message);
                    NativeSpeech.Speak(response.Message);
                    // Clearing the box after a wrong password means the next try starts empty.
                    password.Clear();
                    password.Focus();
                    break;
                case 3:
                    TimedOut = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                default:
                    AccessibleMessage.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
            }
        }
        catch (Exception ex) when (!lifetime.IsCancellationRequested)
        {
            // A failure to reach the service leaves the dialog open with the reason, so the user
            // can press OK again.
            status.Text = "Não foi possível falar com o serviço: " + ex.Message;
            Notify(status.Text);
        }
        catch (OperationCanceledException) { return; }
        finally
        {
            // The finally block resets the guard in every case. The button is re-enabled only if
            // the form still exists.
            sending = false;
            if (!IsDisposed) ok.Enabled = true;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { clock.Dispose(); lifetime.Dispose(); }
        base.Dispose(disposing);
    }
}
