/*
 * A five-page wizard that attaches an existing VHD/VHDX through the service and mounts one of its
 * partitions. Advance drives the pages. On page 0, Prepare registers the image (or, in repair
 * mode, confirms a repair challenge), polls until the service finishes, then loads the partitions
 * page by page. Pages 1 and 2 collect the partition, the letter and, for protected partitions, a
 * password. Page 3 sends the mount request and polls again. Every request goes through Send, which
 * turns a non-zero code into an exception and uses a token that is cancelled on Dispose. The id,
 * current, preparedPath and the busy/started/completed flags are shared across these steps.
 */
using System.Text.Json;
using RalviTia.VirtualDisks;

namespace RalviTia.Tray;

internal sealed class VirtualDiskOpenWizard : AccessibleForm
{
    /// <summary>
    /// Request sender. The public constructor passes ServiceClient.SendAsync; the internal
    /// constructor accepts any delegate with the same shape.
    /// </summary>
    private readonly Func<ControlRequest, CancellationToken, Task<ControlResponse>> send;
    /// <summary>
    /// In repair mode the path box is read-only, browsing is disabled, and Prepare uses the
    /// repair-prepare/confirm exchange instead of a preview.
    /// </summary>
    private readonly bool repair;
    private VirtualDiskRecord? current;
    /// <summary>
    /// Index into pages (0–4). ShowStep clamps it into that range.
    /// </summary>
    private int step;
    /// <summary>
    /// busy stops Advance from running twice. started is set once a mount was accepted, or when the
    /// vault is already open. completed marks the end state. Together they set the cancel button's
    /// label and ContinueInBackground.
    /// </summary>
    private bool busy, started, completed;
    /// <summary>
    /// True only when Cancel is pressed after work started but before it completed; pressing Escape
    /// resets it to false.
    /// </summary>
    public bool ContinueInBackground { get; private set; }
    private VirtualDiskVolume? Volume => partition.SelectedItem as VirtualDiskVolume;
    /// <summary>
    /// The password page is needed only for "pasta" or "bitlocker" protection. It is false when no
    /// partition is selected.
    /// </summary>
    private bool RequiresPassword => Volume is { Protection: "pasta" or "bitlocker" };
    public VirtualDiskOpenWizard(VirtualDiskRecord? selected, bool repair = false)
        : this(selected, repair, ServiceClient.SendAsync) { }
    private readonly TextBox path = new() { AccessibleName = "Arquivo VHD ou VHDX existente" };
    private readonly ComboBox partition = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Partição a montar" };
    private readonly ComboBox letter = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Letra da unidade" };
    private readonly TextBox password = new() { UseSystemPasswordChar = true, AccessibleName = "Senha ou chave de recuperação da unidade" };
    private readonly TextBox information = VirtualDiskWizardLayout.Text("Partições e proteção da imagem", 100);
    private readonly TextBox review = VirtualDiskWizardLayout.Text("Conferir a montagem", 240);
    private readonly TextBox progress = VirtualDiskWizardLayout.Text("Andamento da montagem", 230);
    private readonly ProgressBar bar = new() { Style = ProgressBarStyle.Marquee, AccessibleName = "Progresso da unidade", Height = 22 };
    private readonly AccessibleLabel heading = new() { AutoSize = true };
    private readonly Button back = new() { Text = "< Voltar", AutoSize = true };
    private readonly Button next = new() { Text = "Avançar >", AutoSize = true };
    private readonly Button cancel = new() { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
    private readonly List<AccessibleTableLayoutPanel> pages = [];
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Service-side record id. Prepare sets it from the preview reply, or from the selected record
    /// when repairing. vhd-get, vhd-volumes and vhd-mount all use it.
    /// </summary>
    private string id = "";
    /// <summary>
    /// Validated path that Prepare finished loading. While it is empty, step 0 does not advance.
    /// When it equals the current path and a record exists, Prepare skips the service entirely.
    /// </summary>
    private string preparedPath = "";
    internal VirtualDiskOpenWizard(VirtualDiskRecord? selected, bool repair, Func<ControlRequest, CancellationToken, Task<ControlResponse>> send)
    {
        this.send = send;
        this.repair = repair;
        current = selected;
        path.Text = selected?.ImagePath ?? "";
        Text = repair ? "Assistente de correção e montagem" : "Assistente de montagem de unidade virtual";
        Width = 820; Height = 590; MinimumSize = new Size(720, 510); StartPosition = FormStartPosition.CenterParent;
        AppAppearance.Heading(heading);
        AppAppearance.Emphasize(next, ButtonEmphasis.Primary);
        var shell = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 3 };
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.Controls.Add(heading, 0, 0);
        var pageHost = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
        pageHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pageHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.Controls.Add(pageHost, 0, 1);
        // All five pages share one cell; ShowStep makes only the current one visible.
        for (var i = 0; i < 5; i++)
        {
            var page = VirtualDiskWizardLayout.Page();
            pages.Add(page);
            pageHost.Controls.Add(page, 0, 0);
        }
        var picker = new AccessibleTableLayoutPanel { ColumnCount = 2, AutoSize = true };
        picker.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        picker.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        path.Dock = DockStyle.Fill;
        picker.Controls.Add(path);
        var browse = new Button { Text = "Escolher arquivo...", AutoSize = true, Enabled = !repair };
        picker.Controls.Add(browse);
        path.ReadOnly = repair;
        browse.Click += (_, _) => {
            using var d = new OpenFileDialog { Filter = "Imagens VHD e VHDX|*.vhd;*.vhdx", CheckFileExists = true };
            if (d.ShowDialog(this) == DialogResult.OK) path.Text = d.FileName;
        };
        VirtualDiskWizardLayout.Field(pages[0], "Imagem:", picker);
        VirtualDiskWizardLayout.Full(pages[0], new AccessibleLabel { AutoSize = true, MaximumSize = new Size(700, 0), Text = repair ?
            "Corrigir confere a identidade da imagem, desmonta e ejeta com segurança, renova a conexão e prepara a montagem. Feche os arquivos da unidade. O arquivo e o cadastro serão preservados. Uma cópia atualizada do mesmo disco pode ser reconhecida pelo identificador persistente e pela capacidade; outro disco não é adotado automaticamente." :
            "Escolha uma imagem existente. Avançar registra a imagem quando necessário e consulta suas partições, anexando-a ao Windows. Nenhum volume será formatado. Se cancelar depois dessa consulta, a imagem permanece cadastrada e pode continuar anexada; use Desmontar e ejetar para liberar o arquivo." });
        VirtualDiskWizardLayout.Field(pages[1], "Partição:", partition);
        VirtualDiskWizardLayout.Field(pages[1], "Unidade:", letter);
        VirtualDiskWizardLayout.Full(pages[1], information);
        VirtualDiskWizardLayout.Field(pages[2], "Senha ou recuperação:", password);
        VirtualDiskWizardLayout.Full(pages[2], new AccessibleLabel { AutoSize = true, MaximumSize = new Size(700, 0), Text = "Digite a senha desta unidade ou sua chave de recuperação. Essa etapa só aparece quando a partição usa criptografia. A senha não será gravada no cadastro." });
        VirtualDiskWizardLayout.Full(pages[3], review);
        VirtualDiskWizardLayout.Full(pages[4], bar);
        VirtualDiskWizardLayout.Full(pages[4], progress);
        var commands = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        commands.Controls.AddRange([back, next, cancel]);
        shell.Controls.Add(commands, 0, 2);
        Controls.Add(shell); CancelButton = cancel;
        // From the review page, Back skips the password page when the partition needs none. For
        // example, step 3 without a password goes to 1, and with one goes to 2.
        back.Click += (_, _) => ShowStep(step == 3 && !RequiresPassword ? 1 : step - 1);
        next.Click += async (_, _) => await Advance();
        // The button's DialogResult closes the form; this handler only records whether the service
        // keeps working afterward.
        cancel.Click += (_, _) => { ContinueInBackground = started && !completed; };
        partition.SelectedIndexChanged += (_, _) => DescribeVolume();
        Shown += (_, _) => ShowStep(0);
        // Sets the initial page state without moving focus or announcing. The Shown handler
        // repeats the call with focus.
        ShowStep(0, false);
    }

    /// <summary>
    /// Attaches the secret only in Password. A non-zero code becomes an IOException carrying the
    /// service message, so callers handle only success and Advance shows the failure.
    /// </summary>
    private async Task<ControlResponse> Send(string command, VirtualDiskRequest request, string secret = "")
    {
        var response = await send(new ControlRequest { Command = command, VirtualDisk = request, Password = secret }, lifetime.Token);
        if (response.Code != 0) throw new IOException(response.Message);
        return response;
    }

    /// <summary>
    /// Escape closes at once as Cancel and clears ContinueInBackground even if a mount had started.
    /// </summary>
    protected override void HandleEscape()
    {
        ContinueInBackground = false;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>
    /// Polls vhd-get every 400 ms. The progress text and announcement update only when the phase
    /// changes; for example, phases A, A, B give two updates. It returns the record once the
    /// service is no longer busy, throws the record's Error if one is set, and gives up with a
    /// TimeoutException after five minutes.
    /// </summary>
    private async Task<VirtualDiskRecord> WaitForOperation()
    {
        var deadline = DateTime.UtcNow.AddMinutes(5);
        var before = "";
        while (true)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            var response = await Send("vhd-get", new() { Id = id });
            var status = JsonSerializer.Deserialize<VirtualDiskStatus>(response.Message) ?? throw new IOException("Estado da unidade inválido.");
            // The form can be disposed between polls, so its controls are touched only while it
            // exists.
            if (!IsDisposed && before != status.Record.Phase)
            {
                before = status.Record.Phase;
                progress.Text = status.Record.ImagePath + Environment.NewLine + before;
                Notify(before);
            }
            if (!status.Busy)
            {
                if (status.Record.Error.Length > 0) throw new IOException(status.Record.Error);
                return status.Record;
            }
            // The deadline is checked after reading the status, so a finished result that arrives
            // at the deadline is still returned.
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("A operação continua pelo serviço. Acompanhe em Progresso das operações; o arquivo e o cadastro foram preservados.");
            await Task.Delay(400, lifetime.Token);
        }
    }

    private async Task Prepare()
    {
        var image = VirtualDiskPolicy.ValidateImagePath(path.Text.Trim());
        // Going back to page 0 and forward again with the same path reuses the loaded partitions
        // instead of re-registering.
        if (preparedPath == image && current is not null) return;
        List<VirtualDiskVolume> volumes;
        if (repair)
        {
            if (current is null) throw new IOException("Selecione a unidade para corrigir.");
            // The service answers with a challenge describing the image identity and capacities.
            // Its token must be sent back in vhd-repair-confirm.
            var preview = (await Send("vhd-repair-prepare", new() { Id = current.Id })).Message;
            var challenge = JsonSerializer.Deserialize<RepairChallenge>(preview) ?? throw new IOException("Conferência da imagem inválida.");
            if (AccessibleMessage.Show(this,
                "Corrigir a conexão desta imagem?" + Environment.NewLine + Environment.NewLine +
                $"{challenge.ImagePath}{Environment.NewLine}Tamanho no cadastro: {challenge.PreviousCapacity / 1_073_741_824d:N3} GB. Tamanho atual: {challenge.ActualCapacity / 1_073_741_824d:N3} GB.{Environment.NewLine}" +
                (challenge.IdentifierUpgrade ? "O cadastro usa a identificação antiga do VHDX e será atualizado para o identificador permanente. A identidade do arquivo confere." + Environment.NewLine :
                challenge.IdentifierChanged ? "O identificador do Windows mudou, mas a identidade do arquivo confere." + Environment.NewLine : "A identidade do arquivo confere." + Environment.NewLine) +
                "A unidade será desmontada e ejetada antes de renovar a conexão. Arquivos abertos impedem a correção. Os dados e o cadastro serão preservados.",
                "Conferir e corrigir unidade", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Declining returns before id and preparedPath change, so with an empty preparedPath
            // the wizard stays on page 0.
            id = current.Id;
            await Send("vhd-repair-confirm", new() { Id = id, Challenge = challenge.Token });
        }
        else
        {
            // Registers the image if needed. The reply JSON's Id property names the record that is
            // polled next.
            var ok = (await Send("vhd-preview", new() { ImagePath = image })).Message;
            using var json = JsonDocument.Parse(ok);
            id = json.RootElement.GetProperty("Id").GetString()!;
        }
        current = await WaitForOperation();
        if (IsDisposed) return;
        // A vault that is already mounted needs no choices: both flags are set and Advance jumps
        // straight to page 4 with OK.
        if (current.Mounted && current.Encryption == "pasta")
        {
            completed = started = true;
            preparedPath = image;
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = 100;
            progress.Text = "O cofre já está desbloqueado em " + current.Letter + ":." + Environment.NewLine + current.ImagePath + Environment.NewLine + Environment.NewLine + "Pressione OK para voltar à lista de unidades.";
            return;
        }
        // The list is reset first, so preparing again does not duplicate entries. Pages are
        // requested from 0 until HasMore is false.
        current.Volumes = [];
        for (var page = 0;;)
        {
            using var json = JsonDocument.Parse((await Send("vhd-volumes", new() { Id = id, Page = page++ })).Message);
            current.Volumes.AddRange(JsonSerializer.Deserialize<List<VirtualDiskVolume>>(json.RootElement.GetProperty("Volumes").GetRawText()) ?? []);
            if (!json.RootElement.GetProperty("HasMore").GetBoolean()) break;
        }
        volumes = current.Volumes;
        if (volumes.Count == 0) throw new IOException("Não há partição de dados utilizável nesta imagem. Ela foi preservada sem formatação.");
        partition.Items.Clear(); foreach (var item in volumes) partition.Items.Add(item);
        var index = volumes.FindIndex(v => v.Partition == current.SelectedPartition);
        // FindIndex gives -1 when the saved partition is not listed, and Math.Max turns that into
        // the first partition.
        partition.SelectedIndex = Math.Max(0, index);
        letter.Items.Clear(); letter.Items.AddRange(VirtualDiskWizardLayout.Letters(volumes.Select(v => v.Letter)).Cast<object>().ToArray());
        // PreferredLetter is used only when it is exactly one character, otherwise the record's
        // current letter. If the wanted letter is not offered, the first candidate is selected.
        var wanted = current.PreferredLetter.Length == 1 ? current.PreferredLetter : current.Letter;
        if (letter.Items.Contains(wanted)) letter.SelectedItem = wanted;
        else if (letter.Items.Count > 0) letter.SelectedIndex = 0;
        // The password is cleared on every fresh preparation, so a secret typed for one image
        // never carries over to another.
        password.Clear(); preparedPath = image;
    }

    private void DescribeVolume() => information.Text = Volume is null ? "Escolha uma partição." :
        $"{Volume}{Environment.NewLine}Proteção: {(Volume.Protection == "pasta" ? "Cofre do RalviTia" : Volume.Protection == "bitlocker" ? "BitLocker" : "Sem criptografia")}.{Environment.NewLine}" +
        (RequiresPassword ? "A senha ou recuperação será pedida na próxima etapa." : "Esta partição não precisa de senha.");

    private void ShowStep(int value, bool focus = true)
    {
        // Clamping keeps any computed target, such as step - 1 from page 0, inside the five pages.
        step = Math.Clamp(value, 0, 4);
        for (var i = 0; i < pages.Count; i++) pages[i].Visible = i == step;
        pages[step].BringToFront();
        heading.Text = step switch { 0 => "Etapa 1: escolher a imagem", 1 => "Etapa 2: partição e unidade", 2 => "Etapa 3: desbloquear a unidade", 3 => "Conferir e concluir a montagem", _ => completed ? "Unidade montada" : "Montagem em andamento" };
        // Back is disabled on the first and progress pages, and both buttons are disabled while a
        // request is running.
        back.Enabled = !busy && step > 0 && step < 4;
        next.Enabled = !busy && step < 4;
        next.Text = step == 3 ? "Concluir" : "Avançar >";
        cancel.Text = completed ? "OK" : started ? "Continuar em segundo plano" : "Cancelar";
        // Once the work is done, Enter presses the OK (cancel) button to close; otherwise it
        // presses Next.
        AcceptButton = completed && step != 3 ? cancel : next;
        // The review text is rebuilt each time page 3 appears, so it reflects the latest partition
        // and letter.
        if (step == 3)
            review.Text = $"Imagem: {current?.ImagePath}{Environment.NewLine}{Volume}{Environment.NewLine}Unidade escolhida: {letter.SelectedItem}:{Environment.NewLine}Proteção: {(RequiresPassword ? "A senha/recuperação será usada somente para abrir esta unidade" : "Sem criptografia; não pede senha")}{Environment.NewLine}{Environment.NewLine}Concluir monta a unidade. A imagem permanece na lista após desmontar ou ejetar.";
        if (focus) { Notify(heading.Text); (step switch { 0 => (Control)path, 1 => partition, 2 => password, 3 => review, _ => progress }).Focus(); }
    }

    private async Task Advance()
    {
        if (busy) return;
        // Saved so that a failure returns the user to the page they were on.
        var previousStep = step;
        busy = true; back.Enabled = next.Enabled = false;
        // Cancellation caused by disposal is ignored. A timeout keeps page 4 and the started flag,
        // because the service continues. Any other error clears started, returns to previousStep
        // and shows the message. Finally re-enables the buttons according to the page.
        try
        {
            // Moves to page 1, or to page 4 when the vault was already open. It stays on page 0
            // when Prepare returned without preparing.
            if (step == 0) { await Prepare(); if (!IsDisposed && preparedPath.Length > 0) ShowStep(completed ? 4 : 1); return; }
            if (step == 1)
            {
                if (Volume is null || letter.SelectedItem is not string selectedLetter) throw new IOException("Escolha a partição e uma unidade disponível.");
                VirtualDiskPolicy.Letter(selectedLetter);
                // The password page is shown only for protected partitions; others go straight to
                // review.
                ShowStep(RequiresPassword ? 2 : 3);
                return;
            }
            // A blank or whitespace-only password is rejected before review.
            if (step == 2) { if (string.IsNullOrWhiteSpace(password.Text)) throw new IOException("Informe a senha ou a chave de recuperação desta unidade."); ShowStep(3); return; }
            if (step == 3)
            {
                // The password is sent only when the partition requires one. started is set after
                // this call because Send throws if the service refuses.
                await Send("vhd-mount", new() { Id = id!, Partition = Volume!.Partition, Letter = (string)letter.SelectedItem! }, RequiresPassword ? password.Text : "");
                started = true;
                ShowStep(4);
                // While this waits, the cancel button reads "Continuar em segundo plano".
                current = await WaitForOperation();
                if (IsDisposed) return;
                completed = true;
                bar.Style = ProgressBarStyle.Continuous; bar.Value = 100;
                progress.Text = $"Unidade montada em {current.Letter}:{Environment.NewLine}{current.ImagePath}{Environment.NewLine}{Environment.NewLine}Pressione OK para fechar o assistente.";
                // Called again so the heading becomes "Unidade montada" and the cancel button
                // becomes OK.
                ShowStep(4);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) { if (!IsDisposed) { if (error is not TimeoutException) { started = false; ShowStep(previousStep); } AccessibleMessage.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
        finally { busy = false; if (!IsDisposed) { back.Enabled = step > 0 && step < 4; next.Enabled = step < 4; } }
    }

    protected override void Dispose(bool disposing)
    {
        // Cancelling first stops any pending Send, poll or delay before the token source is
        // disposed.
        if (disposing) { lifetime.Cancel(); lifetime.Dispose(); }
        base.Dispose(disposing);
    }
}
