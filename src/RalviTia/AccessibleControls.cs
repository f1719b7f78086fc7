/*
 * Windows Forms building blocks for the panel's accessible interface. AccessibleForm owns an
 * invisible alert label that Notify fills and announces, and catches Escape and F3 before child
 * controls see them. AccessibleLabel raises the accessibility events that carry those
 * announcements to screen readers. AppAppearance builds headers and applies emphasis, leaving
 * colors to the system whenever high contrast is on. AccessibleMessage speaks a message box's text
 * before showing the box.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RalviTia;

/// <summary>
/// Base das janelas do painel: Esc fecha ou cancela, F3 lê a janela pela fala nativa, e Notify entrega uma mensagem
/// aos leitores de tela (as mensagens da fala nativa chegam por aqui).
/// </summary>
internal class AccessibleForm : Form
{
    /// <summary>
    /// With zero height and bottom docking, the label takes no visible space and no tab stop. It
    /// still stays in the accessibility tree with the Alert role, which gives Notify a control to
    /// announce from.
    /// </summary>
    private readonly AccessibleLabel announcement = new() { AutoSize = false, Height = 0, Dock = DockStyle.Bottom, AccessibleRole = AccessibleRole.Alert, TabStop = false };

    public AccessibleForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        // The label is added here so it gets a window handle together with the form. Until it has
        // one, Announce and the name-change event stay silent.
        Controls.Add(announcement);
    }

    public static TextBox AccessibleTextBox(string accessibleName, int maxLength, string text)
        => new() { AccessibleName = accessibleName, MaxLength = maxLength, Text = text };

    /// <summary>
    /// Setting Text already raises a name change through AccessibleLabel, and the explicit name and
    /// the alert follow it. Calls on a disposed form are dropped, and so is empty or whitespace
    /// text.
    /// </summary>
    public void Notify(string text)
    {
        if (IsDisposed || string.IsNullOrWhiteSpace(text)) return;
        announcement.Text = text;
        announcement.AccessibleName = text;
        announcement.Announce();
    }

    /// <summary>
    /// Subclasses can override this. By default, a form with a CancelButton acts as if that button
    /// were clicked, so its own cancel logic runs. Otherwise the form closes with Cancel.
    /// </summary>
    protected virtual void HandleEscape()
    {
        if (CancelButton is IButtonControl cancel) cancel.PerformClick();
        else
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While a combo box shows its list, Escape goes to the combo box so it closes the list
        // instead of the form. Returning true marks the key as handled.
        if (keyData == Keys.Escape && !(ActiveControl is ComboBox { DroppedDown: true }))
        {
            HandleEscape();
            return true;
        }
        if (keyData == Keys.F3)
        {
            // F3 is consumed even when there is no speech controller.
            NativeSpeech.Controller?.ReadWindow();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}

/// <summary>Rótulo que avisa os leitores de tela quando o texto muda.</summary>
internal class AccessibleLabel : Label
{
    internal void Announce()
    {
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.SystemAlert, -1);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
    }
}

/// <summary>Painéis de layout: agrupam sem entrar na ordem de tabulação.</summary>
internal class AccessibleTableLayoutPanel : TableLayoutPanel
{
    public AccessibleTableLayoutPanel() { TabStop = false; AccessibleRole = AccessibleRole.Grouping; }
}

internal class AccessibleFlowLayoutPanel : FlowLayoutPanel
{
    public AccessibleFlowLayoutPanel() { TabStop = false; AccessibleRole = AccessibleRole.Grouping; }
}

/// <summary>Caixa de mensagem do Windows, lida também pela fala nativa.</summary>
internal static class AccessibleMessage
{
    /// <summary>
    /// The speech call comes first because MessageBox.Show blocks until the box is dismissed. A
    /// caption A and a text B are spoken as "A. B".
    /// </summary>
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        NativeSpeech.Speak(caption + ". " + text);
        return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
    }

    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
    {
        NativeSpeech.Speak(caption + ". " + text);
        return MessageBox.Show(text, caption, buttons, icon, defaultButton);
    }
}

/// <summary>Cores e ênfases do painel; o tema de alto contraste mantém as cores do sistema.</summary>
internal static class AppAppearance
{
    public static Color Blue { get; } = Color.FromArgb(0, 95, 184);
    public static Color Green { get; } = Color.FromArgb(16, 124, 16);
    public static Color Warning { get; } = Color.FromArgb(196, 89, 17);
    public static Color Selection { get; } = Color.FromArgb(204, 228, 247);

    public static Control Header(string title, string subtitle)
    {
        var header = new AccessibleTableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0, 0, 0, 10) };
        var heading = new AccessibleLabel { AutoSize = true, Text = title };
        Heading(heading);
        header.Controls.Add(heading);
        // A maximum width of 900 with height 0 makes the subtitle wrap at 900 pixels and grow as
        // tall as it needs.
        header.Controls.Add(new AccessibleLabel { AutoSize = true, Text = subtitle, MaximumSize = new Size(900, 0) });
        return header;
    }

    public static void Heading(Label label)
    {
        // The heading is one and a half times the current size, so a 9 pt font becomes 13.5 pt.
        label.Font = new Font(label.Font.FontFamily, label.Font.Size * 1.5F, FontStyle.Bold);
        label.AccessibleRole = AccessibleRole.StaticText;
        if (!SystemInformation.HighContrast) label.ForeColor = Blue;
    }

    public static void Emphasize(Button button, ButtonEmphasis emphasis)
    {
        // Bold is applied even in high contrast, where only the color is skipped. Any emphasis
        // other than the three listed gets the normal control text color.
        if (emphasis == ButtonEmphasis.Primary) button.Font = new Font(button.Font, FontStyle.Bold);
        if (SystemInformation.HighContrast) return;
        button.ForeColor = emphasis switch
        {
            ButtonEmphasis.Primary => Blue,
            ButtonEmphasis.Positive => Green,
            ButtonEmphasis.Caution => Warning,
            _ => SystemColors.ControlText
        };
    }

    public static void Status(Label label)
    {
        label.AccessibleRole = AccessibleRole.StatusBar;
        label.Font = new Font(label.Font, FontStyle.Bold);
    }
}

internal static class AppBrand
{
    public static Icon Icon { get; } = new(typeof(AppBrand).Assembly.GetManifestResourceStream("RalviTia.Tray.ico")
        ?? throw new IOException("Ícone do RalviTia ausente."));
}

/// <summary>O que a lista desenha à esquerda de um item: símbolo, cadeado e alerta.</summary>
internal readonly record struct ItemArtwork(ItemSymbol Symbol, bool Protected, bool Open, bool Attention);
