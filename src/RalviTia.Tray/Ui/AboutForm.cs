using System.Windows.Forms;

namespace RalviTia.Tray;

internal sealed class AboutForm : AccessibleForm
{
    public AboutForm()
    {
        Text = "Sobre o RalviTia";
        Width = 560; Height = 300;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        var panel = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, Padding = new(16), ColumnCount = 1 };
        panel.Controls.Add(AppAppearance.Header("RalviTia", "Versão " + typeof(AboutForm).Assembly.GetName().Version!.ToString(3)));
        panel.Controls.Add(new AccessibleLabel
        {
            AutoSize = true, MaximumSize = new(510, 0),
            Text = "Protege pastas com senha, com ou sem criptografia em cofre, e gerencia unidades virtuais VHD e VHDX. "
                + "O serviço RalviTiaWinFsp apresenta as pastas protegidas pelo WinFsp; o painel conversa com ele e com a fala nativa e a ajuda guiada."
        });
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        panel.Controls.Add(ok);
        Controls.Add(panel);
        // OK serves as both accept and cancel button, so Enter and Escape both close the window.
        AcceptButton = ok;
        CancelButton = ok;
    }
}

internal static class CloudRiskWarning
{
    // Sim só por escolha explícita: o botão padrão é Não, e Escape ou fechar a janela também respondem Não.
    public static bool Confirm(IWin32Window owner, string message)
    {
        const string caption = "Pasta possivelmente sincronizada com a nuvem";
        using var form = new AccessibleForm
        {
            Text = caption, AccessibleName = caption, Width = 700, Height = 420, MinimumSize = new(550, 330),
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false
        };
        var panel = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, Padding = new(16), ColumnCount = 1, RowCount = 2 };
        // The message row takes all the remaining height, and the button row sizes to its buttons.
        panel.RowStyles.Add(new(SizeType.Percent, 100));
        panel.RowStyles.Add(new());
        var body = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = message, AccessibleName = "Mensagem do aviso" };
        panel.Controls.Add(body);
        var buttons = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var no = new Button { Text = "&Não", AutoSize = true, DialogResult = DialogResult.No };
        buttons.Controls.Add(new Button { Text = "&Sim", AutoSize = true, DialogResult = DialogResult.Yes });
        buttons.Controls.Add(no);
        panel.Controls.Add(buttons);
        form.Controls.Add(panel);
        form.AcceptButton = form.CancelButton = no;
        // Clearing the selection keeps the message from appearing fully highlighted once focus
        // moves to Não.
        form.Shown += (_, _) => { no.Focus(); body.SelectionLength = 0; };
        // The speech is started before ShowDialog blocks, so it runs while the window is open.
        NativeSpeech.Speak(caption + ". " + message);
        return form.ShowDialog(owner) == DialogResult.Yes;
    }
}
