/*
 * Manages this account's VHD and VHDX images through the background service. Each operation
 * becomes a ControlRequest sent by Send, which turns any nonzero response code into an
 * IOException. Button handlers go through Run, which holds the busy flag, shows a refusal as a
 * warning and then calls Reload. Reload pages through vhd-list, rebuilds the list box, and
 * restores the selection by record id. UpdateButtons then enables each action from the selected
 * record's state. A two-second timer reloads while the form is idle and has focus. The progress
 * dialog and the open wizard can close this form and hide the app to the tray.
 * VirtualDiskCreateForm collects and checks the settings for a new image.
 */
using System.Text.Json;
using System.Windows.Forms;
using RalviTia.VirtualDisks;

namespace RalviTia.Tray;

/// <summary>
/// Unidades virtuais desta conta: lista, criação, montagem, correção, anexação,
/// desmontagem, ejeção, retomada, exclusão do arquivo e remoção do cadastro.
/// </summary>
internal sealed class VirtualDisksForm : AccessibleForm
{
    /// <summary>
    /// Called right after Close whenever the user chooses to let an operation continue in the
    /// background.
    /// </summary>
    private readonly Action hideToTray;
    /// <summary>
    /// The alias store is reloaded on every Reload, so aliases are read again each time the list is
    /// rebuilt.
    /// </summary>
    private readonly ItemAliasStore aliases = new();
    private readonly ListBox disks = new() { Dock = DockStyle.Fill, AccessibleName = "Unidades virtuais", IntegralHeight = false,
        AccessibleDescription = "Control mais Shift mais A define um apelido. Aguarde dois segundos no item para consultar o caminho completo." };
    private readonly Button create = new() { Text = "Criar unidade...", AutoSize = true };
    private readonly Button add = new() { Text = "Adicionar imagem...", AutoSize = true };
    private readonly Button open = new() { Text = "Montar conteúdo...", AutoSize = true };
    private readonly Button repair = new() { Text = "Corrigir...", AutoSize = true };
    private readonly Button attach = new() { Text = "Anexar", AutoSize = true };
    private readonly Button unmount = new() { Text = "Desmontar", AutoSize = true };
    private readonly Button eject = new() { Text = "Desmontar e ejetar", AutoSize = true };
    private readonly Button refresh = new() { Text = "Atualizar status", AutoSize = true };
    private readonly Button retry = new() { Text = "Retomar criação...", AutoSize = true };
    private readonly Button delete = new() { Text = "Apagar arquivo...", AutoSize = true };
    private readonly Button forget = new() { Text = "Remover da lista...", AutoSize = true };
    private readonly Button alias = new() { Text = "Definir apelido...", AutoSize = true };
    private readonly Button jobs = new() { Text = "Progresso das operações...", AutoSize = true };
    private readonly Button background = new() { Text = "Continuar em segundo plano", AutoSize = true };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 2000 };
    /// <summary>
    /// These records run parallel to the list box items: item i shows records[i]. Selected, the
    /// list artwork and the path presenter all depend on this.
    /// </summary>
    private List<VirtualDiskRecord> records = [];
    /// <summary>
    /// busy is true while an action runs. refreshing is true while Reload rebuilds the items, so
    /// selection events fired by Clear and Add are ignored.
    /// </summary>
    private bool busy, refreshing;

    public VirtualDisksForm(Action hideToTray)
    {
        this.hideToTray = hideToTray;
        Text = "Unidades virtuais (VHD/VHDX) - RalviTia";
        Width = 960; Height = 640; MinimumSize = new(760, 520);
        StartPosition = FormStartPosition.CenterParent;
        // An image shows as encrypted for "pasta" or "bitlocker". It gets the warning flag when it
        // has an error, its metadata changed, or it is not ready. An index outside the records
        // draws a plain disk.
        ListArtwork.Attach(disks, index => index < records.Count
            ? new ItemArtwork(ItemSymbol.Disk, records[index].Encryption is "pasta" or "bitlocker", records[index].Mounted,
                records[index].Error.Length > 0 || records[index].MetadataChanged || !records[index].Ready)
            : new ItemArtwork(ItemSymbol.Disk, false, false, false));
        var root = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, Padding = new(12), ColumnCount = 1, RowCount = 5 };
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.Controls.Add(AppAppearance.Header("Unidades virtuais", "Imagens VHD e VHDX desta conta, com ou sem criptografia. O serviço continua as operações em segundo plano."));
        root.Controls.Add(disks);
        // The presenter maps an index to the record id and image path. It receives the refreshing
        // flag as a delegate, so it can read the state during a rebuild.
        var fullPath = new ListPathPresenter(this, disks, index => index >= 0 && index < records.Count
            ? new ListedPath(records[index].Id, records[index].ImagePath) : null, "Caminho completo da imagem selecionada", () => refreshing);
        root.Controls.Add(fullPath.FullPath);
        var actions = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        actions.Controls.AddRange([create, add, open, repair, attach, unmount, eject, refresh, retry, delete, forget, alias]);
        root.Controls.Add(actions);
        var bottom = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        var close = new Button { Text = "Fechar", AutoSize = true, DialogResult = DialogResult.Cancel };
        bottom.Controls.AddRange([jobs, background, close]);
        root.Controls.Add(bottom);
        Controls.Add(root);
        CancelButton = close;
        AppAppearance.Emphasize(create, ButtonEmphasis.Primary);
        AppAppearance.Emphasize(delete, ButtonEmphasis.Caution);
        // While Reload rebuilds the list, selection changes are ignored, because Reload calls
        // UpdateButtons itself once it finishes.
        disks.SelectedIndexChanged += (_, _) => { if (!refreshing) UpdateButtons(); };
        // A double-click mounts only when the Open button would be enabled for the selection.
        disks.DoubleClick += async (_, _) => { if (open.Enabled) await Mount(false); };
        create.Click += async (_, _) => await Run(Create);
        add.Click += async (_, _) => await Run(Add);
        // Mount is not wrapped in Run. It checks busy itself and reloads after its wizard closes.
        open.Click += async (_, _) => await Mount(false);
        repair.Click += async (_, _) => await Mount(true);
        attach.Click += async (_, _) => await Run(() => Action("vhd-attach"));
        unmount.Click += async (_, _) => await Run(() => Action("vhd-unmount"));
        eject.Click += async (_, _) => await Run(() => Action("vhd-eject"));
        refresh.Click += async (_, _) => await Run(() => Action("vhd-refresh"));
        retry.Click += async (_, _) => await Run(Retry);
        delete.Click += async (_, _) => await Run(Delete);
        forget.Click += async (_, _) => await Run(Forget);
        alias.Click += (_, _) => EditAlias();
        jobs.Click += (_, _) => ShowJobs();
        background.Click += (_, _) => { Close(); hideToTray(); };
        // Reloading is skipped while an action runs and while focus is outside this form.
        timer.Tick += async (_, _) => { if (!busy && ContainsFocus) await Reload(); };
        // Running an empty action performs the first load with busy held. The timer starts only
        // after that load.
        Shown += async (_, _) => { await Run(() => Task.CompletedTask); timer.Start(); disks.Focus(); };
        FormClosed += (_, _) => timer.Stop();
    }

    /// <summary>
    /// This is null when nothing is selected or when the index is past the records.
    /// </summary>
    private VirtualDiskRecord? Selected => disks.SelectedIndex >= 0 && disks.SelectedIndex < records.Count ? records[disks.SelectedIndex] : null;

    private static async Task<ControlResponse> Send(string command, VirtualDiskRequest request, string password = "", string newPassword = "", string recovery = "")
    {
        var response = await ServiceClient.SendAsync(new ControlRequest
        {
            Command = command, VirtualDisk = request, Password = password, NewFolderPassword = newPassword, RecoveryKey = recovery
        });
        // Any nonzero code becomes an IOException carrying the service's message. Callers
        // therefore receive only successful responses, and Run shows refusals.
        return response.Code == 0 ? response : throw new IOException(response.Message);
    }

    // Executa uma ação, mostra a recusa do serviço e atualiza a lista.
    private async Task Run(Func<Task> action)
    {
        // A click during a running action is dropped.
        if (busy) return;
        busy = true;
        // With busy set, UpdateButtons disables every action, including create and add.
        UpdateButtons();
        try { await action(); }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException or TimeoutException or OperationCanceledException or JsonException)
        {
            if (!IsDisposed) AccessibleMessage.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            busy = false;
            // The list reloads even after a failure, so it shows whatever state the service ended
            // in.
            if (!IsDisposed) await Reload();
        }
    }

    private async Task Reload()
    {
        // The pages are gathered into a new list first, so a failure part way through leaves the
        // shown list untouched.
        var list = new List<VirtualDiskRecord>();
        try
        {
            // Pages are requested from 0 upward until one reports HasMore as false. Three pages,
            // for example, take three requests.
            for (int page = 0; ; page++)
            {
                // A message that deserialises to null is treated as an invalid list.
                var result = JsonSerializer.Deserialize<VirtualDiskPage>((await Send("vhd-list", new() { Page = page })).Message)
                    ?? throw new IOException("Lista de unidades inválida.");
                list.AddRange(result.Items);
                if (!result.HasMore) break;
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or JsonException)
        {
            // A failed reload is only announced, not shown in a dialog, and the old list stays.
            if (!IsDisposed) Notify("Não foi possível atualizar a lista: " + ex.Message);
            return;
        }
        if (IsDisposed) return;
        // The selected id is read before records are replaced, so the same image can be selected
        // again afterwards.
        var selected = Selected?.Id;
        aliases.Reload();
        refreshing = true;
        disks.BeginUpdate();
        try
        {
            records = list;
            disks.Items.Clear();
            foreach (var record in records)
                disks.Items.Add(aliases.Display(ListedItemKind.VirtualDisk, record.Id, record.ImagePath) + " — " + record.Phase
                    + (record.Mounted ? " (" + record.Letter + ":)" : "") + (record.Error.Length > 0 || record.MetadataChanged ? " — atenção" : ""));
            int index = records.FindIndex(r => r.Id == selected);
            // If the previously selected image is gone, the first item is selected; an empty list
            // selects nothing (-1).
            disks.SelectedIndex = index >= 0 ? index : records.Count > 0 ? 0 : -1;
        }
        finally
        {
            disks.EndUpdate();
            refreshing = false;
        }
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var r = Selected;
        // idle is false when busy or when nothing is selected. Short-circuit evaluation means r!
        // is only dereferenced after idle is true.
        bool idle = !busy && r is not null;
        open.Enabled = idle && r!.Ready && !r.Mounted && !r.MetadataChanged;
        // Repair needs a ready image that has changed metadata or an error.
        repair.Enabled = idle && r!.Ready && (r.MetadataChanged || r.Error.Length > 0);
        attach.Enabled = idle && r!.Ready && !r.Attached && !r.MetadataChanged;
        unmount.Enabled = idle && r!.Mounted;
        eject.Enabled = idle && r!.Attached;
        refresh.Enabled = idle;
        // && binds tighter than ||. Retry is therefore enabled either for an unfinished image this
        // program created, or for a ready image with an error and a recorded last action.
        retry.Enabled = idle && !r!.Ready && r.CreatedByProgram || idle && r!.Ready && r.Error.Length > 0 && r.LastAction.Length > 0;
        // Deleting and forgetting both need the image to be unmounted.
        delete.Enabled = forget.Enabled = idle && !r!.Mounted;
        alias.Enabled = idle;
        // Creating and adding do not depend on the selection, only on no action running.
        create.Enabled = add.Enabled = !busy;
        if (r is not null && !busy)
            Notify(r.Error.Length > 0 ? r.Phase + ". " + r.Error : r.MetadataChanged ? r.MetadataChangeDetail : r.Phase);
    }

    private Task Action(string command)
    {
        // With nothing selected, this throws an IOException, which Run shows as a warning.
        var r = Selected ?? throw new IOException("Selecione uma unidade.");
        return Send(command, new() { Id = r.Id });
    }

    private async Task Add()
    {
        using var dialog = new OpenFileDialog { Filter = "Imagens VHD e VHDX|*.vhd;*.vhdx", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The path is checked before sending; if ValidateImagePath throws, nothing is sent.
        var response = await Send("vhd-add", new() { ImagePath = VirtualDiskPolicy.ValidateImagePath(dialog.FileName) });
        AccessibleMessage.Show(this, response.Message, Text);
    }

    private async Task Mount(bool repairing)
    {
        if (busy) return;
        // Repair passes whatever is selected. Open passes the selection only when it is ready, and
        // null otherwise.
        using (var wizard = new VirtualDiskOpenWizard(repairing ? Selected : Selected is { Ready: true } r ? r : null, repairing))
        {
            wizard.ShowDialog(this);
            // If the wizard continues in the background, this form closes and no reload follows.
            if (wizard.ContinueInBackground) { Close(); hideToTray(); return; }
        }
        await Reload();
    }

    private async Task Retry()
    {
        var r = Selected ?? throw new IOException("Selecione uma unidade.");
        string password = "", recovery = "";
        // The pattern groups first, so credentials are asked for only when the last action was
        // create or mount and the image is encrypted.
        if (r.LastAction is "create" or "mount" && r.Encryption != "none")
        {
            using var form = new VirtualDiskRetryForm();
            if (form.ShowDialog(this) != DialogResult.OK) return;
            (password, recovery) = (form.Password, form.Recovery);
        }
        // A letter is sent only when retrying a mount. The password fills both the password and
        // the new folder password.
        await Send("vhd-retry", new() { Id = r.Id, Letter = r.LastAction == "mount" ? r.PreferredLetter : "" }, password, password, recovery);
        ShowJobs();
    }

    private async Task Delete()
    {
        var r = Selected ?? throw new IOException("Selecione uma unidade.");
        // Deletion takes two steps. vhd-delete-prepare returns the image path and a token, and
        // vhd-delete-confirm sends that token back.
        var challenge = JsonSerializer.Deserialize<DeleteChallenge>((await Send("vhd-delete-prepare", new() { Id = r.Id })).Message)
            ?? throw new IOException("Confirmação de exclusão inválida.");
        // Two confirmations are needed, and each defaults to No (Button2). Answering No to either
        // one returns before anything is deleted.
        if (AccessibleMessage.Show(this, "Apagar definitivamente o arquivo da imagem?\r\n\r\n" + challenge.ImagePath
                + "\r\n\r\nTodo o conteúdo da unidade será perdido. Esta ação não pode ser desfeita.",
                "Apagar arquivo da unidade", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes
            || AccessibleMessage.Show(this, "Confirme novamente: apagar " + Path.GetFileName(challenge.ImagePath) + " e remover o cadastro?",
                "Confirmar exclusão", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        var response = await Send("vhd-delete-confirm", new() { Id = r.Id, Challenge = challenge.Token });
        AccessibleMessage.Show(this, response.Message, Text);
    }

    private async Task Forget()
    {
        var r = Selected ?? throw new IOException("Selecione uma unidade.");
        if (AccessibleMessage.Show(this, "Remover esta imagem da lista? O arquivo será mantido.\r\n\r\n" + r.ImagePath,
                "Remover da lista", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        var response = await Send("vhd-forget", new() { Id = r.Id });
        AccessibleMessage.Show(this, response.Message, Text);
    }

    private async Task Create()
    {
        bool bitLocker;
        // The service reports whether BitLocker is available, and this limits the protection
        // choices offered. The JSON document is disposed once the value is read.
        using (var capabilities = JsonDocument.Parse((await Send("vhd-capabilities", new())).Message))
            bitLocker = capabilities.RootElement.GetProperty("BitLocker").GetBoolean();
        using var wizard = new VirtualDiskCreateForm(VirtualDiskCreationOptions.ForWindows(bitLocker));
        if (wizard.ShowDialog(this) != DialogResult.OK) return;
        string recovery = "";
        // For an encrypted image, a recovery key must be confirmed first. "pasta" passes only the
        // path; any other encryption also passes a new BitLocker recovery value. Cancelling at
        // this point aborts the creation.
        if (wizard.Request.Encryption != "none")
        {
            using var key = wizard.Request.Encryption == "pasta"
                ? new RecoveryKeyForm(wizard.Request.ImagePath)
                : new RecoveryKeyForm(wizard.Request.ImagePath, VirtualDiskPolicy.NewBitLockerRecovery());
            if (key.ShowDialog(this) != DialogResult.OK) return;
            recovery = key.RecoveryKey;
        }
        // The chosen password goes in the new-password slot, and the password slot stays empty.
        await Send("vhd-create", wizard.Request, "", wizard.Password, recovery);
        ShowJobs();
    }

    private void ShowJobs()
    {
        // The progress dialog gets the same close-and-hide action, so it can send the whole app to
        // the tray.
        using var progress = new JobProgressForm(() => { Close(); hideToTray(); });
        progress.SetReturnCaption("Voltar às unidades virtuais");
        progress.ShowDialog(this);
    }

    private void EditAlias()
    {
        if (Selected is not { } r) return;
        using var dialog = new ItemAliasForm(r.ImagePath, aliases.Get(ListedItemKind.VirtualDisk, r.Id));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A failed save is reported, and the list is still reloaded.
        try { aliases.Set(ListedItemKind.VirtualDisk, r.Id, dialog.Alias); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { AccessibleMessage.Show(this, "Não foi possível guardar o apelido. " + ex.Message, "Apelido"); }
        // The reload is started without awaiting it, so the new alias appears once the list comes
        // back.
        _ = Reload();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+Shift+A edits the alias from anywhere in the form, as the list's description says.
        if (keyData == (Keys.Control | Keys.Shift | Keys.A)) { EditAlias(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Dados de uma unidade nova: arquivo, proteção, formato, sistema de arquivos, tamanho, letra e senha.</summary>
internal sealed class VirtualDiskCreateForm : AccessibleForm
{
    private readonly TextBox file = new() { AccessibleName = "Arquivo da nova unidade" };
    private readonly ComboBox protection = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Proteção" };
    private readonly ComboBox format = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Formato" };
    private readonly ComboBox fileSystem = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Sistema de arquivos" };
    private readonly AccessibleLabel fileSystemHelp = new() { AutoSize = true, MaximumSize = new(560, 0) };
    /// <summary>
    /// The size is entered in the chosen unit with three decimals. Its real bounds are checked in
    /// Accept against the current maximum.
    /// </summary>
    private readonly NumericUpDown size = new() { DecimalPlaces = 3, Minimum = 0, Maximum = 1_000_000, Value = 1, AccessibleName = "Tamanho" };
    private readonly ComboBox unit = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Unidade do tamanho" };
    private readonly AccessibleLabel limit = new() { AutoSize = true };
    private readonly WindowsCheckBox dynamic = new() { Text = "Dinâmico: o arquivo cresce conforme o uso", Checked = true };
    /// <summary>
    /// Index 0, "Não montar", maps to an empty letter in the request.
    /// </summary>
    private readonly ComboBox letter = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Letra para montar após criar" };
    private readonly TextBox label = new() { AccessibleName = "Nome do volume", Text = "Protegida" };
    private readonly TextBox password = new() { UseSystemPasswordChar = true, AccessibleName = "Senha da unidade" };
    private readonly TextBox confirmation = new() { UseSystemPasswordChar = true, AccessibleName = "Confirme a senha" };

    /// <summary>
    /// This stays an empty request until Accept succeeds, so the caller reads it only after OK.
    /// </summary>
    public VirtualDiskRequest Request { get; private set; } = new();
    public string Password => password.Text;

    public VirtualDiskCreateForm(IReadOnlyList<VirtualDiskProtectionChoice> choices)
    {
        Text = "Criar unidade virtual - RalviTia";
        Width = 780; Height = 620; MinimumSize = new(680, 560);
        StartPosition = FormStartPosition.CenterParent;
        var page = VirtualDiskWizardLayout.Page();
        var picker = new AccessibleFlowLayoutPanel { AutoSize = true };
        file.Width = 420;
        var browse = new Button { Text = "Escolher...", AutoSize = true };
        picker.Controls.AddRange([file, browse]);
        VirtualDiskWizardLayout.Field(page, "Arquivo:", picker);
        VirtualDiskWizardLayout.Field(page, "Proteção:", protection);
        VirtualDiskWizardLayout.Field(page, "Formato:", format);
        VirtualDiskWizardLayout.Field(page, "Sistema de arquivos:", fileSystem);
        VirtualDiskWizardLayout.Full(page, fileSystemHelp);
        var sizeRow = new AccessibleFlowLayoutPanel { AutoSize = true };
        sizeRow.Controls.AddRange([size, unit, limit]);
        VirtualDiskWizardLayout.Field(page, "Tamanho:", sizeRow);
        VirtualDiskWizardLayout.Full(page, dynamic);
        VirtualDiskWizardLayout.Field(page, "Montar em:", letter);
        VirtualDiskWizardLayout.Field(page, "Nome do volume:", label);
        VirtualDiskWizardLayout.Field(page, "Senha:", password);
        VirtualDiskWizardLayout.Field(page, "Confirmação:", confirmation);
        var buttons = new AccessibleFlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = "Criar", AutoSize = true };
        buttons.Controls.AddRange([cancel, ok]);
        VirtualDiskWizardLayout.Full(page, buttons);
        Controls.Add(page);
        AcceptButton = ok;
        CancelButton = cancel;
        // The protection list is filled here, but no choice is selected until after every handler
        // is attached.
        protection.Items.AddRange(choices.Cast<object>().ToArray());
        unit.Items.AddRange(["MB", "GB", "TB"]);
        unit.SelectedItem = "GB";
        letter.Items.Add("Não montar");
        letter.Items.AddRange(VirtualDiskWizardLayout.Letters().Cast<object>().ToArray());
        letter.SelectedIndex = 0;
        // A change of protection refills format and file system. Selecting their first items fires
        // their handlers, which call Limit.
        protection.SelectedIndexChanged += (_, _) => ChoiceChanged();
        format.SelectedIndexChanged += (_, _) => Limit();
        fileSystem.SelectedIndexChanged += (_, _) => { fileSystemHelp.Text = VirtualDiskPolicy.FileSystemHelp((string)fileSystem.SelectedItem!); Limit(); };
        unit.SelectedIndexChanged += (_, _) => Limit();
        // The maximum depends on the drive in the path, so it is recomputed when the user leaves a
        // typed path.
        file.Leave += (_, _) => Limit();
        browse.Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = "Imagem VHDX|*.vhdx|Imagem VHD|*.vhd", OverwritePrompt = true };
            if (dialog.ShowDialog(this) == DialogResult.OK) { file.Text = dialog.FileName; Limit(); }
        };
        ok.Click += (_, _) => Accept();
        // Selecting the first choice runs the whole cascade once, so every field has a value
        // before the form is shown.
        protection.SelectedIndex = 0;
        Shown += (_, _) => file.Focus();
    }

    /// <summary>
    /// The cast is valid because a protection choice is always selected after the constructor.
    /// </summary>
    private VirtualDiskProtectionChoice Choice => (VirtualDiskProtectionChoice)protection.SelectedItem!;

    private void ChoiceChanged()
    {
        format.Items.Clear();
        format.Items.AddRange(VirtualDiskCreationOptions.Formats(Choice).Cast<object>().ToArray());
        format.SelectedIndex = 0;
        fileSystem.Items.Clear();
        fileSystem.Items.AddRange(VirtualDiskCreationOptions.FileSystems(Choice).Cast<object>().ToArray());
        fileSystem.SelectedIndex = 0;
        // The password boxes are disabled for choices that need no password.
        password.Enabled = confirmation.Enabled = Choice.NeedsPassword;
    }

    // O máximo segue o espaço livre do disco escolhido (70%), o formato e o sistema de arquivos.
    private long Maximum()
    {
        try
        {
            // For example, "D:\img.vhdx" gives the root "D:\". A path with no root gives free
            // space of 0.
            var root = Path.GetPathRoot(file.Text.Trim());
            long free = string.IsNullOrEmpty(root) ? 0 : new DriveInfo(root).AvailableFreeSpace;
            return VirtualDiskPolicy.MaximumCapacity(free, (string)format.SelectedItem!, (string)fileSystem.SelectedItem!);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return 0; }
    }

    private void Limit()
    {
        // Limit returns while the combo boxes are still being filled, because one of them has no
        // selection yet.
        if (format.SelectedItem is null || fileSystem.SelectedItem is null || unit.SelectedItem is not string chosen) return;
        limit.Text = "Máximo: " + VirtualDiskPolicy.MaximumInUnit(Maximum(), chosen).ToString("N3") + " " + chosen;
    }

    private void Accept()
    {
        try
        {
            // A password mismatch is checked before anything else is built.
            if (Choice.NeedsPassword && password.Text != confirmation.Text) throw new ArgumentException("As senhas não conferem.");
            var request = new VirtualDiskRequest
            {
                Format = (string)format.SelectedItem!,
                FileSystem = (string)fileSystem.SelectedItem!,
                Encryption = Choice.Encryption,
                BitLockerMode = Choice.BitLockerMode,
                Capacity = VirtualDiskPolicy.CapacityFrom(size.Value, (string)unit.SelectedItem!),
                Dynamic = dynamic.Checked,
                VolumeLabel = label.Text.Trim(),
                Letter = letter.SelectedIndex > 0 ? (string)letter.SelectedItem! : ""
            };
            // The image path is completed after the format is known, because the format is passed
            // in.
            request.ImagePath = VirtualDiskPolicy.CompleteImagePath(file.Text, request.Format);
            VirtualDiskPolicy.ValidateVolumeLabel(request.VolumeLabel, request.FileSystem);
            // The maximum is computed again here, so the check uses the free space at this moment,
            // not when it was last shown.
            if (request.Capacity < VirtualDiskPolicy.MinimumCapacity || request.Capacity > Maximum())
                throw new ArgumentException("O tamanho deve ter ao menos 128 MB e não ultrapassar o máximo indicado.");
            // The minimum length is 8 characters for BitLocker and 4 otherwise. For example, a
            // 5-character password passes for "pasta" but fails for BitLocker.
            if (Choice.NeedsPassword && password.Text.Length < (Choice.Encryption == "bitlocker" ? 8 : 4))
                throw new ArgumentException("A senha precisa de ao menos " + (Choice.Encryption == "bitlocker" ? 8 : 4) + " caracteres.");
            // Request is set only after every check passes.
            Request = request;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is ArgumentException or ArgumentOutOfRangeException or IOException)
        {
            // A failed check keeps the form open with the reason, so the user can fix it.
            AccessibleMessage.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
