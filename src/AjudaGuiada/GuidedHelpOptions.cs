/*
 * Supplies the guided-help settings and the spoken keyboard hints for the focused control.
 * GuidedHelpOptions keeps the delay within a fixed range. GuidedHelpHints.Default walks an ordered
 * chain of control-type checks and returns the hint of the first match. An empty string means no
 * hint; HelpAnnouncement only bundles a text, a mode-change flag and its target control.
 */
using System.Windows.Forms;

namespace AjudaGuiada{
public sealed class GuidedHelpOptions{
    /// <summary>
    /// DelayMilliseconds starts at 650, inside the 100–5000 range that Normalize enforces.
    /// </summary>
    public bool Enabled=false;public bool Initialized=false;public int DelayMilliseconds=650;
    /// <summary>
    /// On the first call only, Enabled is forced off; later calls keep Enabled and only re-clamp
    /// the delay.
    /// </summary>
    public void Initialize(bool existingSettings){if(!Initialized)Enabled=false;Initialized=true;Normalize();}
    /// <summary>
    /// Clamps the delay, so 50 becomes 100, 9000 becomes 5000 and 650 stays 650.
    /// </summary>
    public void Normalize(){DelayMilliseconds=System.Math.Max(100,System.Math.Min(5000,DelayMilliseconds));}
}
public sealed class HelpAnnouncement{
    public string Text{get;private set;}public bool ModeChange{get;private set;}public Control Target{get;private set;}
    public HelpAnnouncement(string text,bool modeChange,Control target){Text=text;ModeChange=modeChange;Target=target;}
}
public static class GuidedHelpHints{
    /// <summary>
    /// Walks from the control up through every parent. A TextBox counts as protected if it masks
    /// characters or if SpeechDescription.SensitiveLabel accepts its AccessibleName, with null
    /// treated as "". So a child placed inside such a box is protected too.
    /// </summary>
    public static bool Protected(Control control){for(Control current=control;current!=null;current=current.Parent)if(current is TextBox box&&(box.UseSystemPasswordChar||box.PasswordChar!=0||FalaNativa.SpeechDescription.SensitiveLabel(box.AccessibleName??"")))return true;return false;}
    public static string Default(Control control){
    // Disposed controls, null and HelpNotificationControl get no hint. The password check comes
    // before every type check, so a masked field never receives the generic text-editing hint.
    if(control==null||control.IsDisposed||control is HelpNotificationControl)return "";if(Protected(control))return "Este campo é protegido por senha. Digite ou cole a senha. O conteúdo não é incluído nas orientações.";
    // The Parent test gives a child of a NumericUpDown the number hint instead of letting it fall
    // through to a later branch.
    if(control is NumericUpDown||control.Parent is NumericUpDown)return "Digite o número ou use as setas para ajustar. Tab segue para o próximo controle.";
    if(control is TreeView)return "Use as setas para navegar. Direita expande e esquerda recolhe ou volta ao nível anterior. Tab muda de controle.";
    if(control is ComboBox)return "Setas escolhem uma opção. Alt+Seta para baixo abre a lista. Tab segue e Shift+Tab volta ao campo anterior.";
    if(control is ListBox||control is ListView)return "Use as setas para escolher um item. Tab passa ao próximo controle e Shift+Tab volta.";
    if(control is CheckBox)return "Espaço marca ou desmarca esta opção. Tab segue para o próximo controle.";
    if(control is RadioButton)return "Use as setas para escolher uma opção do grupo. Espaço seleciona esta opção. Tab segue para o próximo grupo.";
    if(control is Button)return "Espaço ou Enter aciona este botão. Tab passa ao próximo controle e Shift+Tab volta.";
    if(control is LinkLabel)return "Enter abre este link. Tab passa ao próximo controle e Shift+Tab volta.";
    if(control is TabControl)return "Use as setas para escolher uma guia. Tab passa aos controles da guia escolhida.";
    if(control is TrackBar)return "Use as setas para ajustar o valor. Home e End vão aos limites. Tab segue para o próximo controle.";
    // Read-only is tested before AcceptsTab, so a read-only box that accepts tabs still gets the
    // reading hint.
    if(control is TextBoxBase text)return text.ReadOnly?"Este texto é somente leitura. Use as setas para ler. Ctrl+A seleciona tudo e Ctrl+C copia.":text.AcceptsTab?"Digite ou edite o texto. Tab insere uma tabulação. Ctrl+Tab segue para o próximo controle e Ctrl+Shift+Tab volta.":"Digite ou edite o texto. Tab segue e Shift+Tab volta. Ctrl+A seleciona tudo; Ctrl+C copia e Ctrl+V cola.";
    return "";}
}
}
