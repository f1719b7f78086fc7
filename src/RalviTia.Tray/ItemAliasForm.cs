/*
 * Modal dialog that edits the alias shown in place of an item's path. Save passes the text through
 * ItemAliasStore.Normalize. Valid text sets Alias and closes the dialog with OK, while rejected
 * text keeps it open. Alias stays null when the dialog is cancelled.
 */
using System;
using System.Windows.Forms;

namespace RalviTia.Tray;

internal sealed class ItemAliasForm : AccessibleForm
{
    /// <summary>
    /// The default alias given here is replaced by currentAlias in the constructor.
    /// </summary>
    private readonly TextBox alias = AccessibleForm.AccessibleTextBox(MainForm.L("Apelido no container remoto", "Remote container alias"), ItemAliasStore.MaximumLength, ItemAliasStore.DefaultAlias);
    public string? Alias { get; private set; }

    public ItemAliasForm(string path, string currentAlias)
    {
        Text = MainForm.L("Definir apelido", "Set alias");
        Width = 580; Height = 230;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        alias.Text = currentAlias;
        alias.Dock = DockStyle.Top;
        var panel = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1 };
        panel.Controls.Add(new AccessibleLabel { AutoSize = true, MaximumSize = new System.Drawing.Size(530, 0),
            Text = MainForm.L("Apelido mostrado na lista no lugar do caminho. Deixe vazio para mostrar o caminho.", "Alias shown in the list instead of the path. Leave empty to show the path.") + "\r\n" + path });
        panel.Controls.Add(alias);
        var buttons = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = MainForm.L("Cancelar", "Cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
        // Unlike cancel, save sets no DialogResult, so Enter or a click runs the handler, which
        // can keep the dialog open.
        var save = new Button { Text = MainForm.L("Salvar", "Save"), AutoSize = true };
        save.Click += Save;
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = save;
        CancelButton = cancel;
        Shown += ItemAliasForm_Shown;
    }

    private void Save(object? sender, EventArgs e)
    {
        try
        {
            Alias = ItemAliasStore.Normalize(alias.Text);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (ArgumentException ex)
        {
            // Normalize rejected the text: the message is shown, Alias is left unchanged, and
            // focus returns to the box for correction.
            AccessibleMessage.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            alias.Focus();
        }
    }
    /// <summary>
    /// Selecting all means typing replaces the current alias instead of appending to it.
    /// </summary>
    private void ItemAliasForm_Shown(object? sender, EventArgs e) { alias.Focus(); alias.SelectAll(); }
}
