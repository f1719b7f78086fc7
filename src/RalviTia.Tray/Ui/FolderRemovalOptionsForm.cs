/*
 * Dialog explaining removal of a folder's registration without restoring it. It offers, unchecked
 * by default, to also delete leftover stored data. Conferir returns OK and the caller reads
 * DeleteRemnants.
 */
namespace RalviTia.Tray;

    internal sealed class FolderRemovalOptionsForm : AccessibleForm
    {
        /// <summary>
        /// True only if the user ticked the box; read after the dialog returns OK.
        /// </summary>
        public bool DeleteRemnants => deleteRemnants.Checked;
        // Preserve remnants by default.
        private readonly CheckBox deleteRemnants = new()
        {
            Text = "Apagar também os restos identificados do armazenamento desta pasta",
            AutoSize = true,
            Checked = false
        };

        public FolderRemovalOptionsForm(string path)
        {
            Text = "Remover cadastro sem restaurar";
            Width = 700;
            Height = 340;
            MinimumSize = new(540, 300);
            StartPosition = FormStartPosition.CenterParent;
            var root = new AccessibleTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new(14),
                ColumnCount = 1,
                RowCount = 3
            };
            // The explanation row fills the free height while the checkbox and buttons size to
            // their content.
            root.RowStyles.Add(new(SizeType.Percent, 100));
            root.RowStyles.Add(new());
            root.RowStyles.Add(new());
            root.Controls.Add(new AccessibleLabel
            {
                AutoSize = true,
                MaximumSize = new(630, 0),
                Text = path + "\r\n\r\nUse esta manutenção quando o armazenamento foi apagado, danificado ou você " +
                    "deseja abandonar a proteção. Ela não recupera nem descriptografa os arquivos.\r\n\r\n" +
                    "Por padrão, remove somente o cadastro e pastas vazias. Os dados que ainda existirem serão " +
                    "preservados. Para tentar recuperá-los, cancele e faça uma cópia de segurança antes. A senha mestra " +
                    "será exigida."
            });
            root.Controls.Add(deleteRemnants);
            var buttons = new AccessibleFlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, AutoSize = true };
            var confirm = new Button { Text = "Conferir...", DialogResult = DialogResult.OK, AutoSize = true };
            // Cancel is added first so the right-to-left flow shows it at the far right, with
            // Conferir to its left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(confirm);
            root.Controls.Add(buttons);
            Controls.Add(root);
            // Enter and Esc both cancel, and Cancel gets focus on showing, so removal proceeds
            // only when Conferir is chosen explicitly.
            AcceptButton = cancel;
            CancelButton = cancel;
            Shown += (_, _) => cancel.Focus();
        }
    }
