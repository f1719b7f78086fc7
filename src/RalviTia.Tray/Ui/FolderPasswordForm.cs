/*
 * Dialog that collects a new folder password, its confirmation and whether the folder is
 * encrypted, which is checked by default. The OK button has no DialogResult of its own, so
 * clicking it or pressing Enter runs ValidateAndClose. That method sets OK only when the password
 * passes, and the caller then reads FolderPassword and Encrypt.
 */
namespace RalviTia.Tray;

    internal sealed class FolderPasswordForm : AccessibleForm
    {
        /// <summary>
        /// Holds whatever was typed even after Cancel, so it is meaningful only when the result is
        /// OK.
        /// </summary>
        public string FolderPassword => txtPassword.Text;
        public bool Encrypt => encrypt.Checked;

        private readonly TextBox txtPassword = new() { UseSystemPasswordChar = true };
        private readonly TextBox txtConfirm = new() { UseSystemPasswordChar = true };
        private readonly WindowsCheckBox encrypt = new() { Text = "Criptografar conteúdo e nomes dos arquivos", Checked = true };

        public FolderPasswordForm(string path)
        {
            Text = "Senha da pasta - RalviTia";
            Width = 540;
            Height = 405;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;

            var layout = new AccessibleTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new(14),
                ColumnCount = 1,
                AutoSize = true
            };

            // A maximum width with zero height lets the auto-sized label wrap long paths onto more
            // lines.
            layout.Controls.Add(new AccessibleLabel
            {
                AutoSize = true,
                MaximumSize = new(490, 0),
                Text = "Pasta: " + path + "\n\nCrie uma senha para esta pasta. A senha mestra fica disponível para recuperação " +
                    "e configurações."
            });
            layout.Controls.Add(new AccessibleLabel { AutoSize = true, Text = "Senha da pasta:", Margin = new(0, 12, 0, 2) });
            txtPassword.AccessibleName = "Senha exclusiva da pasta";
            layout.Controls.Add(txtPassword);
            layout.Controls.Add(new AccessibleLabel { AutoSize = true, Text = "Confirmar senha:", Margin = new(0, 8, 0, 2) });
            txtConfirm.AccessibleName = "Confirmar senha exclusiva da pasta";
            layout.Controls.Add(txtConfirm);
            layout.Controls.Add(encrypt);
            layout.Controls.Add(new AccessibleLabel
            {
                AutoSize = true,
                MaximumSize = new(490, 0),
                Text = "Com criptografia, o próximo passo mostra o espaço necessário e oferece economia por arquivo. " +
                    "Sem criptografia, a pasta é movida dentro do mesmo disco, sem uma segunda cópia dos arquivos; o " +
                    "conteúdo físico permanece sem criptografia."
            });

            // Right-to-left flow puts the first-added OK button at the right edge with Cancel to
            // its left.
            var buttons = new AccessibleFlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                Margin = new(0, 12, 0, 0)
            };
            var ok = new Button { Text = "OK", AutoSize = true };
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, AutoSize = true };
            ok.Click += (_, _) => ValidateAndClose();
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons);

            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void ValidateAndClose()
        {
            // Rejects blank or whitespace-only text and anything under four characters: "abc"
            // fails on length, four spaces fail the whitespace test, "abcd" passes.
            if (string.IsNullOrWhiteSpace(txtPassword.Text) || txtPassword.Text.Length < 4)
            {
                AccessibleMessage.Show(this,
                    "A senha da pasta deve ter pelo menos 4 caracteres.",
                    "RalviTia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPassword.Focus();
                return;
            }

            // Ordinal comparison is case-sensitive, so "Abcd" and "abcd" do not match and focus
            // returns to the confirmation box.
            if (!string.Equals(txtPassword.Text, txtConfirm.Text, StringComparison.Ordinal))
            {
                AccessibleMessage.Show(this, "As duas senhas não conferem.", "RalviTia",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtConfirm.Focus();
                return;
            }

            // OK is set only after both checks pass; a failed check leaves the dialog open with
            // focus on the field to correct.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
