using System;
using System.Windows.Forms;

namespace RalviTia.Tray;

internal sealed class ItemAliasForm : AccessibleForm
{
    private readonly TextBox alias = AccessibleForm.AccessibleTextBox(MainForm.L("Apelido no container remoto", "Remote container alias"), 200, ItemAliasStore.DefaultAlias);
    public string? Alias { get; private set; }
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
            AccessibleMessage.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            alias.Focus();
        }
    }
    private void ItemAliasForm_Shown(object? sender, EventArgs e) { alias.Focus(); alias.SelectAll(); }
}
