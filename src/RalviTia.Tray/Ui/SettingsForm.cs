/*
 * Edits panel, speech and security settings in tabs and applies them only when Save succeeds. The
 * constructor builds the pages, Fill copies the current values into the controls, and handlers
 * wire buttons to async methods. Saving, update checking and auto-start checking all set the busy
 * flag, so only one of them runs at a time. SaveAsync first sends a changed password timeout to
 * the service, then registers a changed tray hotkey, and only then writes the preferences file and
 * the speech options. A failure in an earlier step leaves the later ones undone.
 */
using System.Windows.Forms;
using FalaNativa;
using RalviTia.Updates;

namespace RalviTia.Tray;

/// <summary>
/// Configurações: Geral (início com o Windows), Segurança, Fala nativa, Ajuda guiada, Mensagens,
/// Atualizações e Atalhos. Salvar guarda tudo; Cancelar deixa tudo como estava.
/// </summary>
internal sealed class SettingsForm : AccessibleForm
{
    /// <summary>
    /// 48 choices: A to Z, 0 to 9 and F1 to F12. Keys values for letters and digits equal their
    /// character codes, so (Keys)'A' is Keys.A, value 65.
    /// </summary>
    private static readonly Keys[] HotkeyKeys = Enumerable.Range('A', 26).Select(c => (Keys)c)
        .Concat(Enumerable.Range('0', 10).Select(c => (Keys)c)).Concat(Enumerable.Range(0, 12).Select(i => Keys.F1 + i)).ToArray();
    private readonly UpdateController updates;
    private readonly Func<TrayHotkeySettings, bool, bool> changeTrayHotkey;
    private readonly IAutoStartController autoStart = new AutoStartController();
    /// <summary>
    /// Loaded once when the form opens, for Fill and for comparing the tray hotkey on save;
    /// SaveAsync loads a fresh copy to write.
    /// </summary>
    private readonly UserInterfacePreferences preferences = UserInterfacePreferences.Load();
    /// <summary>
    /// Baseline for SaveAsync: the service is asked to change the timeout only when the box differs
    /// from this value.
    /// </summary>
    private readonly int savedTimeout = AppSettings.Load().PasswordTimeoutSeconds;
    private readonly NumericUpDown timeout = new() { Minimum = AppSettings.MinimumPasswordTimeoutSeconds, Maximum = AppSettings.MaximumPasswordTimeoutSeconds, AccessibleName = "Prazo para digitar a senha, em segundos" };
    private readonly TextBox master = new() { UseSystemPasswordChar = true, AccessibleName = "Senha mestra, para alterar o prazo" };
    private readonly WindowsCheckBox speech = new() { Text = "Ligar a fala nativa" };
    private readonly ComboBox voice = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Voz" };
    private readonly NumericUpDown rate = new() { Minimum = -10, Maximum = 10, AccessibleName = "Velocidade da fala" };
    private readonly NumericUpDown pitch = new() { Minimum = -5, Maximum = 5, AccessibleName = "Tonalidade da fala" };
    private readonly WindowsCheckBox echo = new() { Text = "Falar cada palavra digitada" };
    private readonly Button testVoice = new() { Text = "Testar voz", AutoSize = true };
    // A prévia tem voz própria: a da fala nativa é interrompida enquanto um leitor de telas está ativo.
    private readonly SapiSpeechOutput voiceSample = new();
    private readonly WindowsCheckBox help = new() { Text = "Ligar a ajuda guiada" };
    private readonly NumericUpDown delay = new() { Minimum = 100, Maximum = 5000, Increment = 50, AccessibleName = "Espera da ajuda guiada, em milissegundos" };
    private readonly WindowsCheckBox protectConfirmation = new() { Text = "Confirmar antes de proteger uma pasta" };
    private readonly WindowsCheckBox unprotectConfirmation = new() { Text = "Confirmar antes de desproteger uma pasta" };
    private readonly ComboBox frequency = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Procurar atualizações" };
    private readonly TextBox updateStatus = new() { Multiline = true, ReadOnly = true, Height = 90, AccessibleName = "Estado das atualizações" };
    private readonly Button checkNow = new() { Text = "Procurar atualizações", AutoSize = true };
    private readonly Button install = new() { Text = "Baixar e instalar atualização", AutoSize = true, Enabled = false };
    private readonly Button cancelUpdate = new() { Text = "Cancelar consulta ou download", AutoSize = true, Enabled = false };
    private readonly WindowsCheckBox control = new() { Text = "Ctrl" }, alt = new() { Text = "Alt" }, shift = new() { Text = "Shift" }, windows = new() { Text = "Windows" };
    private readonly ComboBox key = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Tecla do atalho da bandeja" };
    private readonly Button defaultHotkey = new() { Text = "Restaurar atalho padrão", AutoSize = true };
    private readonly WindowsCheckBox startWithWindows = new() { Text = "Iniciar junto com o Windows" };
    private readonly TextBox startupStatus = new() { Multiline = true, ReadOnly = true, Height = 130, ScrollBars = ScrollBars.Vertical, AccessibleName = "Estado do início automático" };
    private readonly Button verify = new() { Text = "Verificar auto-início", AutoSize = true };
    private readonly Button repair = new() { Text = "Corrigir auto-início", AutoSize = true, Enabled = false };
    private readonly Button ok = new() { Text = "Salvar", AutoSize = true };
    /// <summary>
    /// Set while SaveAsync, CheckUpdatesAsync or AutoStartAsync runs. Each of them returns at once
    /// if it is already set, and InstallUpdateAsync also declines to start while it is set.
    /// </summary>
    private bool busy;

    public SettingsForm(UpdateController updates, Func<TrayHotkeySettings, bool, bool> changeTrayHotkey)
    {
        this.updates = updates;
        this.changeTrayHotkey = changeTrayHotkey;
        Text = "Configurações - RalviTia";
        Width = 720; Height = 560; MinimumSize = new(620, 480);
        StartPosition = FormStartPosition.CenterParent;
        var tabs = new TabControl { Dock = DockStyle.Fill, AccessibleName = "Guias de configuração" };
        tabs.TabPages.Add(Page("Geral", startWithWindows, Buttons(verify, repair), startupStatus));
        tabs.TabPages.Add(Page("Segurança",
            Row("Prazo para digitar a senha (5 a 90 segundos):", timeout), Row("Senha mestra (só para alterar o prazo):", master)));
        tabs.TabPages.Add(Page("Fala nativa", speech, Row("Voz:", voice), Row("Velocidade:", rate), Row("Tonalidade:", pitch), echo, testVoice));
        tabs.TabPages.Add(Page("Ajuda guiada", help, Row("Espera antes da dica (milissegundos):", delay)));
        tabs.TabPages.Add(Page("Mensagens", new AccessibleLabel { AutoSize = true, Text = "Confirmações dispensadas com \"Não exibir novamente\" voltam a aparecer quando marcadas." },
            protectConfirmation, unprotectConfirmation));
        tabs.TabPages.Add(Page("Atualizações", Row("Procurar atualizações:", frequency), Buttons(checkNow, install, cancelUpdate), updateStatus));
        tabs.TabPages.Add(Page("Atalhos", new AccessibleLabel { AutoSize = true, Text = "Atalho que mostra ou oculta o painel (inclua Alt ou Ctrl e uma tecla):" },
            Buttons(control, alt, shift, windows), Row("Tecla:", key), defaultHotkey));
        var buttons = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Padding = new(8) };
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        Controls.Add(tabs);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;
        Fill();
        ok.Click += async (_, _) => await SaveAsync();
        checkNow.Click += async (_, _) => await CheckUpdatesAsync();
        install.Click += async (_, _) => await InstallUpdateAsync();
        // The message appears only while a download has a percentage. A running check is canceled
        // too, and CheckUpdatesAsync reports that itself.
        cancelUpdate.Click += (_, _) => { if (updates.DownloadPercent is not null) updateStatus.Text = "Download cancelado."; updates.Cancel(); };
        updates.Changed += ShowDownload;
        // Unsubscribes so the controller no longer calls into the closed form, and releases the
        // preview voice.
        FormClosed += (_, _) => { updates.Changed -= ShowDownload; voiceSample.Dispose(); };
        // The preview uses the values on screen, whether saved or not; the default entry has an
        // empty id.
        testVoice.Click += (_, _) => voiceSample.Speak("Esta é a voz da fala nativa do RalviTia.",
            (voice.SelectedItem as SpeechVoice)?.Id ?? "", (int)rate.Value, (int)pitch.Value, true);
        verify.Click += async (_, _) => await AutoStartAsync(repairing: false);
        repair.Click += async (_, _) => await AutoStartAsync(repairing: true);
        defaultHotkey.Click += (_, _) => ShowHotkey(TrayHotkeySettings.Default);
    }

    /// <summary>
    /// Reports only the busy flag, so an update download started here does not count.
    /// </summary>
    public bool IsBusyForMaintenance() => busy;

    private static TabPage Page(string title, params Control[] controls)
    {
        var page = new TabPage(title) { AccessibleName = title };
        var panel = new AccessibleFlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(10) };
        foreach (var control in controls)
        {
            // Multiline status boxes are widened to 620 pixels to fit the page.
            if (control is TextBox { Multiline: true } box) box.Width = 620;
            panel.Controls.Add(control);
        }
        page.Controls.Add(panel);
        return page;
    }

    private static Control Row(string caption, Control field)
    {
        var row = new AccessibleFlowLayoutPanel { AutoSize = true };
        row.Controls.Add(new AccessibleLabel { AutoSize = true, Text = caption, Margin = new(3, 7, 6, 3) });
        // Only combo and text boxes get the fixed width; numeric fields and other controls keep
        // their own.
        if (field is ComboBox or TextBox) field.Width = 280;
        row.Controls.Add(field);
        return row;
    }

    private static Control Buttons(params Control[] controls)
    {
        var row = new AccessibleFlowLayoutPanel { AutoSize = true };
        row.Controls.AddRange(controls);
        return row;
    }

    private void Fill()
    {
        timeout.Value = savedTimeout;
        var options = NativeSpeech.Options;
        speech.Checked = options.Enabled;
        voice.Items.Add(new SpeechVoice { Id = "", Name = "Voz padrão do Windows" });
        foreach (var item in NativeSpeech.Controller?.Output.Voices() ?? []) voice.Items.Add(item);
        // Selects the saved voice when it is still listed; otherwise, as when that voice was
        // removed, it selects the first entry, the Windows default.
        voice.SelectedItem = voice.Items.Cast<SpeechVoice>().FirstOrDefault(v => v.Id == options.Voice) ?? voice.Items[0];
        rate.Value = options.Rate;
        pitch.Value = options.Pitch;
        echo.Checked = options.EchoWords;
        help.Checked = NativeSpeech.HelpOptions.Enabled;
        // NumericUpDown throws when Value falls outside Minimum and Maximum, so a stored delay
        // such as 50 shows as 100.
        delay.Value = Math.Clamp(NativeSpeech.HelpOptions.DelayMilliseconds, 100, 5000);
        protectConfirmation.Checked = preferences.ShowProtectConfirmation;
        unprotectConfirmation.Checked = preferences.ShowUnprotectConfirmation;
        frequency.Items.AddRange(["Somente pelo botão Procurar atualizações", "Ao iniciar o programa", "Diariamente", "Semanalmente", "Mensalmente"]);
        // The item order must match UpdateFrequency's numeric values: the index is cast to the
        // enum here and back again when saving.
        frequency.SelectedIndex = (int)preferences.UpdateFrequency;
        // Shows the last check in short local date and time, plus the pending version as
        // major.minor.build when one is known.
        updateStatus.Text = (preferences.LastUpdateCheck is { } last ? "Última procura: " + last.ToLocalTime().ToString("g") + "." : "Nenhuma procura registrada.")
            + (updates.Pending is { } pending ? $" Versão {pending.Version.ToString(3)} disponível." : "");
        install.Enabled = updates.Pending is not null;
        foreach (var item in HotkeyKeys) key.Items.Add(item);
        ShowHotkey(preferences.TrayHotkey);
        startWithWindows.Checked = preferences.StartWithWindows;
        startupStatus.Text = "Use Verificar auto-início para conferir o serviço e a abertura do painel.";
    }

    /// <summary>
    /// Modifier bits map as Alt 1, Ctrl 2, Shift 4 and Windows 8, so Modifiers 3 ticks Ctrl and
    /// Alt. A key outside HotkeyKeys yields Keys.None, which is not in the list.
    /// </summary>
    private void ShowHotkey(TrayHotkeySettings hotkey)
    {
        (control.Checked, alt.Checked, shift.Checked, windows.Checked) = ((hotkey.Modifiers & 2) != 0, (hotkey.Modifiers & 1) != 0, (hotkey.Modifiers & 4) != 0, (hotkey.Modifiers & 8) != 0);
        key.SelectedItem = HotkeyKeys.FirstOrDefault(k => (uint)k == hotkey.Key);
    }

    /// <summary>
    /// Inverse of ShowHotkey: Ctrl+Alt with F5 chosen gives Modifiers 3 and Key (uint)Keys.F5; with
    /// no key chosen, Key is 0.
    /// </summary>
    private TrayHotkeySettings SelectedHotkey() => new()
    {
        Modifiers = (control.Checked ? 2u : 0) | (alt.Checked ? 1u : 0) | (shift.Checked ? 4u : 0) | (windows.Checked ? 8u : 0),
        Key = key.SelectedItem is Keys chosen ? (uint)chosen : 0
    };

    private async Task SaveAsync()
    {
        // Ignores Enter or a second click while any busy operation runs.
        if (busy) return;
        var hotkey = SelectedHotkey();
        // Checked before anything is sent or saved, so an invalid hotkey changes nothing.
        if (!hotkey.Valid)
        {
            AccessibleMessage.Show(this, "Inclua Alt ou Ctrl e escolha uma letra, número ou tecla de F1 a F12 para o atalho da bandeja.", Text);
            return;
        }
        busy = true;
        ok.Enabled = false;
        try
        {
            // The timeout is kept by the service and needs the master password. A nonzero code
            // keeps the dialog open on the password box. A change the service accepted stays in
            // effect even if a later step returns.
            if ((int)timeout.Value != savedTimeout)
            {
                var response = await ServiceClient.SendAsync(new ControlRequest
                {
                    Command = "save-settings", Password = master.Text, PasswordTimeoutSeconds = (int)timeout.Value
                });
                if (response.Code != 0)
                {
                    AccessibleMessage.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    master.Focus();
                    return;
                }
            }
            var current = preferences.TrayHotkey;
            // Registers the new hotkey only when it differs, passing save false because the
            // preferences are written below. If registration fails, nothing else is saved.
            if ((hotkey.Modifiers != current.Modifiers || hotkey.Key != current.Key) && !changeTrayHotkey(hotkey, false))
            {
                AccessibleMessage.Show(this, $"O atalho {hotkey} não pôde ser registrado; outro programa pode estar usando. Escolha outro.", Text);
                key.Focus();
                return;
            }
            // Starts from the file's current contents rather than the copy loaded at open, so
            // fields this form does not edit keep any newer values.
            var saved = UserInterfacePreferences.Load();
            saved.ShowProtectConfirmation = protectConfirmation.Checked;
            saved.ShowUnprotectConfirmation = unprotectConfirmation.Checked;
            saved.UpdateFrequency = (UpdateFrequency)frequency.SelectedIndex;
            saved.TrayHotkey = hotkey;
            saved.StartWithWindows = startWithWindows.Checked;
            saved.Save();
            // Speech options are applied only after the file is saved, so a failure above leaves
            // them unchanged.
            NativeSpeech.Apply(speech.Checked, (voice.SelectedItem as SpeechVoice)?.Id ?? "", (int)rate.Value, (int)pitch.Value, echo.Checked, help.Checked, (int)delay.Value);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException or OperationCanceledException)
        {
            // Only I/O, access, timeout and cancellation failures are reported here; the dialog
            // stays open for another try.
            AccessibleMessage.Show(this, "Não foi possível salvar: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            busy = false;
            // The form may have been closed during the await, so controls are touched only while
            // it still exists.
            if (!IsDisposed) ok.Enabled = true;
        }
    }

    private void ShowDownload()
    {
        // Skips a disposed form. Otherwise it mirrors the controller's cancel state and, only
        // during a download, its percentage.
        if (IsDisposed) return;
        cancelUpdate.Enabled = updates.CanCancel;
        if (updates.DownloadPercent is int percent) updateStatus.Text = $"Baixando e conferindo o instalador: {percent}%.";
    }

    private async Task CheckUpdatesAsync()
    {
        // Also refuses while the controller itself is busy, as during a download started earlier.
        if (busy || updates.Busy) return;
        busy = true;
        checkNow.Enabled = false;
        // Cancel stays enabled for the query; updates.Cancel then ends it with
        // OperationCanceledException, which is reported below as canceled.
        cancelUpdate.Enabled = true;
        updateStatus.Text = "Procurando atualizações...";
        try
        {
            var found = await updates.CheckNowAsync();
            updateStatus.Text = found is null ? "O RalviTia está atualizado." : $"Versão {found.Version.ToString(3)} disponível" + (found.Mandatory ? " (obrigatória)." : ".");
            install.Enabled = found is not null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or OperationCanceledException)
        {
            updateStatus.Text = ex is OperationCanceledException ? "Consulta cancelada." : "Não foi possível procurar atualizações: " + ex.Message;
        }
        finally
        {
            busy = false;
            // Notify announces the final status text, whether an update was found, none was
            // needed, the check failed or it was canceled.
            if (!IsDisposed) { checkNow.Enabled = true; cancelUpdate.Enabled = false; Notify(updateStatus.Text); }
        }
    }

    // O download continua se a janela for fechada; ela não fica ocupada enquanto ele dura.
    private async Task InstallUpdateAsync()
    {
        // Returns unless an update is pending, and binds that update to candidate for the call.
        if (busy || updates.Busy || updates.Pending is not { } candidate) return;
        install.Enabled = false;
        updateStatus.Text = "Baixando e conferindo o instalador...";
        try
        {
            await updates.InstallAsync(candidate);
            if (!IsDisposed) updateStatus.Text = "O instalador foi encerrado.";
        }
        catch (Exception ex)
        {
            // A failure after the form closed is dropped; otherwise the button is enabled again
            // for a retry.
            if (IsDisposed) return;
            updateStatus.Text = ex is OperationCanceledException ? "Download cancelado." : "A atualização não foi instalada: " + ex.Message;
            install.Enabled = true;
        }
        if (!IsDisposed) Notify(updateStatus.Text);
    }

    private async Task AutoStartAsync(bool repairing)
    {
        if (busy) return;
        busy = true;
        verify.Enabled = repair.Enabled = false;
        startupStatus.Text = repairing ? "Corrigindo o auto-início..." : "Verificando o auto-início...";
        try
        {
            // The token is None, so a verify or repair runs to the end even if the form closes;
            // the result is then discarded.
            var check = repairing ? await autoStart.RepairAsync(CancellationToken.None) : await autoStart.VerifyAsync(CancellationToken.None);
            if (IsDisposed) return;
            startupStatus.Text = check.Message;
            // Repair stays enabled only when the check reports something it can repair; after an
            // exception it stays disabled.
            repair.Enabled = check.CanRepair;
            Notify(check.Message);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            startupStatus.Text = (repairing ? "Não foi possível corrigir o auto-início: " : "Não foi possível verificar o auto-início: ") + ex.Message;
            Notify(startupStatus.Text);
        }
        finally
        {
            busy = false;
            if (!IsDisposed) verify.Enabled = true;
        }
    }
}
