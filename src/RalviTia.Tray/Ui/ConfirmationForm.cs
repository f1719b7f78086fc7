/*
 * Yes/No dialog showing a long read-only message, with a checkbox to stop future confirmations;
 * the caller reads DialogResult and DoNotShowAgain after it closes.
 */
namespace RalviTia.Tray;

    internal sealed class ConfirmationForm : AccessibleForm
    {
        /// <summary>
        /// Unchecked by default, so it is true only if the user ticked the box before closing.
        /// </summary>
        public bool DoNotShowAgain => dismiss.Checked;
        private readonly WindowsCheckBox dismiss = new()
        {
            Text = "Não &exibir esta mensagem novamente",
            AccessibleDescription = "Dispensa esta confirmação nas próximas vezes. Você pode reativá-la em Configurações, na guia Mensagens."
        };

        public ConfirmationForm(string text, string caption)
        {
            Text = caption;
            AccessibleName = caption;
            Width = 700;
            Height = 420;
            MinimumSize = new(550, 330);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            var root = new AccessibleTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new(16),
                ColumnCount = 1,
                RowCount = 3
            };
            // The message row takes all leftover height; the default row styles size the checkbox
            // and button rows to their content.
            root.RowStyles.Add(new(SizeType.Percent, 100));
            root.RowStyles.Add(new());
            root.RowStyles.Add(new());
            var body = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                ScrollBars = ScrollBars.Vertical,
                Text = text,
                AccessibleName = "Mensagem da confirmação"
            };
            root.Controls.Add(body);
            root.Controls.Add(dismiss);
            var buttons = new AccessibleFlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            var yes = new Button { Text = "&Sim", AutoSize = true, DialogResult = DialogResult.Yes };
            var no = new Button { Text = "&Não", AutoSize = true, DialogResult = DialogResult.No };
            buttons.Controls.Add(yes);
            buttons.Controls.Add(no);
            root.Controls.Add(buttons);
            Controls.Add(root);
            // Enter and Esc both answer No, so confirming requires choosing Sim explicitly.
            AcceptButton = no;
            CancelButton = no;
            // On showing, focus goes to No and the message text is left with no highlighted
            // selection.
            Shown += (_, _) =>
            {
                no.Focus();
                body.SelectionLength = 0;
            };
        }
    }
