/*
 * Runs the app's main window and tray icon, and hands every folder and disk operation to a
 * background service through request objects. Three timers drive it: one polls per-session unlock
 * request files, one refreshes the folder list, and one checks for updates. An elevated helper
 * executable is used to set up the master password and to recover a folder when the service cannot
 * be reached. The flags operationBusy, checkingRequest, preparingProtection and
 * activePasswordDialog block the timers, the update controller and each other, and SetBusy is the
 * only method that sets operationBusy. Closing or minimizing only hides the window. The process
 * ends after the master password is accepted or a per-process named event is signaled.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using RalviTia.Crypto;
using RalviTia.VirtualDisks;
using WForms = System.Windows.Forms;

namespace RalviTia.Tray;

internal sealed partial class MainForm : AccessibleForm
{
    /// <summary>
    /// Named auto-reset event that a background thread blocks on. Signaling it exits the app
    /// without asking for a password.
    /// </summary>
    private readonly EventWaitHandle exitEvent;
    private readonly bool startHidden;
    /// <summary>
    /// Set just before Application.Exit. OnFormClosing and OnResize check it so that an authorized
    /// close goes through instead of being turned into a hide.
    /// </summary>
    private bool authorizedExit;
    /// <summary>
    /// Guards against reentry into the unlock-request poll, because the async timer tick can still
    /// be awaiting a dialog when the next tick fires.
    /// </summary>
    private bool checkingRequest;
    /// <summary>
    /// Changed only through SetBusy. While true, the refresh, request poll and update gates all
    /// stand down.
    /// </summary>
    private bool operationBusy;
    /// <summary>
    /// Non-null only while an unlock password dialog is open. It blocks updates and lets the
    /// password hotkey bring that dialog back to the front.
    /// </summary>
    private UnlockPasswordForm? activePasswordDialog;
    private bool passwordHotkeyRegistered;
    private readonly TrayHotkeyRegistration trayHotkey;
    /// <summary>
    /// Optional activation channel. The Shown handler starts listening on it, with ShowFromTray as
    /// the callback.
    /// </summary>
    private readonly InstanceActivation? activation;
    /// <summary>
    /// Set by ShowFromTray. It overrides a hidden start, so the window is shown and the protection
    /// preparation runs anyway.
    /// </summary>
    private bool activationRequested;
    /// <summary>
    /// False until the first Shown event. Before that, minimizing does not hide to tray and
    /// ShowFromTray does not start preparation.
    /// </summary>
    private bool windowShown;
    /// <summary>
    /// Reentry guard for EnsureProtectionReadyAsync. A second caller gets false right away instead
    /// of opening a second prompt.
    /// </summary>
    private bool preparingProtection;
    /// <summary>
    /// Records that the one-time preparation prompt was offered in this run. Later calls that do
    /// not force the prompt return false without asking again.
    /// </summary>
    private bool preparationOffered;
    /// <summary>
    /// Prevents HideToTray from running again while it is already hiding the window.
    /// </summary>
    private bool hidingToTray;
    private JobProgressForm? progressWindow;
    private bool jobsPrimed;
    private readonly RalviTia.Updates.UpdateController updates;
    /// <summary>
    /// Local copy of updates.Installing. The Changed handler compares against it to detect real
    /// transitions.
    /// </summary>
    private bool installingUpdate;

    private readonly WForms.TextBox txtPath = new();
    private readonly WForms.Button btnBrowse = new();
    private readonly WForms.Button btnProtect = new();
    private readonly ProtectedFolderList lstProtected = new();
    private readonly WForms.Button btnUnlock = new();
    private readonly WForms.Button btnRelock = new();
    private readonly WForms.Button btnUnprotect = new();
    private readonly WForms.Button btnRemoveFolder = new();
    private readonly WForms.Button btnAlias = new();
    private readonly WForms.Button btnCompleteRestore = new();
    private readonly WForms.Button btnAbout = new();
    private readonly WForms.Button btnSettings = new();
    private readonly WForms.Button btnHide = new();
    private readonly WForms.Button btnVirtualDisks = new();
    private readonly AccessibleLabel lblStatus = new();
    private readonly WForms.NotifyIcon trayIcon = new();
    /// <summary>
    /// Polls for unlock request files once per second.
    /// </summary>
    private readonly WForms.Timer requestTimer = new() { Interval = 1000 };
    /// <summary>
    /// Reloads the folder list every five seconds, but only when no dialog or operation is in the
    /// way.
    /// </summary>
    private readonly WForms.Timer refreshTimer = new() { Interval = 5000 };
    /// <summary>
    /// Request IDs already handled or skipped. The shown code never clears it, so each ID is acted
    /// on at most once per process.
    /// </summary>
    private readonly HashSet<string> seenRequests = new();
    private readonly WForms.Timer jobsTimer = new() { Interval = 1000 };
    private readonly Dictionary<string, string> jobStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Runs an update check every minute. It is started only at the end of the Shown handler.
    /// </summary>
    private readonly WForms.Timer updateTimer = new() { Interval = 60000 };

    /// <summary>
    /// The hotkey and update callbacks are wired here, but the hotkey is registered later in
    /// OnHandleCreated, once a window handle exists.
    /// </summary>
    public MainForm(bool startHidden = false, InstanceActivation? activation = null)
    {
        this.startHidden = startHidden;
        this.activation = activation;
        // Handle is read only when the callbacks run, which is after the handle has been created.
        trayHotkey = new(
            (id, value) => ForegroundHelper.RegisterTrayHotkey(Handle, id, value),
            id => ForegroundHelper.UnregisterTrayHotkey(Handle, id));
        // Two predicates go to the update controller. The first only rules out busy states and a
        // settings form that is in maintenance. CanAutoUpdate is the stricter one.
        updates = new(
            () => !operationBusy && !checkingRequest && !preparingProtection && activePasswordDialog == null
                && !WForms.Application.OpenForms.OfType<SettingsForm>().Any(settings => settings.IsBusyForMaintenance()),
            CanAutoUpdate);
        // The tray text is refreshed on every change. The busy state and the progress window are
        // switched only when Installing actually flips, so repeated notices do not lock or unlock
        // the UI again.
        updates.Changed += () =>
        {
            if (IsDisposed) return;
            ShowTrayText();
            if (updates.Installing == installingUpdate) return;
            installingUpdate = updates.Installing;
            // The progress window is disabled while the installer runs and enabled again when it
            // ends.
            if (progressWindow is { IsDisposed: false })
                progressWindow.Enabled = !installingUpdate;
            SetBusy(installingUpdate, installingUpdate
                ? "Instalador aberto. Aguardando a parada segura para atualizar..."
                : "O instalador foi encerrado.");
        };
        // Each update notice is delivered three ways: a balloon tip, the in-app notification and
        // speech.
        updates.Notice += message =>
        {
            trayIcon.ShowBalloonTip(8000, "Atualização do RalviTia", message, WForms.ToolTipIcon.Info);
            Notify(message);
            NativeSpeech.Speak(message);
        };
        NativeSpeech.Attach(this);
        Text = "RalviTia";
        Width = 980;
        Height = 760;
        StartPosition = WForms.FormStartPosition.CenterScreen;
        MinimumSize = new(780, 620);
        AccessibleName = "RalviTia";
        // The name includes this process ID, so a signal reaches only this instance. AutoReset
        // lets exactly one waiter through per signal.
        exitEvent = new(false, EventResetMode.AutoReset, $"Local\\RalviTiaWinFsp.Exit.{Environment.ProcessId}");
        BuildUi();
        BuildTray();
        // The list is filled once before the timers start, so the first screen is not empty.
        ReloadFolders();
        requestTimer.Tick += async (_, _) => await CheckUnlockRequestAsync();
        // Skipped while hidden, busy or behind a modal dialog, so the list is not rebuilt under an
        // open dialog.
        refreshTimer.Tick += (_, _) => { if (Visible && !checkingRequest && !operationBusy && !ContainsFocusInDialog()) ReloadFolders(); };
        requestTimer.Start();
        refreshTimer.Start();
        jobsTimer.Tick += (_, _) => RefreshJobsTray();
        jobsTimer.Start();
        // The due check is skipped while a modal dialog is open, but a required install is still
        // attempted on every tick.
        updateTimer.Tick += async (_, _) =>
        {
            if (!ContainsFocusInDialog()) await updates.CheckDueAsync(false);
            await updates.InstallRequiredAsync(this);
        };
        // The order matters. The window is shown first when wanted, the master password is set up,
        // then protection is prepared, and only after that is the window hidden and the update
        // timer started.
        Shown += async (_, _) =>
        {
            windowShown = true;
            // Not awaited. The method swallows its own errors, so a missing service does not stop
            // startup.
            ResumeTrayAsync();
            activation?.Listen(this, ShowFromTray);
            // The window is presented before the master-password setup, so the elevation flow has
            // a visible owner.
            if (!startHidden || activationRequested) PresentInterface();
            NativeSpeech.Startup(prompt: true);
            var configured = await EnsureMasterConfiguredAsync();
            if (configured)
            {
                // A hidden start with no activation request skips preparation. ShowFromTray offers
                // it later.
                if (!startHidden || activationRequested) await EnsureProtectionReadyAsync();
            }

            // The window stays hidden only when the master password exists. Otherwise it is shown
            // so the user sees the unconfigured status.
            if (startHidden && !activationRequested && configured)
            {
                Hide();
                ShowInTaskbar = false;
            }
            else PresentInterface();
            // The unregistered-hotkey warning is shown only when the window is visible to show it.
            if (!trayHotkey.Registered && Visible)
                Notify($"O atalho {trayHotkey.Current} não pôde ser registrado. Altere-o em Configurações, Atalhos. Use o ícone da bandeja para abrir o painel.");
            updateTimer.Start();
            // The first check after startup passes true. The timer and the settings save pass
            // false.
            await updates.CheckDueAsync(true);
            await updates.InstallRequiredAsync(this);
        };
        // The thread blocks on the exit event, then marshals back to the UI thread. authorizedExit
        // is set first so OnFormClosing lets the close through.
        _ = Task.Run(() =>
        {
            exitEvent.WaitOne();
            BeginInvoke(() => { authorizedExit = true; trayIcon.Visible = false; WForms.Application.Exit(); });
        });
    }

    /// <summary>
    /// Builds a single-column table. Controls are added in order, so their rows follow that order:
    /// header, hint, path row, protect button, caption, list panel, actions, bottom bar, status.
    /// </summary>
    private void BuildUi()
    {
        var root = new AccessibleTableLayoutPanel
        {
            Dock = WForms.DockStyle.Fill,
            Padding = new(20),
            ColumnCount = 1,
            RowCount = 9,
            AutoSize = false,
            AutoScroll = true
        };
        root.ColumnStyles.Add(new WForms.ColumnStyle(WForms.SizeType.Percent, 100));
        // Row 5 is the list panel and takes all leftover height. Every other row is sized to its
        // content.
        for (var i = 0; i < 9; i++) root.RowStyles.Add(new WForms.RowStyle(i == 5 ? WForms.SizeType.Percent : WForms.SizeType.AutoSize, i == 5 ? 100 : 0));

        root.Controls.Add(AppAppearance.Header("RalviTia", "Pastas e unidades virtuais, com senha e acessibilidade. Versão 3.9.4."));
        root.Controls.Add(new AccessibleLabel
        {
            AutoSize = true,
            Text = "Escolha uma pasta ou digite o caminho completo. A proteção alcança todos os arquivos e subpastas.\r\nSe precisar de orientações, pressione F4 para ligar a ajuda guiada."
        });

        var pathRow = new AccessibleTableLayoutPanel
        {
            Dock = WForms.DockStyle.Top,
            ColumnCount = 2,
            AutoSize = true,
            Margin = new(0, 10, 0, 4)
        };
        pathRow.ColumnStyles.Add(new WForms.ColumnStyle(WForms.SizeType.Percent, 100));
        pathRow.ColumnStyles.Add(new WForms.ColumnStyle(WForms.SizeType.AutoSize));
        txtPath.Dock = WForms.DockStyle.Fill;
        txtPath.AccessibleName = "Caminho da pasta";
        txtPath.PlaceholderText = @"Ex.: C:\Meus Arquivos\Privado";
        pathRow.Controls.Add(txtPath, 0, 0);
        btnBrowse.Text = "Escolher pasta...";
        btnBrowse.AutoSize = true;
        btnBrowse.Click += (_, _) => BrowseFolder();
        pathRow.Controls.Add(btnBrowse, 1, 0);
        root.Controls.Add(pathRow);

        btnProtect.Text = "Proteger pasta";
        btnProtect.AutoSize = true;
        btnProtect.Click += async (_, _) => await ProtectAsync();
        // The buttons added further down get their emphasis here, before they are added.
        AppAppearance.Emphasize(btnProtect, ButtonEmphasis.Primary);
        AppAppearance.Emphasize(btnUnlock, ButtonEmphasis.Positive);
        AppAppearance.Emphasize(btnUnprotect, ButtonEmphasis.Caution);
        AppAppearance.Emphasize(btnRemoveFolder, ButtonEmphasis.Caution);
        root.Controls.Add(btnProtect);

        root.Controls.Add(new AccessibleLabel { AutoSize = true, Text = "Pastas protegidas:", Margin = new(0, 14, 0, 3) });
        lstProtected.Dock = WForms.DockStyle.Fill;
        lstProtected.MinimumSize = new(0, 90);
        lstProtected.AccessibleName = "Lista de pastas protegidas";
        lstProtected.SelectedFolderChanged += (_, _) => UpdateButtons();
        lstProtected.DoubleClick += async (_, _) => await UnlockSelectedAsync();
        // Read by screen readers. It announces the alias shortcut handled in ProcessCmdKey and the
        // two-second delay before the full path appears.
        lstProtected.AccessibleDescription = "Control mais Shift mais A define um apelido. Aguarde dois segundos no item para consultar o caminho completo.";

        var listPanel = new AccessibleTableLayoutPanel { Dock = WForms.DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        listPanel.RowStyles.Add(new WForms.RowStyle(WForms.SizeType.Percent, 100));
        listPanel.RowStyles.Add(new WForms.RowStyle(WForms.SizeType.AutoSize));
        listPanel.RowStyles.Add(new WForms.RowStyle(WForms.SizeType.AutoSize));
        listPanel.Controls.Add(lstProtected);
        listPanel.Controls.Add(new AccessibleLabel { Text = "Caminho completo (após 2 segundos):", AutoSize = true });
        // The presenter is given the list, a lookup from index to path, an accessible name, and a
        // flag that reports when the list is refreshing.
        var fullPath = new ListPathPresenter(
            this, lstProtected, index => lstProtected.PathAt(index),
            "Caminho completo da pasta selecionada", () => lstProtected.Refreshing);
        listPanel.Controls.Add(fullPath.FullPath);
        root.Controls.Add(listPanel);

        var actions = new AccessibleFlowLayoutPanel
        {
            Dock = WForms.DockStyle.Top,
            AutoSize = true,
            FlowDirection = WForms.FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new(0, 8, 0, 0)
        };
        btnUnlock.Text = "Desbloquear";
        btnUnlock.AutoSize = true;
        btnUnlock.Click += async (_, _) => await UnlockSelectedAsync();
        actions.Controls.Add(btnUnlock);
        btnRelock.Text = "Bloquear agora";
        btnRelock.AutoSize = true;
        btnRelock.Click += async (_, _) => await RelockSelectedAsync();
        actions.Controls.Add(btnRelock);
        btnUnprotect.Text = "Desproteger definitivamente";
        btnUnprotect.AutoSize = true;
        btnUnprotect.Click += async (_, _) => await UnprotectSelectedAsync();
        actions.Controls.Add(btnUnprotect);
        btnRemoveFolder.Text = "Remover cadastro sem restaurar...";
        btnRemoveFolder.AutoSize = true;
        btnRemoveFolder.Click += async (_, _) => await RemoveFolderRegistrationAsync();
        actions.Controls.Add(btnRemoveFolder);
        btnAlias.Text = "Definir apelido...";
        btnAlias.AutoSize = true;
        btnAlias.Click += (_, _) => EditFolderAlias();
        actions.Controls.Add(btnAlias);
        btnCompleteRestore.Text = "Concluir restauração conferida...";
        btnCompleteRestore.AutoSize = true;
        btnCompleteRestore.Click += async (_, _) => await CompleteRestoreAsync();
        actions.Controls.Add(btnCompleteRestore);
        root.Controls.Add(actions);

        var bottom = new AccessibleFlowLayoutPanel
        {
            Dock = WForms.DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Margin = new(0, 10, 0, 0)
        };
        // Local button, not included in SetBusy, so progress can still be opened during an
        // operation.
        var btnJobs = new WForms.Button { Text = "Progresso das operações...", AutoSize = true };
        btnJobs.Click += (_, _) => ShowJobs();
        bottom.Controls.Add(btnJobs);
        btnVirtualDisks.Text = "Unidades virtuais (VHD/VHDX)...";
        btnVirtualDisks.AutoSize = true;
        btnVirtualDisks.Click += async (_, _) => await ShowVirtualDisks();
        bottom.Controls.Add(btnVirtualDisks);
        btnSettings.Text = "Configurações";
        btnSettings.AutoSize = true;
        btnSettings.Click += (_, _) => ShowSettings();
        bottom.Controls.Add(btnSettings);
        btnAbout.Text = "Sobre";
        btnAbout.AutoSize = true;
        btnAbout.Click += (_, _) => new AboutForm().ShowDialog(this);
        bottom.Controls.Add(btnAbout);
        var btnHelp = new WForms.Button { Text = "Ajuda (F1)", AutoSize = true };
        btnHelp.Click += (_, _) => ShowHelp();
        bottom.Controls.Add(btnHelp);
        btnHide.Text = "Minimizar para a bandeja";
        btnHide.AutoSize = true;
        btnHide.Click += (_, _) => HideToTray();
        bottom.Controls.Add(btnHide);
        root.Controls.Add(bottom);

        lblStatus.AutoSize = true;
        lblStatus.Text = "Pronto.";
        lblStatus.AccessibleName = "Status";
        lblStatus.Margin = new(0, 8, 0, 0);
        AppAppearance.Status(lblStatus);
        root.Controls.Add(lblStatus);

        Controls.Add(root);
        // Pressing Enter anywhere on the form starts protection of the typed path.
        AcceptButton = btnProtect;
    }

    /// <summary>
    /// Refused during an update install or another operation. Otherwise it requires the master
    /// password and finished preparation, and it forces the preparation prompt even if it was
    /// offered earlier.
    /// </summary>
    private async Task ShowVirtualDisks()
    {
        if (installingUpdate || operationBusy)
            return;
        if (!await EnsureMasterConfiguredAsync() || !await EnsureProtectionReadyAsync(forcePrompt: true))
            return;
        // The dialog gets HideToTray so it can send the whole app to the tray.
        using var form = new VirtualDisksForm(HideToTray);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Reached from the button and from Ctrl+Shift+A. It silently does nothing when the form is
    /// busy, an update is installing, or nothing is selected.
    /// </summary>
    private void EditFolderAlias()
    {
        if (operationBusy || installingUpdate
            || lstProtected.SelectedFolder is not { } item)
        {
            return;
        }

        using var dialog = new ItemAliasForm(item.Path, lstProtected.AliasFor(item.Id));
        if (dialog.ShowDialog(this) != WForms.DialogResult.OK)
            return;
        try
        {
            // The folder is reselected by path after the reload, and focus goes back to the list
            // so screen readers land on the edited item.
            lstProtected.SetAlias(item.Id, dialog.Alias);
            ReloadFolders();
            SelectFolder(item.Path);
            lstProtected.Focus();
        }
        catch (Exception error)
        {
            AccessibleMessage.Show(this, "Não foi possível guardar o apelido. " + error.Message,
                "Apelido");
        }
    }

    /// <summary>
    /// Ctrl+Shift+A is caught for the whole form. Returning true stops any focused control from
    /// also handling it.
    /// </summary>
    protected override bool ProcessCmdKey(ref WForms.Message msg, WForms.Keys keyData)
    {
        if (keyData == (WForms.Keys.Control | WForms.Keys.Shift | WForms.Keys.A))
        {
            EditFolderAlias();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void HandleEscape()
    {
        // Esc mantém o programa na bandeja; somente Sair (com senha) encerra.
        HideToTray();
    }

    /// <summary>
    /// The tray menu repeats the main actions. Its exit item is the only tray path that ends the
    /// process, and it asks for the master password.
    /// </summary>
    private void BuildTray()
    {
        var menu = new WForms.ContextMenuStrip();
        menu.Items.Add("Abrir", null, (_, _) => ShowFromTray());
        menu.Items.Add("Progresso das operações...", null, (_, _) => ShowJobs());
        menu.Items.Add("Unidades virtuais (VHD/VHDX)...", null, async (_, _) => await ShowVirtualDisks());
        menu.Items.Add("Configurações", null, (_, _) => ShowSettings());
        menu.Items.Add("Sobre", null, (_, _) => new AboutForm().ShowDialog(this));
        menu.Items.Add("Ajuda", null, (_, _) => ShowHelp());
        menu.Items.Add(new WForms.ToolStripSeparator());
        menu.Items.Add("Sair (senha mestra)", null, async (_, _) => await RequestExitAsync());
        trayIcon.Icon = AppBrand.Icon;
        trayIcon.Text = "RalviTia";
        trayIcon.Visible = true;
        trayIcon.ContextMenuStrip = menu;
        trayIcon.DoubleClick += (_, _) => ShowFromTray();
    }

    private void BrowseFolder()
    {
        using var dialog = new WForms.FolderBrowserDialog
        {
            Description = "Escolha a pasta que deseja proteger, incluindo todas as subpastas.",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog(this) == WForms.DialogResult.OK)
            txtPath.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// Treats the marker file as proof that a master password exists. Without it, the elevated
    /// helper runs "set-master", and success needs both exit code 0 and the marker present
    /// afterward. For example, exit code 0 with no marker still returns false.
    /// </summary>
    private async Task<bool> EnsureMasterConfiguredAsync()
    {
        if (File.Exists(AppPaths.MasterMarker))
            return true;
        lblStatus.Text = "É necessário criar a senha mestra.";
        if (await RunAdminAsync("set-master") == 0 && File.Exists(AppPaths.MasterMarker))
        {
            lblStatus.Text = "Senha mestra configurada.";
            return true;
        }
        lblStatus.Text = "Senha mestra ainda não configurada.";
        return false;
    }

    /// <summary>
    /// The service status codes decide the path: 0 means ready, 4 means a one-time preparation is
    /// needed, and any other code is shown to the user and returns false.
    /// </summary>
    private async Task<bool> EnsureProtectionReadyAsync(bool forcePrompt = false)
    {
        if (preparingProtection)
            return false;
        preparingProtection = true;
        try
        {
            var status = await ServiceClient.SendAsync(new ControlRequest { Command = "protection-status" });
            if (status.Code == 0)
                return true;
            if (status.Code != 4)
            {
                Notify(status.Message);
                return false;
            }
            // After one offer, only callers that force the prompt ask again. Background callers
            // such as ShowFromTray stay quiet.
            if (preparationOffered && !forcePrompt)
                return false;
            preparationOffered = true;
            using var dialog = new PasswordForm(
                "Preparação única - RalviTia",
                "Confirme a senha mestra uma única vez para preparar a recuperação e autorizar esta conta do Windows. Depois, proteger e desproteger pedem somente a senha da pasta ou a chave de recuperação.");
            if (dialog.ShowDialog(this) != WForms.DialogResult.OK) return false;
            // Busy covers only the service call, and the finally block clears it even if the call
            // throws.
            SetBusy(true, "Preparando recuperação e autorização desta conta...");
            ControlResponse prepared;
            try
            {
                prepared = await ServiceClient.SendAsync(new ControlRequest
                {
                    Command = "prepare-protection",
                    Password = dialog.Password
                });
            }
            finally { SetBusy(false); }
            if (prepared.Code == 0)
            {
                Notify("Preparação concluída. As novas proteções usam a senha da pasta.");
                return true;
            }
            // Code 2 is reported as a wrong master password. Any other failure shows the service's
            // own message.
            AccessibleMessage.Show(this, prepared.Code == 2
                ? "Senha mestra incorreta. A preparação não foi concluída." : prepared.Message, "RalviTia");
            return false;
        }
        catch (Exception ex)
        {
            Notify("Não foi possível preparar novas proteções pelo serviço. " + ex.Message);
            return false;
        }
        finally { preparingProtection = false; }
    }

    /// <summary>
    /// Order of steps: check the input for overlap, check that it is not empty, run the path safety
    /// check, ensure master and preparation, ask for the folder password, ask for the space
    /// estimate and confirmation, collect a recovery key when encrypting, then send "protect".
    /// </summary>
    private async Task ProtectAsync()
    {
        var path = txtPath.Text.Trim();
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                var normalized = ProtectionPathPolicy.NormalizeInput(path);
                var existing = StateReader.Load();
                // Appending a backslash limits matches to whole path segments. With C:\A
                // protected, C:\A\B and C:\A are rejected, but C:\AB is allowed.
                if (existing.Any(x => normalized.Equals(x.Path, StringComparison.OrdinalIgnoreCase)
                                      || normalized.StartsWith(x.Path + "\\", StringComparison.OrdinalIgnoreCase)
                                      || x.Path.StartsWith(normalized + "\\", StringComparison.OrdinalIgnoreCase)))
                {
                    AccessibleMessage.Show(this,
                        "Esta pasta já está protegida ou se sobrepõe a outra proteção. Use a lista de pastas protegidas.",
                        "RalviTia");
                    return;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                AccessibleMessage.Show(this, ex.Message, "RalviTia");
                txtPath.Focus();
                return;
            }
        }
        // This comes after the overlap check, because the overlap check is skipped for blank
        // input.
        if (string.IsNullOrWhiteSpace(path))
        {
            AccessibleMessage.Show(this, "Digite ou escolha uma pasta existente.", "RalviTia",
                WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Warning);
            txtPath.Focus();
            return;
        }
        try
        {
            // The checked path it returns is the one used from here on, including in the service
            // request.
            path = WindowsProtectionSafety.Check(path);
        }
        catch (Exception ex)
        {
            AccessibleMessage.Show(this, ex.Message, "Pasta não permitida",
                WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Warning);
            txtPath.Focus();
            return;
        }
        if (!await EnsureMasterConfiguredAsync() || !await EnsureProtectionReadyAsync(forcePrompt: true))
            return;

        using var pw = new FolderPasswordForm(path);
        if (pw.ShowDialog(this) != WForms.DialogResult.OK)
            return;
        var economizeSpace = false;
        // The space estimate is asked for only for encrypted protection. Cancelling it stops the
        // whole operation.
        if (pw.Encrypt)
        {
            using var estimate = new SpaceEstimateForm(path);
            if (estimate.ShowDialog(this) != WForms.DialogResult.OK) return;
            economizeSpace = estimate.EconomizeSpace;
        }

        var explanation = pw.Encrypt
            ? "Feche os arquivos desta pasta. O programa vai criptografar conteúdo e nomes em segundo plano. "
              + (economizeSpace
                  ? "Cada original será liberado após a conferência e o registro da cópia criptografada. "
                  : "Os originais serão mantidos até conferir a cópia de toda a pasta. ")
              + "A pasta fica indisponível durante a conversão. Você poderá acompanhar o progresso na bandeja. Continuar?"
            : "Feche os arquivos desta pasta. Os dados serão reservados no mesmo disco e o caminho original será apresentado pelo RalviTia. Esta opção bloqueia o acesso, sem criptografar o conteúdo. Continuar?";
        if (!ConfirmOperation(explanation, protecting: true)) return;

        // Stays empty when the folder is not being encrypted, because the recovery key form is
        // shown only for encryption.
        var recoveryKey = "";
        if (pw.Encrypt)
        {
            using var recovery = new RecoveryKeyForm(path);
            if (recovery.ShowDialog(this) != WForms.DialogResult.OK) return;
            recoveryKey = recovery.RecoveryKey;
        }

        SetBusy(true, "Protegendo a pasta pelo serviço...");
        try
        {
            var code = await RunServiceAsync(new ControlRequest
            {
                Command = "protect",
                Path = path,
                NewFolderPassword = pw.FolderPassword,
                Encrypt = pw.Encrypt,
                RecoveryKey = recoveryKey,
                EconomizeSpace = economizeSpace
            });
            // On success the path box is cleared and the list reloaded. Encryption also opens the
            // progress window, because the conversion continues in the background.
            if (code == 0)
            {
                txtPath.Clear();
                ReloadFolders();
                lblStatus.Text = pw.Encrypt
                    ? "Criptografia iniciada em segundo plano. Acompanhe em Progresso das operações."
                    : "Ralvitia, incluindo subpastas e arquivos.";
                if (pw.Encrypt)
                    ShowJobs();
            }
            else lblStatus.Text = "A proteção não foi concluída.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// A folder already unlocked in this Windows session only gets its status described. One
    /// unlocked in a different session can still be unlocked here.
    /// </summary>
    private async Task UnlockSelectedAsync()
    {
        var item = lstProtected.SelectedFolder;
        if (item is null)
        {
            AccessibleMessage.Show(this, "Selecione uma ralvitia.", "RalviTia",
                WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Information);
            return;
        }
        if (item.IsUnlocked
            && item.UnlockSessionId == Process.GetCurrentProcess().SessionId)
        {
            lblStatus.Text = DescribeUnlocked(item);
            return;
        }
        await UnlockWithPasswordAsync(item, automaticRequest: false);
    }

    /// <summary>
    /// An automatic request expires at the request's ExpiresAt, or at CreatedAt plus 30 seconds.
    /// For example, a request created at 12:00:00 with no ExpiresAt and polled at 12:00:31 returns
    /// at once. A manual unlock uses the configured password timeout.
    /// </summary>
    private async Task UnlockWithPasswordAsync(ProtectedFolderRecord item, bool automaticRequest, UnlockRequest? request = null)
    {
        // For a request-driven prompt, the window that had focus is captured so it can be restored
        // afterward. For a manual unlock it is 0.
        var previousWindow = automaticRequest ? ForegroundHelper.CaptureWindow() : 0;
        var expiresAt = automaticRequest && request is not null
            ? request.ExpiresAt ?? request.CreatedAt.AddSeconds(30)
            : DateTimeOffset.UtcNow.AddSeconds(AppSettings.Load().PasswordTimeoutSeconds);
        if (expiresAt <= DateTimeOffset.UtcNow)
            return;
        // The dialog sends "unlock" itself through this callback, using the password, idle minutes
        // and cancellation token it supplies. Only automatic prompts carry the request ID.
        using var dialog = new UnlockPasswordForm(item.Path, item.HasFolderPassword, expiresAt,
            (password, idle, token) => ServiceClient.SendAsync(new ControlRequest
            {
                Command = "unlock",
                Path = item.Path,
                Password = password,
                IdleTimeoutMinutes = idle,
                RequestId = automaticRequest ? request?.RequestId ?? "" : "",
                ExpiresAt = expiresAt
            }, token), passwordHotkeyRegistered, item.IsEncrypted);
        activePasswordDialog = dialog;
        try
        {
            // An automatic prompt is shown without an owner so it can appear while the main window
            // is hidden in the tray.
            var result = automaticRequest ? dialog.ShowDialog() : dialog.ShowDialog(this);
            if (result != WForms.DialogResult.OK)
            {
                // A declined or timed-out automatic prompt is also cancelled on the cancel pipe,
                // so whoever made the request stops waiting.
                if (automaticRequest && request is not null)
                    await CancelRequestAsync(request.RequestId);
                var cancelMessage = dialog.TimedOut
                    ? "O prazo para a senha terminou. A tentativa foi negada. Abra a pasta novamente para tentar outra vez."
                    : "Tentativa cancelada.";
                lblStatus.Text = cancelMessage;
                if (dialog.TimedOut) NativeSpeech.Speak(cancelMessage, false);
                return;
            }
            ReloadFolders();
            // Zero idle minutes means auto-lock is disabled. For example, 90 minutes is announced
            // as "1 h 30 min" through FormatDuration.
            var unlockedMessage = dialog.IdleTimeoutMinutes == 0
                ? "Pasta desbloqueada. O bloqueio automático por inatividade está desativado para esta sessão."
                : $"Pasta desbloqueada. Ela será bloqueada após {FormatDuration(dialog.IdleTimeoutMinutes)} sem atividade.";
            lblStatus.Text = unlockedMessage;
            NativeSpeech.Speak(unlockedMessage);
        }
        finally
        {
            // Runs even if the dialog throws, so the password hotkey no longer targets a disposed
            // dialog.
            activePasswordDialog = null;
            ForegroundHelper.RestoreWindow(previousWindow);
        }
    }

    /// <summary>
    /// Connects to the cancel pipe with write-only rights and anonymous impersonation, then sends
    /// the raw UTF-8 request ID with no length prefix. Connect, write and flush share a 2-second
    /// limit. Pipe, timeout and cancellation errors are ignored so a missing listener does not
    /// break the cancel path.
    /// </summary>
    private static async Task CancelRequestAsync(string requestId)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", "RalviTiaWinFsp.Cancel",
                PipeAccessRights.WriteData | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous,
                HandleInheritability.None);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await pipe.ConnectAsync(timeout.Token);
            await pipe.WriteAsync(System.Text.Encoding.UTF8.GetBytes(requestId), timeout.Token);
            await pipe.FlushAsync(timeout.Token);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Sends "relock" for the selected folder and reloads the list whatever code comes back, so the
    /// list shows the service's current state.
    /// </summary>
    private async Task RelockSelectedAsync()
    {
        var item = lstProtected.SelectedFolder;
        if (item is null) return;
        SetBusy(true, "Bloqueando novamente...");
        try
        {
            var code = await RunServiceAsync(new ControlRequest { Command = "relock", Path = item.Path });
            ReloadFolders();
            lblStatus.Text = code == 0 ? "Pasta bloqueada novamente." : "Não foi possível bloquear a pasta.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Order of steps: confirm, show restoration options for encrypted folders, ask for a password
    /// whose wording depends on encryption and folder password, then send "unprotect".
    /// </summary>
    private async Task UnprotectSelectedAsync()
    {
        var item = lstProtected.SelectedFolder;
        if (item is null)
        {
            AccessibleMessage.Show(this, "Selecione uma ralvitia.", "RalviTia",
                WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Information);
            return;
        }

        if (!ConfirmOperation($"Remover definitivamente a proteção desta pasta?\n\n{item.Path}", false))
            return;
        // Starts from the record's stored choice. It is replaced only when the encrypted-folder
        // options form is accepted.
        var economizeSpace = item.ReleaseRestoredData;
        if (item.IsEncrypted)
        {
            // The form gets the path and two flags derived from the folder's phase and its stored
            // space options.
            using var options = new RestorationOptionsForm(
                item.Path, item.Phase == "Protected" || item.ReleaseRestoredData || item.EconomizeSpace,
                item.Phase != "Protected");
            if (options.ShowDialog(this) != WForms.DialogResult.OK) return;
            economizeSpace = options.EconomizeSpace;
        }

        using var pw = new PasswordForm("Desproteger pasta - RalviTia",
            item.IsEncrypted
                ? "Digite a senha desta pasta, a senha mestra ou a chave de recuperação."
                : item.HasFolderPassword
                    ? "Digite a senha desta pasta ou a senha mestra."
                    : "Digite a senha mestra.");
        if (pw.ShowDialog(this) != WForms.DialogResult.OK)
            return;
        SetBusy(true, "Autenticando...");
        try
        {
            // If the service is unreachable, RunServiceAsync turns this request into elevated
            // recovery, so the code can also be the helper's exit code.
            var code = await RunServiceAsync(new ControlRequest
            {
                Command = "unprotect",
                Path = item.Path,
                Password = pw.Password,
                EconomizeSpace = economizeSpace
            });
            if (code == 0)
            {
                ReloadFolders();
                lblStatus.Text = item.IsEncrypted
                    ? "Restauração solicitada. Acompanhe o progresso na bandeja."
                    : "Proteção removida.";
                if (item.IsEncrypted) ShowJobs();
            }
            else if (code == 2)
                AccessibleMessage.Show(this, "Senha incorreta.", "RalviTia",
                    WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Warning);
            else lblStatus.Text = "Não foi possível desproteger a pasta.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Two-phase removal that accepts only the master password. The prepare step returns a JSON
    /// preview with a token, and the confirm step sends that token back as RequestId.
    /// </summary>
    private async Task RemoveFolderRegistrationAsync()
    {
        if (operationBusy)
            return;
        var item = lstProtected.SelectedFolder;
        if (item is null)
            return;
        using var options = new FolderRemovalOptionsForm(item.Path);
        if (options.ShowDialog(this) != WForms.DialogResult.OK)
            return;
        using var password = new PasswordForm("Manutenção do cadastro",
            "Digite a senha mestra. A senha da pasta ou a chave de recuperação não autorizam remover o cadastro sem restauração.");
        if (password.ShowDialog(this) != WForms.DialogResult.OK)
            return;
        SetBusy(true, "Conferindo o cadastro e o armazenamento...");
        try
        {
            var prepared = await ServiceClient.SendAsync(new ControlRequest
            {
                Command = "forget-folder-prepare",
                Path = item.Path,
                Password = password.Password,
                DeleteRemnants = options.DeleteRemnants
            });
            // A failed prepare shows the service's message and stops before anything is removed.
            if (prepared.Code != 0)
            {
                AccessibleMessage.Show(this, prepared.Message, "Remover cadastro",
                    WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Warning);
                return;
            }
            // A null preview becomes an IOException, so the catch below reports it like any other
            // failure.
            var preview = JsonSerializer.Deserialize<FolderRemovalPreview>(prepared.Message)
                ?? throw new IOException("Conferência do cadastro inválida.");
            // An empty StagingPath leaves out the reserved-originals line, so only the path and
            // storage lines are shown.
            var locations = preview.Path + "\r\nArmazenamento: " + preview.StoragePath
                + (preview.StagingPath.Length == 0 ? "" : "\r\nOriginais reservados: " + preview.StagingPath);
            var proceed = AccessibleMessage.Show(this,
                $"Remover este cadastro sem restaurar os arquivos?\r\n\r\n{locations}\r\n\r\n{preview.Note} Pastas vazias associadas poderão ser removidas; arquivos no caminho original serão preservados.",
                "Confirmar remoção do cadastro", WForms.MessageBoxButtons.YesNo,
                WForms.MessageBoxIcon.Warning, WForms.MessageBoxDefaultButton.Button2);
            if (proceed != WForms.DialogResult.Yes)
                return;
            // The second, harsher confirmation follows preview.DeleteRemnants as the service
            // echoed it back. It is skipped when remnants are being kept.
            if (preview.DeleteRemnants
                && AccessibleMessage.Show(this,
                    "Confirma também APAGAR os restos identificados desta proteção? Os dados restantes nessas pastas serão perdidos. Essa exclusão não pode ser desfeita pelo programa.\r\n\r\n"
                    + locations + "\r\n\r\nPara preservar o que ainda existe, escolha Não e repita com a opção de apagar desmarcada.",
                    "Confirmar exclusão dos dados restantes", WForms.MessageBoxButtons.YesNo,
                    WForms.MessageBoxIcon.Warning, WForms.MessageBoxDefaultButton.Button2) != WForms.DialogResult.Yes)
                return;
            lblStatus.Text = preview.DeleteRemnants
                ? "Removendo cadastro e restos identificados..."
                : "Removendo cadastro; preservando os dados restantes...";
            var confirmed = await ServiceClient.SendAsync(new ControlRequest
            {
                Command = "forget-folder-confirm",
                Path = item.Path,
                Password = password.Password,
                RequestId = preview.Token,
                DeleteRemnants = preview.DeleteRemnants
            });
            // The list is reloaded whatever the confirm code is, and the service message is shown
            // with an icon chosen by success.
            ReloadFolders();
            lblStatus.Text = confirmed.Message;
            AccessibleMessage.Show(this, confirmed.Message, "Remover cadastro",
                WForms.MessageBoxButtons.OK,
                confirmed.Code == 0
                    ? WForms.MessageBoxIcon.Information
                    : WForms.MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // The list is reloaded on failure too, because the catalog may have changed partway
            // through.
            ReloadFolders();
            AccessibleMessage.Show(this,
                "A remoção não foi concluída: " + ex.Message + " Confira o catálogo e repita a manutenção se necessário.",
                "Remover cadastro", WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Runs only for an encrypted folder whose job stage is RestoringAcl. The button additionally
    /// requires the Decrypting phase, a requested restore and an existing folder path.
    /// </summary>
    private async Task CompleteRestoreAsync()
    {
        if (lstProtected.SelectedFolder is not { IsEncrypted: true, JobStage: "RestoringAcl" } item)
            return;
        if (AccessibleMessage.Show(this,
            "A restauração chegou à etapa final, mas apresentou erro ao restaurar datas ou atributos. O programa vai devolver as permissões originais e conferir novamente TODOS os arquivos e fluxos NTFS com os dados do cofre. Somente se a conferência integral passar, o cofre será excluído e a pasta deixará de constar como protegida. Datas e atributos que falharam não serão recuperados. Continuar?\n\n" + item.Path,
            "Concluir restauração conferida", WForms.MessageBoxButtons.YesNo,
            WForms.MessageBoxIcon.Warning, WForms.MessageBoxDefaultButton.Button2) != WForms.DialogResult.Yes)
        {
            return;
        }
        using var dialog = new PasswordForm("Confirmar conclusão da restauração",
            "Digite a senha da pasta, a senha mestra ou a chave de recuperação.");
        if (dialog.ShowDialog(this) != WForms.DialogResult.OK)
            return;
        SetBusy(true, "Conferindo todos os arquivos restaurados...");
        try
        {
            var code = await RunServiceAsync(new ControlRequest
            {
                Command = "complete-verified-restore",
                Path = item.Path,
                Password = dialog.Password
            });
            ReloadFolders();
            // Code 2 is a wrong password. Any other non-zero code means verification did not start
            // and the vault is kept.
            lblStatus.Text = code switch
            {
                0 => "Conferência iniciada em segundo plano. Acompanhe em Progresso das operações.",
                2 => "Senha incorreta.",
                _ => "A conferência não foi iniciada; cofre preservado."
            };
            if (code == 0)
                ShowJobs();
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Scans this session's request files, skipping unreadable or invalid ones, request IDs already
    /// seen, expired requests, and folders that are not fully protected. At most one request is
    /// prompted for on each tick.
    /// </summary>
    private async Task CheckUnlockRequestAsync()
    {
        if (checkingRequest || operationBusy) return;
        checkingRequest = true;
        try
        {
            var session = Process.GetCurrentProcess().SessionId;
            if (!Directory.Exists(AppPaths.DataDirectory))
                return;
            // Wildcard matches for this session plus the fixed per-session request file name.
            var requestFiles = Directory.GetFiles(AppPaths.DataDirectory, $"unlock-request-{session}-*.json")
                .Concat(new[] { AppPaths.UnlockRequestFile(session) })
                .ToArray();
            foreach (var file in requestFiles)
            {
                UnlockRequest? request;
                try
                {
                    request = JsonSerializer.Deserialize<UnlockRequest>(JsonFiles.ReadText(file));
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                catch (JsonException)
                {
                    continue; // Conteúdo local inválido não pode bloquear os demais pedidos.
                }
                if (request is null || string.IsNullOrWhiteSpace(request.RequestId))
                    continue;
                // A request ID is marked seen before the expiry and folder checks, so an expired
                // request or one for an unknown folder is never checked again.
                if (!seenRequests.Add(request.RequestId))
                    continue;
                if (DateTimeOffset.UtcNow >= (request.ExpiresAt ?? request.CreatedAt.AddSeconds(30)))
                    continue;
                var folder = StateReader.Load().FirstOrDefault(x =>
                    string.Equals(x.Path, request.Path, StringComparison.OrdinalIgnoreCase));
                if (folder is null || folder.Phase != "Protected")
                    continue;
                await UnlockWithPasswordAsync(folder, automaticRequest: true, request: request);
                try
                {
                    // The file is read again after the dialog, and whatever ID it now holds is
                    // also marked seen. The scan then stops and resumes on the next tick.
                    var current = JsonSerializer.Deserialize<UnlockRequest>(JsonFiles.ReadText(file));
                    if (current is not null)
                        seenRequests.Add(current.RequestId);
                    return; // Após usar um pedido, reavalia os arquivos mais recentes.
                }
                catch
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Any other failure during the scan only updates the status line. The finally block
            // still clears the guard.
            lblStatus.Text = "Falha ao receber pedido automático: " + ex.Message;
        }
        finally { checkingRequest = false; }
    }

    /// <summary>
    /// Sends through CloudRiskRequests with this form as owner. Codes other than 0 and 2 are shown
    /// here, so callers only need to handle success and a wrong password.
    /// </summary>
    private async Task<int> RunServiceAsync(ControlRequest request)
    {
        try
        {
            var response = await CloudRiskRequests.SendAsync(this, request);
            if (response.Code is not 0
                and not 2)
            {
                AccessibleMessage.Show(this, response.Message, "RalviTia",
                    WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Warning);
            }
            return response.Code;
        }
        catch (Exception ex)
        {
            // Only "unprotect" has a fallback. The same request is replayed through the elevated
            // helper, and the helper's exit code is returned instead of -1.
            if (request.Command == "unprotect")
            {
                lblStatus.Text = "Serviço indisponível. Solicitando elevação para recuperar a pasta...";
                return await RecoverWithAdminAsync(request.Path, request.Password, request.EconomizeSpace);
            }
            AccessibleMessage.Show(this, "Não foi possível concluir pelo serviço: " + ex.Message,
                "RalviTia", WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Error);
            return -1;
        }
    }

    // Recuperação é ação excepcional, separada da comunicação normal. A senha
    // viaja em um canal efêmero e só é enviada ao processo de recuperação iniciado aqui.
    private async Task<int> RecoverWithAdminAsync(string path, string password, bool economizeSpace = false)
    {
        // Returns -1 when the helper executable is missing.
        if (!File.Exists(AppPaths.AdminExe)) return -1;
        // A random pipe name is used for each call. The server accepts one instance and only
        // writes.
        var pipeName = $"RalviTia.Secret.{Guid.NewGuid():N}";
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            var spaceMode = economizeSpace ? "economy" : "full";
            // The pipe name is passed on the command line. The password never is. The runas verb
            // needs UseShellExecute.
            var startInfo = new ProcessStartInfo
            {
                FileName = AppPaths.AdminExe,
                Arguments = "unprotect " + QuoteArgument(path) + " " + pipeName
                    + " --space-mode=" + spaceMode,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            };
            using var process = Process.Start(startInfo);
            if (process is null) return -1;
            // One 10-minute limit covers both waiting for the client and waiting for the process
            // to exit.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var connected = pipe.WaitForConnectionAsync(timeout.Token);
            var exited = process.WaitForExitAsync(timeout.Token);
            // If the helper exits before connecting, its exit code is returned and the password is
            // never written.
            if (await Task.WhenAny(connected, exited) == exited && !pipe.IsConnected)
                return process.ExitCode;
            await connected;
            // The connected client must be the process started here. Otherwise nothing is written
            // and the catch shows the error.
            if (!PipePeer.IsClientProcess(pipe.SafePipeHandle, process.Id))
                throw new UnauthorizedAccessException("Componente de recuperação não identificado. A senha não foi enviada.");
            var bytes = System.Text.Encoding.UTF8.GetBytes(password);
            try
            {
                // The frame is a 4-byte little-endian length followed by the UTF-8 bytes. For
                // example, "abc" becomes 03 00 00 00 61 62 63. leaveOpen leaves disposal of the
                // pipe to its own using block.
                using var writer = new BinaryWriter(pipe, System.Text.Encoding.UTF8, leaveOpen: true);
                writer.Write(bytes.Length);
                writer.Write(bytes);
                writer.Flush();
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
            await exited;
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            return -1;
        }
        catch (Exception ex)
        {
            AccessibleMessage.Show(this, "Não foi possível recuperar a pasta: " + ex.Message, "RalviTia",
                WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Error);
            return -1;
        }
    }

    /// <summary>
    /// Starts the elevated helper with quoted arguments and waits for it with no time limit. Its
    /// exit code is the result, and -1 means the helper is missing, was not started, or failed to
    /// start.
    /// </summary>
    private async Task<int> RunAdminAsync(string command, params string[] arguments)
    {
        if (!File.Exists(AppPaths.AdminExe)) return -1;
        try
        {
            // With no arguments the command line is just the command name.
            var args = string.Join(" ", arguments.Select(QuoteArgument));
            using var process = Process.Start(new ProcessStartInfo(AppPaths.AdminExe,
                string.IsNullOrWhiteSpace(args) ? command : command + " " + args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            });
            if (process is null) return -1;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            // O usuário negou o UAC diretamente no Windows; não é necessário uma segunda caixa do programa.
            lblStatus.Text = "Operação cancelada no UAC.";
            return -1;
        }
        catch (Exception ex)
        {
            AccessibleMessage.Show(this, ex.Message, "RalviTia", WForms.MessageBoxButtons.OK,
                WForms.MessageBoxIcon.Error);
            return -1;
        }
    }

    /// <summary>
    /// Ends the app only when the service accepts the master password with "authorize-exit". Code 2
    /// shows a warning, and other codes were already reported by RunServiceAsync.
    /// </summary>
    private async Task RequestExitAsync()
    {
        if (!await EnsureMasterConfiguredAsync()) return;
        using var dialog = new PasswordForm("Sair - RalviTia", "Digite a senha mestra para encerrar o painel.");
        if (dialog.ShowDialog(this) != WForms.DialogResult.OK) return;
        var code = await RunServiceAsync(new ControlRequest
        {
            Command = "authorize-exit",
            Password = dialog.Password
        });
        // authorizedExit must be set before Exit, or OnFormClosing would cancel the close and hide
        // to tray.
        if (code == 0) { authorizedExit = true; trayIcon.Visible = false; WForms.Application.Exit(); }
        else if (code == 2)
            AccessibleMessage.Show(this, "Senha mestra incorreta.", "RalviTia",
                WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Removes all double quotes, then doubles any trailing backslashes so the closing quote is not
    /// escaped. For example, C:\Dir\ becomes "C:\Dir\\".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var cleaned = value.Replace("\"", "");
        var trailingBackslashes = cleaned.Length - cleaned.TrimEnd('\\').Length;
        return "\"" + cleaned + new string('\\', trailingBackslashes) + "\"";
    }

    /// <summary>
    /// The settings form gets the update controller and a callback that changes, and optionally
    /// saves, the tray hotkey. Only OK triggers a fresh update check, which is not awaited.
    /// </summary>
    private void ShowSettings()
    {
        using var form = new SettingsForm(
            updates,
            (value, save) => trayHotkey.Change(value, save));
        if (form.ShowDialog(this) == WForms.DialogResult.OK)
        {
            lblStatus.Text = "Configurações salvas. Auto-início, mensagens e atualizações estão configurados; uma mudança de prazo vale nos próximos pedidos.";
            _ = updates.CheckDueAsync(false);
        }
    }

    /// <summary>
    /// Stricter than the first update gate. It is also false after an authorized exit or during an
    /// install, and when any other visible modal form is open. A settings form that is not doing
    /// maintenance does not block it.
    /// </summary>
    private bool CanAutoUpdate() =>
        !operationBusy && !checkingRequest && !preparingProtection && activePasswordDialog == null
        && !authorizedExit && !installingUpdate
        && !WForms.Application.OpenForms.Cast<WForms.Form>().Any(form =>
            form != this && form.Visible && form.Modal
            && (form is not SettingsForm settings || settings.IsBusyForMaintenance()));

    /// <summary>
    /// Tells the service the tray is running again. Every error is swallowed, so startup continues
    /// without the service.
    /// </summary>
    private static async Task ResumeTrayAsync()
    {
        try
        {
            await ServiceClient.SendAsync(new ControlRequest { Command = "resume-tray" });
        }
        catch { }
    }

    /// <summary>
    /// Skips the dialog when the user turned it off. When "don't ask again" is ticked, preferences
    /// are read again before the flag changes, then saved. A failed save shows a message but still
    /// confirms.
    /// </summary>
    private bool ConfirmOperation(string explanation, bool protecting)
    {
        var preferences = UserInterfacePreferences.Load();
        var shouldShow = protecting
            ? preferences.ShowProtectConfirmation
            : preferences.ShowUnprotectConfirmation;
        if (!shouldShow)
            return true;

        using var dialog = new ConfirmationForm(
            explanation,
            protecting ? "Confirmar proteção" : "Confirmar desproteção");
        if (dialog.ShowDialog(this) != WForms.DialogResult.Yes)
            return false;
        if (dialog.DoNotShowAgain)
        {
            preferences = UserInterfacePreferences.Load();
            if (protecting)
                preferences.ShowProtectConfirmation = false;
            else
                preferences.ShowUnprotectConfirmation = false;
            try
            {
                preferences.Save();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AccessibleMessage.Show(this,
                    "A preferência não pôde ser salva. A confirmação continuará aparecendo. " + ex.Message,
                    "RalviTia");
            }
        }
        return true;
    }

    /// <summary>
    /// Creates the progress window once and reuses it until it is disposed. When it closes, the
    /// main window comes back unless the closing window is going to background, the app is exiting,
    /// or an update is installing.
    /// </summary>
    private void ShowJobs()
    {
        if (progressWindow is null || progressWindow.IsDisposed)
        {
            var window = new JobProgressForm(HideToTray);
            progressWindow = window;
            window.FormClosed += (_, _) =>
            {
                if (!window.GoingToBackground && !IsDisposed && !authorizedExit && !installingUpdate)
                    PresentInterface();
            };
            window.Show(this);
        }
        else progressWindow.Show();
        progressWindow.WindowState = WForms.FormWindowState.Normal;
        progressWindow.BringToFront();
        progressWindow.Activate();
        ForegroundHelper.TryBringToFront(progressWindow, false);
    }

    /// <summary>
    /// Both hotkeys are bound to this window handle, so they are registered when it is created and
    /// released in OnHandleDestroyed.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        passwordHotkeyRegistered = ForegroundHelper.RegisterPasswordHotkey(Handle);
        trayHotkey.Start(UserInterfacePreferences.Load().TrayHotkey);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (passwordHotkeyRegistered) ForegroundHelper.UnregisterPasswordHotkey(Handle);
        trayHotkey.Release();
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// 0x0312 is WM_HOTKEY. The tray hotkey toggles the window: with a modal open the modal is
    /// presented, a visible normal window is hidden, and otherwise the window is shown. It returns
    /// without base processing.
    /// </summary>
    protected override void WndProc(ref WForms.Message m)
    {
        if (m.Msg == 0x0312 && trayHotkey.Registered)
        {
            if (m.WParam.ToInt32() == trayHotkey.ActiveId)
            {
                if (WForms.Application.OpenForms.Cast<WForms.Form>().Any(f => f.Visible && f.Modal))
                    PresentInterface();
                else if (Visible && WindowState != WForms.FormWindowState.Minimized)
                    HideToTray();
                else
                    ShowFromTray();
                return;
            }
        }
        // This hotkey ID brings back the open password dialog first, then the progress window when
        // any job is active, and otherwise the main window.
        if (m.Msg == 0x0312 && m.WParam.ToInt32() == 20560)
        {
            if (activePasswordDialog is { IsDisposed: false })
                activePasswordDialog.PresentPassword();
            else if (BackgroundJobFiles.Load().Any(x => x.Active))
                ShowJobs();
            else
                ShowFromTray();
        }
        base.WndProc(ref m);
    }

    private bool ContainsFocusInDialog() =>
        WForms.Application.OpenForms.Cast<WForms.Form>().Any(form => form != this && form.Visible && form.Modal);

    private void ReloadFolders() =>
        lstProtected.RefreshFolders(StateReader.Load());

    /// <summary>
    /// Enables each action from the selection and the busy state, then writes a status line by
    /// priority: catalog removal, background operation, incomplete protection, unlocked, then
    /// locked.
    /// </summary>
    private void UpdateButtons()
    {
        var item = lstProtected.SelectedFolder;
        // Unlock needs a protected folder that is not already unlocked in this Windows session.
        btnUnlock.Enabled = !operationBusy && item?.Phase == "Protected" && !(item.IsUnlocked
            && item.UnlockSessionId == Process.GetCurrentProcess().SessionId);
        btnRelock.Enabled = !operationBusy && item?.IsUnlocked == true;
        btnUnprotect.Enabled = !operationBusy && item is not null;
        btnRemoveFolder.Enabled = !operationBusy && item is not null;
        btnAlias.Enabled = !operationBusy && item is not null;
        btnCompleteRestore.Enabled = !operationBusy && item is { IsEncrypted: true, Phase: "Decrypting", JobStage: "RestoringAcl" }
            && item.RestoreRequested && Directory.Exists(item.Path);
        if (operationBusy)
            return;
        if (item?.Phase == "RemovingCatalog")
            lblStatus.Text = "Remoção de cadastro incompleta. Use Remover cadastro sem restaurar para conferir e continuar.";
        else if (item is { IsEncrypted: true, Phase: not "Protected" })
            lblStatus.Text = "Operação em segundo plano. Acompanhe em Progresso das operações na bandeja.";
        else if (item is not null && item.Phase != "Protected")
            lblStatus.Text = "Proteção incompleta. Use Desproteger definitivamente para restaurar a pasta.";
        else if (item?.IsUnlocked == true)
            lblStatus.Text = DescribeUnlocked(item);
        else if (item is not null)
            lblStatus.Text = item.IsEncrypted
                ? "Pasta bloqueada, com criptografia. Use Desbloquear para abrir."
                : "Pasta bloqueada por senha, sem criptografia. Use Desbloquear para abrir.";
    }

    private void SelectFolder(string path)
    {
        lstProtected.SelectFolder(path);
    }

    private static string DescribeUnlocked(ProtectedFolderRecord item)
    {
        return item.IdleTimeoutMinutes > 0
            ? "Pasta desbloqueada; será bloqueada após " + FormatDuration(item.IdleTimeoutMinutes) + " sem atividade."
            : "Pasta desbloqueada; bloqueio automático desativado para esta sessão.";
    }

    /// <summary>
    /// Produces Portuguese text. For example, 1 gives "1 minuto", 45 gives "45 minutos", 120 gives
    /// "2 horas", and 90 gives "1 h 30 min".
    /// </summary>
    private static string FormatDuration(int minutes)
    {
        if (minutes < 60)
            return minutes == 1 ? "1 minuto" : $"{minutes} minutos";
        if (minutes % 60 == 0)
        {
            var hours = minutes / 60;
            return hours == 1 ? "1 hora" : $"{hours} horas";
        }
        var wholeHours = minutes / 60;
        var rest = minutes % 60;
        return $"{wholeHours} h {rest} min";
    }

    /// <summary>
    /// The only place operationBusy changes. Busy disables input and the selection actions, and
    /// clearing it lets UpdateButtons work out each button again from the selection.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        operationBusy = busy;
        btnBrowse.Enabled = !busy;
        btnProtect.Enabled = !busy;
        btnSettings.Enabled = !busy;
        btnVirtualDisks.Enabled = !busy;
        txtPath.Enabled = !busy;
        lstProtected.Enabled = !busy;
        if (busy)
        {
            btnUnlock.Enabled = btnRelock.Enabled = btnUnprotect.Enabled = btnRemoveFolder.Enabled = btnCompleteRestore.Enabled = false;
        }
        else UpdateButtons();
        if (status is not null) lblStatus.Text = status;
        UseWaitCursor = busy;
        // A operação pode terminar enquanto o foco estiver em uma caixa
        // interna. A lista volta a ser o foco para que os atalhos e
        // leituras de tela atinjam a ação.
        if (!busy && Visible && !ProgressWindowIsVisible() && !ContainsFocusInDialog()
            && !lstProtected.IsDisposed && lstProtected.Enabled)
        {
            // The focus move is posted so it runs after the current message. The conditions are
            // checked again, because state may change before the posted call runs.
            BeginInvoke(new Action(() =>
            {
                if (Visible && !operationBusy && !ProgressWindowIsVisible()
                    && !ContainsFocusInDialog() && ContainsFocus)
                    lstProtected.Focus();
            }));
        }
    }

    private bool ProgressWindowIsVisible() => progressWindow is { IsDisposed: false, Visible: true };

    /// <summary>
    /// Hides the progress window along with the main window. The balloon, notification and speech
    /// all name the hotkey, or explain that it is unavailable.
    /// </summary>
    private void HideToTray()
    {
        if (hidingToTray) return;
        hidingToTray = true;
        try
        {
            if (progressWindow is { IsDisposed: false, Visible: true })
                progressWindow.Hide();
            Hide();
            ShowInTaskbar = false;
            var message = trayHotkey.Registered
                ? $"O programa continua na bandeja. Pressione {trayHotkey.Current} para reaparecer."
                : $"O programa continua na bandeja. Abra o painel pelo ícone RalviTia; o atalho {trayHotkey.Current} está indisponível. Altere-o em Configurações, Atalhos.";
            trayIcon.ShowBalloonTip(
                5000,
                "RalviTia",
                message,
                WForms.ToolTipIcon.Info);
            Notify(message);
            NativeSpeech.Speak(message);
        }
        finally { hidingToTray = false; }
    }

    /// <summary>
    /// Marks the window as explicitly requested, shows it and reloads the list. The one-time
    /// preparation offer starts here, unawaited, when it has not been made yet and no dialog is
    /// open.
    /// </summary>
    private void ShowFromTray()
    {
        activationRequested = true;
        PresentInterface();
        ReloadFolders();
        if (windowShown && !preparingProtection && !preparationOffered && !ContainsFocusInDialog())
            _ = EnsureProtectionReadyAsync();
    }

    private void PresentInterface()
    {
        // With a modal dialog open, that dialog is brought forward instead of the main window, so
        // it keeps its modal state.
        var visibleModal = WForms.Application.OpenForms.Cast<WForms.Form>().LastOrDefault(f => f != this && f.Visible && f.Modal);
        if (visibleModal is not null)
        {
            ForegroundHelper.TryBringToFront(visibleModal);
            visibleModal.ActiveControl?.Focus();
            return;
        }
        WindowState = WForms.FormWindowState.Normal;
        ShowInTaskbar = true;
        Show();
        BringToFront();
        Activate();
        // Focus is placed only if the window actually became foreground. It goes to the list when
        // it has items, and to the path box otherwise.
        if (ForegroundHelper.TryBringToFront(this))
        {
            if (lstProtected.Items.Count > 0) lstProtected.Focus();
            else txtPath.Focus();
        }
    }

    /// <summary>
    /// After the first Shown event, minimizing becomes hiding to the tray, unless an authorized
    /// exit is in progress.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (windowShown && !authorizedExit && WindowState == WForms.FormWindowState.Minimized)
            HideToTray();
    }

    /// <summary>
    /// A close by the user is cancelled and turned into a hide unless the exit was authorized.
    /// Other close reasons go through and remove the tray icon.
    /// </summary>
    protected override void OnFormClosing(WForms.FormClosingEventArgs e)
    {
        if (!authorizedExit && e.CloseReason == WForms.CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        trayIcon.Visible = false;
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Stops the timers before disposing the update controller, then disposes the progress window,
    /// the tray icon and the exit event.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            updateTimer.Dispose();
            updates.Dispose();
            requestTimer.Dispose();
            refreshTimer.Dispose();
            jobsTimer.Dispose();
            progressWindow?.Dispose();
            trayIcon.Dispose();
            exitEvent.Dispose();
        }
        base.Dispose(disposing);
    }
}
