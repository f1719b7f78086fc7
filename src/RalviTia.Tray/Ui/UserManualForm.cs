/*
 * Shows the user manual as a searchable list of topics next to the text of the selected topic.
 * Every change to the search box refills the list from UserManualContent.Search and selects the
 * first match. Each selection change then copies that topic's body into the read-only text box.
 * Buttons, and the keys handled in ProcessCmdKey, move the selection through Step, move focus
 * between the search box and the list, read the topic aloud or copy it to the clipboard.
 */
using System.Windows.Forms;

namespace RalviTia.Tray;

/// <summary>
/// Manual de uso: tópicos, pesquisa e os atalhos de teclado (F1). Enter ou Ler tópico leva ao texto;
/// Ctrl+F à pesquisa; Alt+T e F1 aos tópicos; Ctrl+PageUp e Ctrl+PageDown, Anterior e Próximo mudam de tópico.
/// </summary>
internal sealed class UserManualForm : AccessibleForm
{
    private readonly TextBox search = AccessibleTextBox("Pesquisar no manual", 100, "");
    /// <summary>
    /// Turning IntegralHeight off lets the list fill its layout cell exactly, instead of shrinking
    /// to whole rows.
    /// </summary>
    private readonly ListBox topics = new() { Dock = DockStyle.Fill, AccessibleName = "Tópicos do manual", IntegralHeight = false };
    private readonly TextBox body = new()
    {
        Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, AccessibleName = "Texto do tópico"
    };

    public UserManualForm()
    {
        Text = "Manual de uso - RalviTia";
        Width = 900; Height = 640; MinimumSize = new(700, 480);
        StartPosition = FormStartPosition.CenterParent;
        // The layout has row 0 for the key hints across both columns and row 1 for the search box.
        // Row 2 holds the list and the text, and it is the only row that grows. Row 3 holds the
        // buttons across both columns.
        var root = new AccessibleTableLayoutPanel { Dock = DockStyle.Fill, Padding = new(12), ColumnCount = 2, RowCount = 4 };
        root.ColumnStyles.Add(new(SizeType.Percent, 35));
        root.ColumnStyles.Add(new(SizeType.Percent, 65));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        var keys = new AccessibleLabel { AutoSize = true, MaximumSize = new(860, 0), Text = HelpHints.Keys };
        root.Controls.Add(keys, 0, 0);
        root.SetColumnSpan(keys, 2);
        root.Controls.Add(new AccessibleLabel { AutoSize = true, Text = "Pesquisar:" }, 0, 1);
        search.Dock = DockStyle.Top;
        root.Controls.Add(search, 1, 1);
        root.Controls.Add(topics, 0, 2);
        root.Controls.Add(body, 1, 2);
        var read = new Button { Text = "Ler tópico", AutoSize = true };
        var previous = new Button { Text = "&Anterior", AutoSize = true };
        var next = new Button { Text = "&Próximo", AutoSize = true };
        var copy = new Button { Text = "Copiar tópico", AutoSize = true };
        var clear = new Button { Text = "Limpar", AutoSize = true };
        var close = new Button { Text = "Fechar", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([read, previous, next, copy, clear, close]);
        root.Controls.Add(buttons, 0, 3);
        root.SetColumnSpan(buttons, 2);
        Controls.Add(root);
        AcceptButton = read;
        CancelButton = close;
        read.Click += (_, _) => ReadTopic();
        previous.Click += (_, _) => Step(-1);
        next.Click += (_, _) => Step(1);
        // Copying needs a selected topic. It takes the body from the text box, which already has
        // normalised line breaks.
        copy.Click += (_, _) => { if (topics.SelectedItem is UserManualTopic topic) Clipboard.SetText(topic.Title + "\r\n\r\n" + body.Text); };
        clear.Click += (_, _) => { search.Text = ""; topics.Focus(); };
        search.TextChanged += (_, _) => Fill();
        topics.SelectedIndexChanged += (_, _) =>
            body.Text = topics.SelectedItem is UserManualTopic topic ? topic.Body.Replace("\r\n", "\n").Replace("\n", "\r\n") : "";
        Shown += (_, _) => topics.Focus();
        // Filling the list here means it already has topics before the form is shown.
        Fill();
    }

    private void ReadTopic()
    {
        if (topics.SelectedItem is not UserManualTopic topic) return;
        // The caret moves to the start of the text while the title and the raw body are spoken.
        body.Focus();
        body.Select(0, 0);
        NativeSpeech.Speak(topic.Title + ". " + topic.Body);
    }

    private void Step(int step)
    {
        // The new index is clamped to the list. For example, with 5 topics, Step(1) at index 4
        // stays at 4, and Step(-1) at index 0 or with no selection (-1) goes to 0. An empty list
        // is left alone.
        if (topics.Items.Count > 0) topics.SelectedIndex = Math.Clamp(topics.SelectedIndex + step, 0, topics.Items.Count - 1);
    }

    /// <summary>
    /// ProcessCmdKey sees keys before the focused control does, so these shortcuts also work while
    /// typing in the search box. Returning true consumes the key.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Control | Keys.F: search.Focus(); return true;
            case Keys.Alt | Keys.T: case Keys.F1: topics.Focus(); return true;
            case Keys.Control | Keys.PageUp: Step(-1); return true;
            case Keys.Control | Keys.PageDown: Step(1); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Fill()
    {
        var found = UserManualContent.Search(search.Text);
        topics.BeginUpdate();
        // Clearing the items removes the selection, so the body is rewritten just below in both
        // branches.
        topics.Items.Clear();
        foreach (var topic in found) topics.Items.Add(topic);
        topics.EndUpdate();
        // Selecting index 0 fires SelectedIndexChanged, which loads the first match's text. When
        // nothing matches, the message is written last so it stays visible.
        if (topics.Items.Count > 0) topics.SelectedIndex = 0;
        else body.Text = "Nenhum tópico encontrado. Tente outra palavra.";
        // The count is announced with the right form: "1 tópico." for one match, and otherwise,
        // for example, "0 tópicos." or "7 tópicos.".
        Notify(found.Count == 1 ? "1 tópico." : found.Count + " tópicos.");
    }
}
