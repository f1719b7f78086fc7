using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FalaNativa
{
#region Serviço de voz
    /// <summary>Indica se o Windows onde o processo roda é capaz de usar vozes SAPI.</summary>
    public static class SpeechPlatform
    {
        /// <summary>Verdadeiro quando o sistema é da família Windows NT.</summary>
        public static bool Windows
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT;
            }
        }
    }

    /// <summary>Descreve uma voz instalada: o identificador registrado no Windows e o nome para mostrar.</summary>
    public sealed class SpeechVoice
    {
        public string Id;
        public string Name;
        /// <summary>Devolve o nome da voz para uso em interface gráfica.</summary>
        public override string ToString() { return Name; }
    }

    /// <summary>
    /// Fala por meio da SAPI quando o Windows oferece um mecanismo de conversão de texto em voz.
    /// É opcional: se a voz não existir, o chamador pode usar outro mecanismo.
    /// </summary>
    public sealed class SapiSpeechOutput : ISpeechOutput, IDisposable
    {
        /// <summary>
        /// Voice keys that rejected the pitch markup. After the first refusal they are spoken
        /// without pitch for the rest of the process.
        /// </summary>
        private readonly HashSet<string> plainVoices = new HashSet<string>();
        private object voice;
        private string selected;
        private bool failed;

        /// <summary>Invoca um método de um objeto COM.</summary>
        private static object Call(object target, string name, params object[] args)
        {
            // Late-bound COM calls through reflection, with no interop assembly.
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
        }

        /// <summary>Lê uma propriedade de um objeto COM.</summary>
        private static object Get(object target, string name)
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        /// <summary>Grava uma propriedade de um objeto COM.</summary>
        private static void Set(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
        }

        /// <summary>Libera uma referência COM e tolera valores nulos.</summary>
        private static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }

        /// <summary>Cria o componente COM de fala do Windows.</summary>
        private static object Create()
        {
            // Throws when the SAPI ProgID is not registered.
            return Activator.CreateInstance(Type.GetTypeFromProgID("SAPI.SpVoice", true));
        }

        /// <summary>Seleciona uma voz instalada pelo identificador registrado no Windows.</summary>
        private void Select(string key)
        {
            // The current voice is replaced only after the new object is ready, and the candidate
            // is released on failure. An empty key keeps the engine's default voice. Ids match
            // case-insensitively, and at most 4096 voices are scanned.
            object candidate = Create();
            object voices = null;
            bool ready = false;
            try
            {
                if (key.Length > 0)
                {
                    bool found = false;
                    voices = Call(candidate, "GetVoices", "", "");
                    int count = Math.Min(4096, Convert.ToInt32(Get(voices, "Count"), CultureInfo.InvariantCulture));
                    for (int i = 0; i < count; i++)
                    {
                        object item = Call(voices, "Item", i);
                        try
                        {
                            if (string.Equals(Convert.ToString(Get(item, "Id")), key, StringComparison.OrdinalIgnoreCase))
                            {
                                Set(candidate, "Voice", item);
                                found = true;
                                break;
                            }
                        }
                        finally { Release(item); }
                    }
                    // The exception reaches Speak, which then marks the output as failed.
                    if (!found) throw new InvalidOperationException("A voz escolhida não está instalada.");
                }
                Release(voice);
                voice = candidate;
                selected = key;
                ready = true;
            }
            finally
            {
                Release(voices);
                if (!ready) Release(candidate);
            }
        }

        /// <summary>Fala o texto com a voz, velocidade e tonalidade pedidas.</summary>
        public bool Speak(string text, string key, int rate, int pitch, bool interrupt)
        {
            if (failed || !SpeechPlatform.Windows) return false;
            try
            {
                key = key ?? "";
                if (voice == null || selected != key) Select(key);
                Set(voice, "Rate", Math.Max(-10, Math.Min(10, rate)));
                // Algumas vozes rejeitam o controle de tonalidade mesmo quando falam normalmente.
                // A primeira recusa grava o perfil desativado em cache dentro deste processo.
                int normalizedPitch = plainVoices.Contains(key) ? 0 : Math.Max(-5, Math.Min(5, pitch));
                // SAPI flags: 1 async, 2 purge before speaking, 8 text is XML, 16 text is not XML.
                // Plain text is sent as not-XML so markup characters are read literally.
                int flags = 1 | (interrupt ? 2 : 0) | (normalizedPitch == 0 ? 16 : 8);
                // Example: pitch 3 and text "a<b" give <pitch middle="3">a&lt;b</pitch>.
                string payload = normalizedPitch == 0
                    ? text
                    : "<pitch middle=\"" + normalizedPitch.ToString(CultureInfo.InvariantCulture) + "\">" + System.Security.SecurityElement.Escape(text) + "</pitch>";
                try { Call(voice, "Speak", payload, flags); }
                catch (Exception)
                {
                    // A failure without pitch is rethrown to the outer handler. With pitch, the
                    // voice is remembered as plain and retried once without markup.
                    if (normalizedPitch == 0) throw;
                    plainVoices.Add(key);
                    Call(voice, "Speak", text, 1 | (interrupt ? 2 : 0) | 16);
                }
                return true;
            }
            catch (Exception)
            {
                // Any error disables speaking until Reset.
                failed = true;
                Stop();
                return false;
            }
        }

        /// <summary>Lista as vozes registradas no Windows.</summary>
        public SpeechVoice[] Voices()
        {
            // Unreadable voices are skipped, and a failure midway returns the voices already read,
            // sorted by name.
            if (!SpeechPlatform.Windows) return new SpeechVoice[0];
            object creator = null, voices = null;
            var found = new List<SpeechVoice>();
            try
            {
                creator = Create();
                voices = Call(creator, "GetVoices", "", "");
                int count = Math.Min(4096, Convert.ToInt32(Get(voices, "Count"), CultureInfo.InvariantCulture));
                for (int i = 0; i < count; i++)
                {
                    object item = null;
                    try
                    {
                        item = Call(voices, "Item", i);
                        found.Add(new SpeechVoice {
                            Id = Convert.ToString(Get(item, "Id")),
                            Name = Convert.ToString(Call(item, "GetDescription", 0))
                        });
                    }
                    catch (Exception) { }
                    finally { Release(item); }
                }
            }
            catch (Exception) { }
            finally { Release(voices); Release(creator); }
            return found.OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        /// <summary>Interrompe qualquer fala assíncrona.</summary>
        public void Stop()
        {
            if (voice == null) return;
            // Null text with the purge flag cuts off any speech in progress.
            try { Call(voice, "Speak", null, 2 | 1); } catch (Exception) { }
        }

        /// <summary>Limpa o objeto atual; a próxima fala o recria.</summary>
        public void Reset()
        {
            Stop(); Release(voice);
            // Clearing failed gives a disabled engine another try on the next Speak.
            voice = null; selected = null; failed = false;
        }

        /// <summary>Libera o motor SAPI.</summary>
        public void Dispose() { Reset(); }
    }
    /// <summary>Monta descrições acessíveis dos controles usados pela propria aplicacao.</summary>
    public static class SpeechDescription
    {
        /// <summary>Indica se o campo recebe dado protegido e não pode ser lido em voz alta.</summary>
        public static bool Protected(Control control)
        {
            var text = control as TextBox;
            // Only TextBoxBase fields can be protected: a TextBox with a password character, or
            // any text box whose name matches a sensitive word.
            return control is TextBoxBase && ((text != null && (text.UseSystemPasswordChar || text.PasswordChar != '\0')) || SensitiveLabel(Name(control)));
        }
        /// <summary>Indica se um rótulo trata de dado protegido cuja leitura deve ser impedida.</summary>
        public static bool SensitiveLabel(string label)
        {
            // Case-insensitive substring match, so "Senha atual" or "TOKEN de acesso" counts.
            return label.IndexOf("chave de recuperação", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   label.IndexOf("senha", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   label.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   label.IndexOf("segredo", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>Limita frases de acompanhamento para manter a resposta falada objetiva.</summary>
        public static string Limit(string text, int length)
        {
            // Example: Limit("abcdefg", 5) gives "abcde, texto continua". Null gives "".
            return text == null ? "" : text.Length <= length ? text : text.Substring(0, length) + ", texto continua";
        }
        /// <summary>Converte uma combinação de teclas do Windows para linguagem de teclado.</summary>
        public static string Shortcut(Keys keys)
        {
            // Returns "" when there is no key code, even with modifiers. Example: Control|Shift|S
            // gives "Control mais Shift mais S".
            var parts = new List<string>();
            if ((keys & Keys.Control) != 0) parts.Add("Control"); if ((keys & Keys.Alt) != 0) parts.Add("Alt");
            if ((keys & Keys.Shift) != 0) parts.Add("Shift");
            Keys key = keys & Keys.KeyCode;
            if (key == Keys.None) return "";
            string name;
            if (key >= Keys.D0 && key <= Keys.D9) name = ((int)key - (int)Keys.D0).ToString(CultureInfo.InvariantCulture);
            else if (key >= Keys.NumPad0 && key <= Keys.NumPad9) name = ((int)key - (int)Keys.NumPad0).ToString(CultureInfo.InvariantCulture) + " do teclado numérico";
            else switch (key) {
                case Keys.Left: name = "seta para a esquerda"; break;
                case Keys.Right: name = "seta para a direita"; break;
                case Keys.Up: name = "seta para cima"; break;
                case Keys.Down: name = "seta para baixo"; break;
                case Keys.Return: name = "Enter"; break;
                case Keys.Escape: name = "Escape"; break;
                case Keys.Back: name = "Backspace"; break;
                case Keys.Space: name = "Espaço"; break;
                case Keys.PageUp: name = "Page Up"; break;
                case Keys.PageDown: name = "Page Down"; break;
                default: name = new KeysConverter().ConvertToInvariantString(key); break;
            }
            parts.Add(name); return string.Join(" mais ", parts.ToArray());
        }
        /// <summary>Descreve uma entrada de menu com submenu, marcação e atalho por extenso.</summary>
        public static string MenuItem(ToolStripItem item)
        {
            if (item == null || item is ToolStripSeparator) return "";
            var menu = item as ToolStripMenuItem;
            // "&" is removed so mnemonic markers are not spoken.
            string result = (item.Text ?? "").Replace("&", "") + (menu != null && menu.HasDropDownItems ? ", submenu" : ", item de menu");
            if (menu != null) {
                if (menu.CheckState == CheckState.Checked) result += ", marcado";
                else if (menu.CheckState == CheckState.Indeterminate) result += ", parcialmente marcado";
                string shortcut = Shortcut(menu.ShortcutKeys);
                // The display string is used only when ShortcutKeys is empty. If it cannot be
                // parsed, it is rewritten textually, for example "Ctrl+K" becomes "Control mais
                // K". Other exceptions propagate.
                if (shortcut.Length == 0 && !string.IsNullOrWhiteSpace(menu.ShortcutKeyDisplayString)) {
                    string display = menu.ShortcutKeyDisplayString;
                    try { shortcut = Shortcut((Keys)new KeysConverter().ConvertFromInvariantString(display)); }
                    catch (Exception error) {
                        if (!(error is ArgumentException || error is FormatException || error is NotSupportedException)) throw;
                        shortcut = display.Replace("Ctrl", "Control").Replace("+", " mais ");
                    }
                }
                result += shortcut.Length > 0 ? ", atalho: " + shortcut : "";
            }
            return result;
        }
        /// <summary>Obtém o nome útil para pessoas cegas, usando o tipo do controle ou o Text quando falta o nome acessível.</summary>
        public static string Name(Control control)
        {
            string text = control.AccessibleName;
            // Falls back to a type word, then to Text, when no accessible name is set.
            if (string.IsNullOrWhiteSpace(text)) text = control is TextBoxBase ? "Texto" : control is TreeView ? "Árvore" : control is ComboBox ? "Escolha" : control is ListBox || control is ListView ? "Lista" : control.Text;
            return (text ?? "").Replace("&", "").Trim();
        }
        /// <summary>Formata o estado do controle sem informação visual decorativa.</summary>
        public static string Describe(Control control)
        {
            string name = Name(control);
            TextBoxBase text = control as TextBoxBase;
            // Protected implies TextBoxBase, so text is not null here. Only empty or filled is
            // said, never the content.
            if (Protected(control)) return name + ", caixa de senha, " + (text.TextLength == 0 ? "vazia" : "preenchida");
            if (control is Button) return name + ", botão";
            ProgressBar progress = control as ProgressBar;
            if (progress != null) return name + ", " + progress.Value + " por cento";
            TabControl tab = control as TabControl;
            if (tab != null) return name + ", guia " + (tab.SelectedTab == null ? "" : tab.SelectedTab.Text);
            CheckBox check = control as CheckBox;
            if (check != null) return name + ", caixa de seleção " + (check.CheckState == CheckState.Checked ? "marcada" : check.CheckState == CheckState.Indeterminate ? "parcialmente marcada" : "desmarcada");
            RadioButton radio = control as RadioButton;
            if (radio != null) return name + ", botão de opção " + (radio.Checked ? "marcado" : "desmarcado");
            ComboBox combo = control as ComboBox;
            if (combo != null) return name + ", caixa combinada, " + Limit(combo.Text, 180);
            NumericUpDown numeric = control as NumericUpDown;
            if (numeric != null) return name + ", campo numérico, " + numeric.Value;
            TreeView tree = control as TreeView;
            // A tree with no selected node falls through and gives just its name.
            if (tree != null && tree.SelectedNode != null) { TreeNode node = tree.SelectedNode; return name + ", árvore, " + node.Text + ", nível " + (node.Level + 1) + (tree.CheckBoxes ? (node.Checked ? ", marcada" : ", desmarcada") : "") + (node.Nodes.Count > 0 ? (node.IsExpanded ? ", expandida" : ", recolhida") : ""); }
            ListBox list = control as ListBox;
            if (list != null) return name + ", lista, " + list.GetItemText(list.SelectedItem);
            ListView listView = control as ListView;
            if (listView != null && listView.SelectedItems.Count > 0) return name + ", lista, " + string.Join(", ", listView.SelectedItems[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(item => item.Text).ToArray());
            // Read-only text is read up to 600 characters. Editable text reads only the line at
            // the cursor.
            if (text != null) { string value = text.Text; string current = text.ReadOnly ? (value.Length <= 600 ? value : value.Substring(0, 600) + ". Texto continua. Insert mais seta para baixo lê a partir do cursor.") : CurrentLine(text); return name + ", campo de edição" + (text.ReadOnly ? ", somente leitura" : "") + (value.Length == 0 ? ", vazio" : ", " + current); }
            return name;
        }
        /// <summary>Resume a linha de trabalho que contém o cursor sem anunciar o texto inteiro.</summary>
        public static string CurrentLine(TextBoxBase box)
        {
            if (Protected(box)) return "Caixa de senha";
            return LineAt(box.Text, box.SelectionStart);
        }
        /// <summary>Calcula a linha realmente escrita, com fim de linha ja normalizado pela caixa.</summary>
        public static string LineAt(string source, int position)
        {
            source = source ?? "";
            position = Math.Max(0, Math.Min(position, source.Length));
            int start = position == 0 ? 0 : source.LastIndexOf('\n', position - 1) + 1;
            int end = source.IndexOf('\n', position);
            if (end < 0) end = source.Length;
            string line = source.Substring(start, Math.Max(0, end - start)).TrimEnd('\r');
            return line.Length == 0 ? "Linha em branco" : Limit(line, 800);
        }

    }
    /// <summary>Guarda as preferências de acompanhamento por voz da aplicação.</summary>
    public sealed class SpeechOptions : ISpeechSettings
    {
        /// <summary>Liga ou desliga o acompanhamento por voz.</summary>
        public bool Enabled { get; set; }
        /// <summary>Indica se o assistente de ativação por voz já apresentou a pergunta sobre ligar a voz, para não a repetir a cada abertura.</summary>
        public bool ActivationAsked { get; set; }
        /// <summary>Voz usada na fala; vazio deixa o Windows escolher a voz padrão.</summary>
        public string Voice { get; set; }
        /// <summary>Velocidade da fala.</summary>
        public int Rate { get; set; }
        /// <summary>Tonalidade da fala.</summary>
        public int Pitch { get; set; }
        /// <summary>Liga ou desliga o eco da palavra ao terminar de digitá-la.</summary>
        public bool EchoWords { get; set; }
        /// <summary>Parâmetro alterado por Page Up e Page Down: voz, velocidade ou tonalidade.</summary>
        public int Parameter { get; set; }

        /// <summary>Prepara o objeto com valores seguros antes do primeiro uso.</summary>
        public SpeechOptions() { Voice = ""; Parameter = 1; }
        /// <summary>Corrige valores vindos do arquivo para ficarem dentro das faixas aceitas.</summary>
        public void Normalize()
        {
            // A Parameter outside 0..2 returns to 1, which is speed.
            Voice = Voice ?? ""; Rate = Math.Max(-10, Math.Min(10, Rate));
            Pitch = Math.Max(-5, Math.Min(5, Pitch));
            if (Parameter < 0 || Parameter > 2) Parameter = 1;
        }
    }
    /// <summary>Navega pelos controles de voz com Page Up e Page Down, escolhendo um parâmetro por vez.</summary>
    public sealed class SpeechSettingsNavigator
    {
        private static readonly string[] names = new[] { "Voz", "Velocidade", "Tonalidade" };
        private readonly ISpeechSettings settings;
        private readonly Func<SpeechVoice[]> voices;
        private readonly Action<string> announce;
        private readonly Action save;
        private readonly Action reset;
        /// <summary>Prepara a navegação com os dados da voz, o anúncio falado, a gravação e a reinicialização da fala.</summary>
        public SpeechSettingsNavigator(ISpeechSettings value, Func<SpeechVoice[]> installed, Action<string> say, Action persist, Action resetOutput)
        {
            settings = value; voices = installed; announce = say; save = persist; reset = resetOutput;
        }
        /// <summary>Escolhe o parâmetro seguinte ou anterior sem alterar seu valor.</summary>
        public void MoveParameter(int direction)
        {
            // Adding 2 modulo 3 steps back one. Example: from 0 backwards gives 2.
            settings.Parameter = (Math.Max(0, Math.Min(2, settings.Parameter)) + (direction > 0 ? 1 : 2)) % 3;
            save(); announce(Current());
        }
        /// <summary>Monta a lista de vozes oferecida, incluindo a opção de voz padrão do Windows e sem duplicados de identificador.</summary>
        private SpeechVoice[] Choices()
        {
            var result = new List<SpeechVoice>();
            result.Add(new SpeechVoice { Id = "", Name = "Voz padrão do Windows" });
            result.AddRange(voices() ?? new SpeechVoice[0]);
            // The default entry comes first, so it wins over an installed voice with an empty Id.
            // Duplicate Ids, compared case-insensitively, keep their first entry, and null Ids are
            // dropped.
            return result.Where(v => v != null && v.Id != null).GroupBy(v => v.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToArray();
        }
        /// <summary>Descreve o parâmetro selecionado e o seu valor atual.</summary>
        public string Current()
        {
            int index = Math.Max(0, Math.Min(2, settings.Parameter));
            if (index == 0) {
                SpeechVoice choice = Choices().FirstOrDefault(v => string.Equals(v.Id, settings.Voice, StringComparison.OrdinalIgnoreCase));
                return names[0] + ": " + (choice == null ? "Voz escolhida não instalada" : choice.Name);
            }
            return names[index] + ": " + (index == 1 ? settings.Rate : settings.Pitch).ToString(CultureInfo.CurrentCulture);
        }
        /// <summary>Aumenta ou diminui o parâmetro selecionado, passando de uma voz para a seguinte no ciclo.</summary>
        public void Adjust(int direction)
        {
            // Parameter 0 is voice and 2 is pitch. Any other value adjusts speed. Speed and pitch
            // clamp at their limits.
            int step = direction > 0 ? 1 : -1;
            if (settings.Parameter == 0) {
                SpeechVoice[] choices = Choices();
                int index = Array.FindIndex(choices, v => string.Equals(v.Id, settings.Voice, StringComparison.OrdinalIgnoreCase));
                // An unknown current voice counts as the default entry. Example: 3 choices, index
                // 0, step -1 gives (0 - 1 + 3) % 3 = 2, so the voices wrap.
                if (index < 0) index = 0;
                settings.Voice = choices[(index + step + choices.Length) % choices.Length].Id;
                // Resetting the output makes the next speech rebuild the engine with the new
                // voice.
                reset();
            } else if (settings.Parameter == 2) settings.Pitch = Math.Max(-5, Math.Min(5, settings.Pitch + step));
            else settings.Rate = Math.Max(-10, Math.Min(10, settings.Rate + step));
            save(); announce(Current());
        }
    }
#endregion

#region Fluxo de fala das caixas
    /// <summary>
    /// Abre a fala de uma caixa de diálogo uma única vez, enquanto o usuário ainda
    /// não agiu nela.
    /// </summary>
    public sealed class DialogSpeechGate
    {
        /// <summary>
        /// State tracks one dialog at a time, identified by its root window handle.
        /// </summary>
        private IntPtr current = IntPtr.Zero;
        private bool announced;
        private bool interacted;

        /// <summary>
        /// Registra a caixa do foco atual e contabiliza a entrega de fala em nome dela:
        /// Verdadeiro quando a fala pode abrir (a caixa ainda não foi anunciada nem houve interação).
        /// </summary>
        public bool Begin(IntPtr root)
        {
            // A zero handle never opens the speech.
            if (root == IntPtr.Zero) return false;
            if (root != current) { current = root; announced = false; interacted = false; }
            if (announced || interacted) return false;
            announced = true;
            return true;
        }

        /// <summary>Registra uma tecla disparada no foco da caixa atual.</summary>
        public void Input(IntPtr root)
        {
            // Input on a new root marks it interacted without announcing, so Begin for that root
            // then returns false.
            if (root != current) { current = root; announced = false; }
            interacted = true;
        }

        /// <summary>Indica se o ouvinte de foco pode seguir a troca de controle sem voltar a abrir a fala.</summary>
        public bool MayReadFocus(IntPtr root) { return root != current || !announced || interacted; }

        /// <summary>Desmonta a caixa: o próximo abrir anuncia a fala outra vez sob demanda.</summary>
        public void Close(IntPtr root)
        {
            // Closing a root other than the current one changes nothing.
            if (root == current) { current = IntPtr.Zero; announced = false; interacted = false; }
        }
    }
#endregion

#region Ecoar digitação
    /// <summary>Acompanha a edição de qualquer caixa de texto enquanto a voz estiver ligada.</summary>
    public sealed class TextSpeechObserver : IDisposable
    {
        /// <summary>
        /// Handlers are kept so Dispose removes the same delegate instances it added.
        /// </summary>
        private sealed class Binding
        {
            public TextBoxBase Box;
            public string Before;
            public KeyEventHandler Down;
            public KeyEventHandler Up;
            public KeyPressEventHandler Press;
            public EventHandler Changed;
        }
        private readonly Func<bool> active;
        private readonly Func<bool> echoWords;
        private readonly Action<string, bool> say;
        private readonly List<Binding> bindings = new List<Binding>();
        /// <summary>
        /// Each suppressed key is skipped once, on its next KeyUp.
        /// </summary>
        private readonly HashSet<Keys> suppressed = new HashSet<Keys>();

        /// <summary>Cria o observador de digitação com os recursos de leitura e o eco de palavras.</summary>
        public TextSpeechObserver(Func<bool> speaking, Func<bool> words, Action<string, bool> speak)
        {
            active = speaking; echoWords = words; say = speak;
        }

        /// <summary>Evita duplicar o anúncio de navegação quando o caminho falado já leu a linha.</summary>
        public void SuppressNavigation(Keys key) { suppressed.Add(key); }

        /// <summary>Localiza os caracteres apagados diferenciando-os das substituições e dos cortes do texto.</summary>
        public static string DeletedText(string before, string after)
        {
            // Returns text only for a pure deletion, and a replacement gives "". Examples: "abcd"
            // to "ad" gives "bc", "abcd" to "aX" gives "", and "aab" to "ab" gives "a".
            if (before == null || after == null || before.Length <= after.Length) return "";
            int start = 0;
            while (start < after.Length && before[start] == after[start]) start++;
            int oldEnd = before.Length, newEnd = after.Length;
            while (newEnd > start && before[oldEnd - 1] == after[newEnd - 1]) { oldEnd--; newEnd--; }
            if (newEnd != start) return "";
            return before.Substring(start, oldEnd - start);
        }

        /// <summary>Obtém a palavra terminada somente quando a quebra veio depois de uma palavra.</summary>
        public static string CompletedWord(string text, int cursor)
        {
            // KeyPress fires before the space is inserted, so the cursor ends the word. Example:
            // "olá mundo" at 9 gives "mundo". A preceding whitespace gives "".
            if (string.IsNullOrEmpty(text) || cursor <= 0 || cursor > text.Length) return "";
            int start = cursor;
            while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
            return text.Substring(start, cursor - start);
        }

        /// <summary>Converte um texto digitado no nome falado de um caractere ou quebra de linha.</summary>
        public static string CharacterName(string value)
        {
            if (value == " ") return "espaço";
            if (value == "\t") return "tabulação";
            if (value == "\r" || value == "\n" || value == "\r\n") return "quebra de linha";
            // A lone surrogate half is not spoken as such.
            if (value.Length == 1 && char.IsSurrogate(value[0])) return "caractere";
            return SpeechDescription.Limit(value, 800);
        }

        /// <summary>Conecta uma caixa de texto ao eco de digitação e aos atalhos de leitura.</summary>
        public void Attach(TextBoxBase box)
        {
            if (box == null || bindings.Any(value => value.Box == box)) return;
            var binding = new Binding { Box = box };
            binding.Down = (sender, e) => {
                // Text is captured only for Delete and Backspace, and TextChanged compares it
                // afterwards.
                binding.Before = active() && !box.ReadOnly && !SpeechDescription.Protected(box) &&
                    (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back) ? box.Text : null;
            };
            binding.Changed = (a, c) => {
                string before = binding.Before; binding.Before = null;
                if (before == null || !active() || SpeechDescription.Protected(box)) return;
                string removed = DeletedText(before, box.Text);
                if (removed.Length > 0) say("del, " + CharacterName(removed), true);
            };
            binding.Press = (sender, e) => {
                // Control characters such as Enter and Backspace are not echoed here.
                if (!active() || box.ReadOnly || SpeechDescription.Protected(box) || char.IsControl(e.KeyChar)) return;
                // Space speaks the finished word when word echo is on and nothing is selected,
                // otherwise "espaço".
                string word = e.KeyChar == ' ' && echoWords() && box.SelectionLength == 0
                    ? CompletedWord(box.Text, box.SelectionStart) : "";
                say(word.Length > 0 ? word : CharacterName(e.KeyChar.ToString()), true);
            };
            binding.Up = (sender, e) => {
                // Clearing on KeyUp keeps a later unrelated TextChanged from using stale text.
                binding.Before = null;
                // Checked before the voice state, so the suppression is consumed even with the
                // voice off.
                if (suppressed.Remove(e.KeyCode)) return;
                if (!active() || SpeechDescription.Protected(box)) return;
                ReadNavigation(box, e);
            };
            box.KeyDown += binding.Down;
            box.TextChanged += binding.Changed;
            box.KeyPress += binding.Press;
            box.KeyUp += binding.Up;
            bindings.Add(binding);
        }

        /// <summary>Lê o caractere, a palavra, a linha ou a página percorrida no campo.</summary>
        private void ReadNavigation(TextBoxBase text, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Left && e.KeyCode != Keys.Right && e.KeyCode != Keys.Up && e.KeyCode != Keys.Down
                && e.KeyCode != Keys.Home && e.KeyCode != Keys.End && e.KeyCode != Keys.PageUp && e.KeyCode != Keys.PageDown) return;
            // A selection is read instead of the movement.
            if (text.SelectionLength > 0) { say("Selecionado: " + SpeechDescription.Limit(text.SelectedText, 800), true); return; }
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) {
                string value = text.Text; int cursor = Math.Max(0, Math.Min(text.SelectionStart, value.Length));
                // The character at the cursor after the move is read as a text element, so
                // combined characters stay together. Ctrl reads up to the next whitespace.
                if (cursor >= value.Length) { say("Fim do texto", true); return; }
                if (e.Control) {
                    int next = cursor; while (next < value.Length && !char.IsWhiteSpace(value[next])) next++;
                    say(value.Substring(cursor, next - cursor), true);
                } else say(System.Globalization.StringInfo.GetNextTextElement(value, cursor), true);
                return;
            }
            // Up, Down, Home, End, Page Up and Page Down read the current line.
            say(SpeechDescription.CurrentLine(text), true);
        }
        /// <summary>Remove todos os ouvintes registrados pelo componente.</summary>
        public void Dispose()
        {
            foreach (var binding in bindings) {
                binding.Box.KeyDown -= binding.Down;
                binding.Box.TextChanged -= binding.Changed;
                binding.Box.KeyPress -= binding.Press;
                binding.Box.KeyUp -= binding.Up;
            }
            bindings.Clear(); suppressed.Clear();
        }
    }
#endregion
}
