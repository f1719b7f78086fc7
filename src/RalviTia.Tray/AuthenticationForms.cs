/*
 * Runs the tray application and provides its dialogs, its folder list control and its client for
 * the background service. Main stops early if an upgrade marker file exists. Otherwise a
 * session-wide mutex lets only one instance run; a later start either asks the running instance to
 * show itself or exits. ProtectedFolderList shows the records that StateReader.Load reads from the
 * shared state file and keeps the selection and scroll position when it is refreshed.
 * ServiceClient sends each request over a named pipe after checking the server end, with a timeout
 * that depends on the command.
 */
using RalviTia.Crypto;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
namespace RalviTia.Tray
{
    /// <summary>
    /// Password reads the text box directly, so it returns whatever was typed whether the dialog
    /// closed with OK or Cancel; the caller must check the dialog result.
    /// </summary>
    internal sealed class PasswordForm : AccessibleForm
    {
        private readonly TextBox txtPassword=new() { UseSystemPasswordChar=true };
        public string Password=>txtPassword.Text;

        public PasswordForm(string title,string message)
        {
            Text=title;
            Width=520;
            Height=210;
            StartPosition=FormStartPosition.CenterParent;
            MinimizeBox=false;
            MaximizeBox=false;
            FormBorderStyle=FormBorderStyle.FixedDialog;
            TopMost=true;

            var panel=new AccessibleTableLayoutPanel
            {
                Dock=DockStyle.Fill,
                Padding=new Padding(14),
                ColumnCount=1,
                AutoSize=true
            };
            panel.Controls.Add(new AccessibleLabel
            {
                AutoSize=true,
                MaximumSize=new Size(470,0),
                Text=message});
            panel.Controls.Add(new AccessibleLabel
            {
                AutoSize=true,
                Text="Senha:",
                Margin=new Padding(0,12,0,2)});
            txtPassword.AccessibleName="Senha";
            txtPassword.Dock=DockStyle.Top;
            panel.Controls.Add(txtPassword);

            var buttons=new AccessibleFlowLayoutPanel
            {
                AutoSize=true,
                FlowDirection=FlowDirection.RightToLeft,
                Dock=DockStyle.Fill,
                Margin=new Padding(0,12,0,0)
            };
            var cancel=new Button{Text="Cancelar",DialogResult=DialogResult.Cancel,AutoSize=true};
            var ok=new Button{Text="OK",DialogResult=DialogResult.OK,AutoSize=true};
            // The panel flows right to left, so adding OK first puts it at the far right with
            // Cancel to its left.
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            panel.Controls.Add(buttons);
            Controls.Add(panel);

            // Together with each button's DialogResult, Enter closes the dialog as OK and Escape
            // closes it as Cancel.
            AcceptButton=ok;
            CancelButton=cancel;
            // Focus is set in Shown because a control cannot take focus before its window is
            // visible.
            Shown+=delegate{txtPassword.Focus();};
        }
    }

    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();

            // This check runs before the mutex is created, so while the marker file exists, every
            // launch stops here and no running instance is signalled.
            var upgradeMarker=Path.Combine(AppPaths.DataDirectory,"upgrade-pending.json");
            if(File.Exists(upgradeMarker))
            {
                AccessibleMessage.Show("Há uma atualização em andamento ou incompleta. Termine a instalação ou execute novamente o instalador. Seus cofres continuam preservados.","RalviTia",
                    MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);
                return;
            }

            // The flag may appear anywhere in the arguments and matches in any letter case; it
            // marks a start that should not bring a window forward.
            bool startedAutomatically=args.Any(a=>string.Equals(a,
                "--background",StringComparison.OrdinalIgnoreCase));
            using var activation=new InstanceActivation();
            // The "Local\" prefix scopes the mutex to the current logon session, so each session
            // can run one tray; first is true only in the process that created it.
            using var mutex=new Mutex(true,
                @"Local\RalviTiaWinFsp.Tray.Singleton",out var first);

            if(!first)
            {
                // A second start by the user asks the running instance to show itself; a second
                // background start exits silently.
                if(!startedAutomatically)
                    activation.RequestShow();
                return;
            }

            // The using declarations dispose the mutex and activation only after Application.Run
            // returns, so the singleton is held for the whole message loop.
            Application.Run(new MainForm(startedAutomatically,activation));
        }
    }

    /// <summary>
    /// Every path is rebuilt on each access. Data lives in the all-users application data folder,
    /// and the admin executable is looked for next to the running program. UnlockRequestFile gives
    /// one file per session, e.g. session 2 gives unlock-request-2.json.
    /// </summary>
    static class AppPaths
    {
        public static string DataDirectory=>Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "RalviTiaWinFsp");
        public static string StateFile=>Path.Combine(DataDirectory,"folders.json");
        public static string MasterMarker=>Path.Combine(DataDirectory,"master.configured");
        public static string AdminExe=>Path.Combine(AppContext.BaseDirectory,"RalviTia.Admin.exe");
        public static string UnlockRequestFile(int sessionId)=>Path.Combine(
            DataDirectory,$"unlock-request-{sessionId}.json");
    }

    static class StateReader
    {
        /// <summary>
        /// A missing file, a read error, malformed JSON or a JSON null all produce an empty list,
        /// so callers cannot tell "no folders" apart from a failed read.
        /// </summary>
        public static IReadOnlyList<ProtectedFolderRecord> Load()
        {
            try
            {
                if(!File.Exists(AppPaths.StateFile)) return [];
                return JsonSerializer.Deserialize<List<ProtectedFolderRecord>>(
                    JsonFiles.ReadText(AppPaths.StateFile))??[];
            }
            catch
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Items are private Entry wrappers, each holding a folder record and the caption to show.
    /// Captions come from the alias store, falling back to the folder path.
    /// </summary>
    sealed class ProtectedFolderList:ListBox
    {
        private bool refreshing;
        private readonly ItemAliasStore aliases;
        public ProtectedFolderList():this(new ItemAliasStore())
        {
        }

        internal ProtectedFolderList(ItemAliasStore aliases)
        {
            this.aliases=aliases;
            // Row artwork for an Entry takes its flags from IsUnlocked and from whether Phase is
            // anything other than "Protected"; any other item gets the folder symbol with every
            // flag false.
            ListArtwork.Attach(this,index=>Items[index] is Entry entry
                ? new ItemArtwork(ItemSymbol.Folder,true,entry.Folder.IsUnlocked,entry.Folder.Phase!="Protected")
                : new ItemArtwork(ItemSymbol.Folder,false,false,false));
        }

        /// <summary>
        /// True only inside RefreshFolders' update block, so handlers can ignore the selection
        /// changes it causes.
        /// </summary>
        public bool Refreshing=>refreshing;

        public ProtectedFolderRecord? SelectedFolder=>(SelectedItem as Entry)?.Folder;
        public event EventHandler? SelectedFolderChanged;
        public string AliasFor(string id)=>aliases.Get(ListedItemKind.Folder,id);
        public void SetAlias(string id,string value)=>
            aliases.Set(ListedItemKind.Folder,id,value);
        /// <summary>
        /// Returns null for an index out of range or an item that is not an Entry.
        /// </summary>
        public ListedPath? PathAt(int index)=>index>=0&&index<Items.Count&&Items[index] is Entry entry
            ? new ListedPath(entry.Folder.Id,entry.Folder.Path)
            : null;

        /// <summary>
        /// Updates the list in place, position by position, instead of clearing it. E.g. old
        /// [A,B,C] and new [A,C]: A matches by id and is kept, B at index 1 is replaced by C, and
        /// the trailing C is removed.
        /// </summary>
        public void RefreshFolders(IReadOnlyList<ProtectedFolderRecord> folders)
        {
            // Aliases are reloaded first so that captions pick up names changed elsewhere.
            aliases.Reload();
            string? selectedId=SelectedFolder?.Id;
            int selectedIndex=SelectedIndex;
            int topIndex=TopIndex;

            refreshing=true;
            BeginUpdate();
            try
            {
                for(int i=0;i<folders.Count;i++)
                {
                    var folder=folders[i];
                    string caption=aliases.Display(ListedItemKind.Folder,folder.Id,folder.Path);
                    // Same id at the same position: the record is swapped into the existing entry,
                    // and the entry is replaced only when its caption text differs, so unchanged
                    // rows are not reassigned.
                    if(i<Items.Count&&Items[i] is Entry existing&&
                        string.Equals(existing.Folder.Id,folder.Id,StringComparison.OrdinalIgnoreCase))
                    {
                        bool changed=existing.ToString()!=caption;
                        existing.Folder=folder;
                        if(changed) Items[i]=new Entry(folder,caption);
                        continue;
                    }

                    if(i<Items.Count) Items[i]=new Entry(folder,caption);
                    else Items.Add(new Entry(folder,caption));
                }
                while(Items.Count>folders.Count) Items.RemoveAt(Items.Count-1);

                // Selection is restored by id first. Failing that, the old index is clamped: old
                // index 4 with three folders left gives 2, and no prior selection (-1) gives 0, so
                // a non-empty list always ends with a selection. An empty list ends with -1.
                int newSelection=-1;
                if(selectedId!=null)
                    for(int i=0;i<folders.Count;i++)
                        if(string.Equals(folders[i].Id,selectedId,StringComparison.OrdinalIgnoreCase))
                        {
                            newSelection=i;
                            break;
                        }
                if(newSelection<0&&folders.Count>0)
                    newSelection=Math.Clamp(selectedIndex,0,folders.Count-1);
                if(SelectedIndex!=newSelection) SelectedIndex=newSelection;
                if(Items.Count>0)
                {
                    // The old top row is clamped to the new count so the scroll position survives
                    // the refresh.
                    int newTop=Math.Clamp(topIndex,0,Items.Count-1);
                    if(TopIndex!=newTop) TopIndex=newTop;
                }
            }
            finally
            {
                // The finally block always ends the update and clears the flag. The single change
                // notification after it is raised on every successful refresh, even when the
                // selection did not change.
                EndUpdate();
                refreshing=false;
                Invalidate();
            }
            SelectedFolderChanged?.Invoke(this,EventArgs.Empty);
        }

        /// <summary>
        /// Path comparison ignores case and stops at the first match; with no match the selection
        /// is left as it was.
        /// </summary>
        public void SelectFolder(string path)
        {
            for(int i=0;i<Items.Count;i++)
            {
                if(Items[i] is Entry entry&&
                    string.Equals(entry.Folder.Path,path,StringComparison.OrdinalIgnoreCase))
                {
                    SelectedIndex=i;
                    break;
                }
            }
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            // Notifications are suppressed during a refresh, which raises one combined
            // notification at its end.
            if(!refreshing) SelectedFolderChanged?.Invoke(this,e);
        }

        /// <summary>
        /// The caption is fixed when the entry is created, while Folder stays settable so a refresh
        /// can update the record without changing the text.
        /// </summary>
        private sealed class Entry(ProtectedFolderRecord folder,string caption)
        {
            public ProtectedFolderRecord Folder{get;set;}=folder;
            public override string ToString()=>caption;
        }
    }

    sealed class RecoveryKeyForm:AccessibleForm
    {
        /// <summary>
        /// 32 random bytes become 64 uppercase hex characters, split into eight groups of 8 and
        /// joined with '-' after the "PP2-" prefix, 75 characters in all. When a key is supplied,
        /// the constructor overwrites this value.
        /// </summary>
        public string RecoveryKey { get; } = "PP2-" + string.Join('-',
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32))
                .Chunk(8).Select(x => new string(x)));

        public RecoveryKeyForm(string folder) : this(folder, null)
        {
        }

        public RecoveryKeyForm(string folder, string? suppliedKey)
        {
            if(suppliedKey!=null) RecoveryKey=suppliedKey;
            Text="Guardar chave de recuperação - RalviTia";
            AccessibleName=Text;
            Width=720;
            Height=420;
            MinimumSize=new(640,400);
            StartPosition=FormStartPosition.CenterParent;
            MinimizeBox=false; MaximizeBox=false;

            var panel=new AccessibleFlowLayoutPanel { Dock=DockStyle.Fill,
                Padding=new(14),FlowDirection=FlowDirection.TopDown,
                WrapContents=false,AutoScroll=true
            };

            panel.Controls.Add(new AccessibleLabel
            {
                AutoSize=true,MaximumSize=new(660,0),
                Text="Guarde esta chave fora da pasta que será protegida. Ela permite recuperar os arquivos se você esquecer as senhas. Quem tiver a chave poderá abrir o cofre."
            });

            // The key stays masked and read-only; the copy and save buttons are how it leaves the
            // dialog.
            var key=new TextBox
            {
                Text=RecoveryKey,ReadOnly=true,
                UseSystemPasswordChar=true,
                Width=660,AccessibleName="Chave de recuperação",
                ShortcutsEnabled=true
            };
            panel.Controls.Add(key);

            var copyBar=new AccessibleFlowLayoutPanel { AutoSize=true,AutoSizeMode=AutoSizeMode.GrowOnly,Width=650 };
            var copy=new Button{Text="Copiar chave",AutoSize=true};
            copy.Click+=delegate
            {
                try{Clipboard.SetText(RecoveryKey);}
                catch(Exception ex){AccessibleMessage.Show(this,ex.Message,Text);}
            };
            copyBar.Controls.Add(copy);

            var save=new Button { Text="Salvar chave em arquivo...",AutoSize=true };
            save.Click+=delegate
            {
                using var dialog=new SaveFileDialog
                {
                    Filter="Arquivo de texto|*.txt",
                    FileName="RalviTia-chave-de-recuperacao.txt",
                    DefaultExt="txt"
                };
                if(dialog.ShowDialog(this)!=DialogResult.OK) return;
                string target=Path.GetFullPath(dialog.FileName);
                // A trailing separator is appended before the prefix check, so for the folder
                // C:\Data a target C:\Data\key.txt is refused but C:\Data2\key.txt is allowed.
                string protectedRoot=Path.GetFullPath(folder).TrimEnd('\\','/')+"\\";
                if(target.StartsWith(protectedRoot,StringComparison.OrdinalIgnoreCase))
                {
                    AccessibleMessage.Show(this,
                        "Salve a chave fora da pasta que será protegida.",Text);
                    return;
                }
                try
                {
                    File.WriteAllText(target,
                        "Chave de recuperação do RalviTia\r\n\r\n"+RecoveryKey+
                        "\r\n\r\nGuarde em local seguro. Esta chave permite abrir o cofre.\r\n");
                }
                catch(Exception ex){AccessibleMessage.Show(this,ex.Message,Text);}
            };
            copyBar.Controls.Add(save);
            panel.Controls.Add(copyBar);

            var saved=new WindowsCheckBox
            {
                Text="Já guardei a chave em um lugar seguro"
            };
            panel.Controls.Add(saved);

            var begin=new Button
            {
                Text="Iniciar criptografia",AutoSize=true,
                Enabled=false,DialogResult=DialogResult.OK
            };
            // Start stays disabled until the user confirms the key was stored, and is disabled
            // again if the box is cleared.
            saved.CheckedChanged+=delegate{begin.Enabled=saved.Checked;};
            panel.Controls.Add(begin);

            var cancel=new Button
            {
                Text="Cancelar",AutoSize=true,DialogResult=DialogResult.Cancel
            };
            panel.Controls.Add(cancel);
            Controls.Add(panel);
            AcceptButton=begin;
            CancelButton=cancel;
            Shown+=delegate { key.Focus(); key.SelectAll(); };
        }
    }

    sealed class RestorationOptionsForm:AccessibleForm
    {
        private readonly WindowsCheckBox economy;
        public bool EconomizeSpace=>economy.Checked;

        public RestorationOptionsForm(string path,bool economizeSpace,bool alreadyStarted)
        {
            economy=new WindowsCheckBox
            {
                Text="Economizar espaço ao restaurar: liberar os dados do cofre após conferir cada arquivo",
                AutoSize=true
            };
            Text="Espaço para restaurar a pasta - RalviTia";
            Width=740;Height=340;
            StartPosition=FormStartPosition.CenterParent;
            MinimizeBox=MaximizeBox=false;
            var panel=new AccessibleTableLayoutPanel { Dock=DockStyle.Fill,Padding=new(14),ColumnCount=1,RowCount=3 };
            // The first row takes all remaining height for the explanation text; the other two
            // rows size to their contents.
            panel.RowStyles.Add(new(SizeType.Percent,100)); panel.RowStyles.Add(new()); panel.RowStyles.Add(new());
            panel.Controls.Add(new TextBox { Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,
                ScrollBars=ScrollBars.Vertical,AccessibleName="Funcionamento da restauração",
                Text="Pasta: "+path+"\r\n\r\n"+
                    "Com a economia desligada, o cofre completo é mantido até terminar a restauração. " +
                    "Com a economia ligada, cada arquivo é restaurado, conferido e gravado no disco antes de sua cópia no cofre ser liberada.\r\n\r\n" +
                    "O programa confere o espaço antes de copiar e durante o trabalho. " +
                    "Após liberar dados do cofre, a restauração deve ser concluída; preserve os arquivos já restaurados. " +
                    "Uma economia já iniciada permanece ativa na retomada."});
            economy.Checked=economizeSpace;
            // Once a restore has started with economy on, the box is locked on. A restore started
            // with economy off can still turn it on.
            economy.Enabled=!(alreadyStarted&&economizeSpace);
            panel.Controls.Add(economy);
            var buttons=new AccessibleFlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            var cancel=new Button{Text="Cancelar",AutoSize=true,DialogResult=DialogResult.Cancel};
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(new Button{Text="Continuar",AutoSize=true,DialogResult=DialogResult.OK});
            panel.Controls.Add(buttons);
            // Enter maps to Cancel, so going on needs an explicit click on Continuar.
            Controls.Add(panel);CancelButton=cancel;AcceptButton=cancel;
        }
    }


    static class ServiceClient
    {
        /// <summary>
        /// Both the connect timeout and the operation timeout are linked to the caller's token, so
        /// cancelling that token stops either phase.
        /// </summary>
        public static async Task<ControlResponse> SendAsync(ControlRequest request,
            CancellationToken token=default)
        {
            using var pipe=new NamedPipeClientStream(".","RalviTiaWinFsp.Control.v1",
                PipeAccessRights.ReadWrite|PipeAccessRights.Synchronize,
                PipeOptions.Asynchronous,TokenImpersonationLevel.Anonymous,HandleInheritability.None);
            using var connect=CancellationTokenSource.CreateLinkedTokenSource(token);
            // Connecting gets at most 3 seconds, separate from the time allowed for the command.
            connect.CancelAfter(TimeSpan.FromSeconds(3));
            await pipe.ConnectAsync(connect.Token);
            // The server end is checked before any request data is written to the pipe.
            PipePeer.VerifyService(pipe.SafePipeHandle);
            using var operation=CancellationTokenSource.CreateLinkedTokenSource(token);
            // The operation timer starts only after connecting and the check. protect, unprotect,
            // prepare-protection and forget-folder-confirm get 10 minutes and vhd-discard-all gets
            // 3 minutes; it is tested before the generic "vhd-" prefix, which would give it 30
            // seconds. Every other command gets 10 seconds.
            operation.CancelAfter(request.Command is "protect" or "unprotect" or
                "prepare-protection" or "forget-folder-confirm"
                ? TimeSpan.FromMinutes(10)
                : request.Command=="vhd-discard-all"
                ? TimeSpan.FromMinutes(3)
                : request.Command.StartsWith("vhd-",StringComparison.Ordinal)
                ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(10));
            await ControlProtocol.WriteAsync(pipe,request,operation.Token);
            // One request and one response per connection; the pipe is disposed when the method
            // returns.
            return await ControlProtocol.ReadAsync<ControlResponse>(pipe,operation.Token);
        }
    }
}
