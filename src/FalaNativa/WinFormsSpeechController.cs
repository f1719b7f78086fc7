/*
 * Drives a Windows Forms speech layer that reads focus, menu and window content aloud through an
 * ISpeechOutput. A message filter catches key-downs for F2, F4 and the Insert-based commands. An
 * Idle handler attaches new forms and speaks focus or menu changes. Event handlers attached
 * recursively to every control re-read the focused control when its value changes. A 700 ms timer
 * runs screen-reader detection on a background task and applies the result on the UI thread. While
 * a reader is detected, SpeechActive stays false and speech is muted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalviTia;
using RalviTia.VirtualDisks;

namespace FalaNativa {
public sealed class WinFormsSpeechController:INativeSpeechHost,IMessageFilter,IDisposable{
private readonly Form owner;private readonly Action<SpeechOptions>persist;private readonly Func<bool>detectReader;
/// <summary>
/// These sets stop a control or item from being subscribed twice; Disposed handlers remove entries.
/// </summary>
private readonly HashSet<Control>controls=new HashSet<Control>();private readonly HashSet<ToolStripItem>items=new HashSet<ToolStripItem>();
private readonly DialogSpeechGate managedDialogs=new DialogSpeechGate();private readonly NativeAccessibilityHooks hooks;private readonly TextSpeechObserver textSpeech;
/// <summary>
/// lastFocus and lastMenu hold what was last read, so Idle speaks only when these change.
/// </summary>
private readonly SpeechSettingsNavigator navigator;private Control lastFocus;private ToolStripItem lastMenu;private bool disposed;private readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=700};
/// <summary>
/// temporaryNarration lets the activation prompt speak while Options.Enabled is still off.
/// detecting is a 0/1 guard so that only one detection task runs at a time.
/// </summary>
private bool temporaryNarration,reader;private int detecting;
public SpeechOptions Options{get;private set;}public ISpeechOutput Output{get;private set;}
public bool SpeechActive=>!disposed&&!reader&&(Options.Enabled||temporaryNarration);
public event Action<string>Announcement;public Func<Keys,bool>ExtraKeyHandler{get;set;}
public WinFormsSpeechController(Form form,SpeechOptions options,Action<SpeechOptions>save):this(form,options,save,null,null){}
public WinFormsSpeechController(Form form,SpeechOptions options,Action<SpeechOptions>save,ISpeechOutput output,Func<bool>detector){
if(form==null||options==null)throw new ArgumentNullException();owner=form;Options=options;Options.Normalize();persist=save;
// The reader is detected synchronously once here; after that, only the timer updates it.
Output=output??new SapiSpeechOutput();detectReader=detector??ScreenReaderActive;reader=detectReader();
hooks=new NativeAccessibilityHooks(this);
// The observer receives delegates rather than values, so it always sees the current activity and
// echo setting.
textSpeech=new TextSpeechObserver(()=>SpeechActive,()=>Options.EchoWords,Say);
navigator=new SpeechSettingsNavigator(Options,Output.Voices,value=>Say(value,true),Save,Output.Reset);
Application.AddMessageFilter(this);Application.Idle+=Idle;
// If the previous detection task has not finished, CompareExchange fails and this tick is skipped.
timer.Tick+=(a,b)=>{if(disposed||Interlocked.CompareExchange(ref detecting,1,0)!=0)return;
// A detection failure counts as an active reader, which keeps native speech silent.
Task.Factory.StartNew(()=>{bool active;try{active=detectReader();}catch(Exception){active=true;}
// The flag is applied on the UI thread. The guard is reset after posting, even if PostAction
// dropped the action.
PostAction(()=>{if(disposed)return;reader=active;if(reader)Output.Stop();});Interlocked.Exchange(ref detecting,0);});};
timer.Start();AttachForm(form);
}
/// <summary>
/// Any nonzero flag from SystemParametersInfo, or any listed process in the current session, counts
/// as active. Any exception counts as active too. The process handles are disposed in every case.
/// </summary>
public static bool ScreenReaderActive(){if(!SpeechPlatform.Windows)return false;
try{if(SystemParametersInfo(0x0046,0,out int flag,0)&&flag!=0)return true;
int session;using(System.Diagnostics.Process self=System.Diagnostics.Process.GetCurrentProcess())session=self.SessionId;
foreach(string name in new[]{"nvda","jfw","jaws","narrator","zdsr","supernova","hal"}){var processes=System.Diagnostics.Process.GetProcessesByName(name);
try{if(processes.Any(process=>process.SessionId==session))return true;}finally{foreach(var process in processes)process.Dispose();}}
}catch(Exception){return true;}return false;}
[DllImport("user32.dll")]private static extern short GetKeyState(int key);
[DllImport("user32.dll",SetLastError=true)][return:MarshalAs(UnmanagedType.Bool)]
private static extern bool SystemParametersInfo(uint action,uint parameter,out int value,uint flags);
/// <summary>
/// Runs at most once per settings lifetime. Yes enables speech and any other result disables it.
/// The finally block clears the prompt state and stops leftover speech when speech stays off or a
/// reader is running.
/// </summary>
public void PromptForActivation(){if(Options.ActivationAsked)return;temporaryNarration=true;
try{using(var dialog=new SpeechActivationDialog(this)){activation=dialog;Options.Enabled=dialog.ShowDialog(owner)==DialogResult.Yes;}
Options.ActivationAsked=true;Save();}finally{activation=null;temporaryNarration=false;if(!Options.Enabled||reader)Output.Stop();}}
/// <summary>
/// Set only while the prompt is open, so that F2 can close it.
/// </summary>
private SpeechActivationDialog activation;
/// <summary>
/// A failure to save is announced instead of thrown, and the options stay in effect for the
/// session.
/// </summary>
public void Save(){Options.Normalize();try{if(persist!=null)persist(Options);}catch(Exception){Notify("As opções valem nesta sessão, mas não puderam ser guardadas.");}}
private void Notify(string message){if(Announcement!=null)Announcement(message);}
public void Say(string text,bool interrupt){
if(!SpeechActive||string.IsNullOrWhiteSpace(text))return;
// When Speak reports failure, speech is switched off completely, so later calls return early
// instead of failing again.
if(Output.Speak(text,Options.Voice,Options.Rate,Options.Pitch,interrupt))return;
Options.Enabled=false;temporaryNarration=false;Output.Stop();
Notify("Não foi possível usar a voz. A fala foi desligada; escolha outra voz ou pressione F2 para tentar novamente.");
}
public void StopSpeech()=>Output.Stop();
/// <summary>
/// The action is silently dropped without a handle. InvalidOperationException is swallowed because
/// the handle can disappear between the check and BeginInvoke.
/// </summary>
public void PostAction(Action action){if(disposed||owner.IsDisposed||!owner.IsHandleCreated)return;try{owner.BeginInvoke(action);}catch(InvalidOperationException){}}
/// <summary>
/// F2 is always claimed, and F4 only when a handler is set. Every other command needs speech active
/// and Insert held: Insert+Down, Insert+B, or Insert+Ctrl+arrow.
/// </summary>
public bool CanHandleSpeechKey(Keys key,Keys modifiers,bool insert){
if(modifiers==Keys.None&&(key==Keys.F2||key==Keys.F4&&ExtraKeyHandler!=null))return true;
if(!SpeechActive||!insert)return false;
if(modifiers==Keys.None&&(key==Keys.Down||key==Keys.B))return true;
return modifiers==Keys.Control&&(key==Keys.Left||key==Keys.Right||key==Keys.Up||key==Keys.Down);
}
public bool HandleSpeechKey(Keys key,Keys modifiers,bool insert,bool repeat){
// A bare Ctrl press stops speech but returns false, so the control still receives the key.
if(key==Keys.ControlKey||key==Keys.LControlKey||key==Keys.RControlKey){StopSpeech();return false;}if(!CanHandleSpeechKey(key,modifiers,insert))return false;
// While the prompt is open, F2 answers No. Auto-repeated presses are consumed without acting.
if(key==Keys.F2){if(activation!=null){if(!repeat){activation.DialogResult=DialogResult.No;activation.Close();}return true;}
// When a reader is active, the toggle is reported through Notify instead of speech. Turning off
// calls Output.Speak directly because SpeechActive is already false, so Say would drop the
// message.
if(!repeat){bool was=Options.Enabled;Options.Enabled=!Options.Enabled;Options.ActivationAsked=true;Output.Reset();Save();
if(reader)Notify(was?"Fala nativa desligada. F2 liga novamente.":"Fala nativa ligada; aguardando o leitor de telas ser encerrado.");
else if(was)Output.Speak("Fala nativa desligada. F2 liga novamente.",Options.Voice,Options.Rate,Options.Pitch,true);else Say("Fala nativa ligada. F2 desliga.",true);}return true;}
if(key==Keys.F4){if(!repeat)ExtraKeyHandler(key);return true;}
if(hooks.FocusedControl() is TextBoxBase) textSpeech.SuppressNavigation(key);
// Ctrl+Down does not match the unmodified Down test and falls through to Adjust(-1).
// Ctrl+Left/Right step the parameter by -1/+1.
if(key==Keys.B)ReadWindow();else if(modifiers==Keys.None&&key==Keys.Down)ReadAll();else if(key==Keys.Left||key==Keys.Right)navigator.MoveParameter(key==Keys.Right?1:-1);
else navigator.Adjust(key==Keys.Up?1:-1);
return true;}
public bool PreFilterMessage(ref Message message){
// Only key-down messages are handled, and only while one of this application's windows is in the
// foreground. The active form's handle is reported to the dialog gate first.
if(disposed||message.Msg!=0x0100||!hooks.OwnForeground())return false;Control focused=hooks.FocusedControl();Form activeForm=focused==null?null:focused.FindForm();if(activeForm!=null)managedDialogs.Input(activeForm.Handle);
// The high bit of GetKeyState means Insert is currently held down.
bool insert=SpeechPlatform.Windows&&(GetKeyState(0x2D)&0x8000)!=0;
// Bit 30 of lParam marks an auto-repeat. Returning true consumes the key.
return HandleSpeechKey((Keys)message.WParam.ToInt32(),Control.ModifierKeys,insert,(message.LParam.ToInt64()&0x40000000L)!=0);
}
public void ReadFocus(Control control){
// lastFocus is updated even when the dialog gate blocks reading, so Idle does not retry the same
// control.
if(control==null||control.IsDisposed)return;lastFocus=control;Form form=control.FindForm();if(form!=null&&form.Modal&&!managedDialogs.MayReadFocus(form.Handle))return;Say(SpeechDescription.Describe(control),true);
}
/// <summary>
/// Runs on every idle pass and re-attaches all top-level forms over a snapshot; Attach skips
/// re-subscribing known controls.
/// </summary>
private void Idle(object sender,EventArgs e){if(disposed)return;foreach(var form in Application.OpenForms.Cast<Form>().Where(form=>form.TopLevel).ToArray())AttachForm(form);
var focused=hooks.FocusedControl();if(!ReferenceEquals(focused,lastFocus))ReadFocus(focused);
// Among the selected, enabled, visible items, the deepest one is chosen so that the open submenu
// entry wins over its parent.
ToolStripItem menu=hooks.OwnForeground()?items.Where(item=>item.Selected&&item.Enabled&&item.Owner!=null&&item.Owner.Visible).OrderByDescending(MenuDepth).FirstOrDefault():null;
if(!ReferenceEquals(menu,lastMenu)){lastMenu=menu;if(menu!=null)ReadMenu(menu);}}
public void ReadMenu(ToolStripItem item){Say(SpeechDescription.MenuItem(item),true);}
/// <summary>
/// Counts drop-down levels. For an item in a submenu of a main-menu drop-down, the walk goes
/// submenu, then main drop-down, then the strip that is not a drop-down, giving depth 2.
/// </summary>
private static int MenuDepth(ToolStripItem item){int depth=0;ToolStripDropDown drop=item.Owner as ToolStripDropDown;while(drop!=null&&drop.OwnerItem!=null){depth++;drop=drop.OwnerItem.Owner as ToolStripDropDown;}return depth;}
public void AttachForm(Form form){if(form.IsDisposed)return;Attach(form);
// The first time the gate accepts a visible modal form, the whole window is read. lastFocus is set
// so that Idle does not read the focused control again right away.
if(form.Visible&&form.Modal&&SpeechActive&&managedDialogs.Begin(form.Handle)){ReadWindow(form);lastFocus=hooks.FocusedControl();}}
private void Attach(Control control){
if(controls.Add(control)){
// ContainsFocus filters out GotFocus events that arrive after focus has already moved on.
control.GotFocus+=(a,b)=>{if(control.ContainsFocus)ReadFocus(control);};
var managedForm=control as Form;if(managedForm!=null)managedForm.FormClosed+=(a,b)=>{if(managedForm.IsHandleCreated)managedDialogs.Close(managedForm.Handle);};
control.Disposed+=(a,b)=>{controls.Remove(control);var closedForm=control as Form;if(closedForm!=null&&closedForm.IsHandleCreated)managedDialogs.Close(closedForm.Handle);};
var text=control as TextBoxBase;if(text!=null)textSpeech.Attach(text);
var combo=control as ComboBox;if(combo!=null)combo.SelectedIndexChanged+=(a,b)=>{if(combo.ContainsFocus)ReadFocus(combo);};
var check=control as CheckBox;if(check!=null)check.CheckStateChanged+=(a,b)=>{if(check.ContainsFocus)ReadFocus(check);};
var number=control as NumericUpDown;if(number!=null)number.ValueChanged+=(a,b)=>{if(number.ContainsFocus)ReadFocus(number);};
var list=control as ListBox;if(list!=null)list.SelectedIndexChanged+=(a,b)=>{if(list.ContainsFocus)ReadFocus(list);};
var view=control as ListView;if(view!=null)view.SelectedIndexChanged+=(a,b)=>{if(view.ContainsFocus)ReadFocus(view);};
var tree=control as TreeView;if(tree!=null){tree.AfterSelect+=(a,b)=>{if(tree.ContainsFocus)ReadFocus(tree);};
tree.AfterCheck+=(a,b)=>{if(tree.ContainsFocus)ReadFocus(tree);};
tree.AfterExpand+=(a,b)=>{if(tree.ContainsFocus)ReadFocus(tree);};
tree.AfterCollapse+=(a,b)=>{if(tree.ContainsFocus)ReadFocus(tree);};}
}
// The recursion lies outside the Add check, so each idle pass still reaches children and menu
// items added later.
var strip=control as ToolStrip;if(strip!=null)foreach(ToolStripItem item in strip.Items)AttachItem(item);
if(control.ContextMenuStrip!=null)foreach(ToolStripItem item in control.ContextMenuStrip.Items)AttachItem(item);
foreach(Control child in control.Controls)Attach(child);
}
private void AttachItem(ToolStripItem item){if(items.Add(item))item.Disposed+=(a,b)=>items.Remove(item);var dropDown=item as ToolStripDropDownItem;if(dropDown!=null)foreach(ToolStripItem child in dropDown.DropDownItems)AttachItem(child);}
public void ReadAll(){TextBoxBase text=hooks.FocusedControl() as TextBoxBase;if(text==null||SpeechDescription.Protected(text)){ReadWindow();return;}
// Reads from the caret to the end. SelectionStart is clamped to the text length, so start 10 on a
// 4-character text yields "".
string content=text.Text;Say(content.Substring(Math.Max(0,Math.Min(text.SelectionStart,content.Length))),true);
}
public void ReadWindow(){
Control focused=hooks.FocusedControl();Form active=focused==null?null:focused.FindForm();
// Without a managed form in focus, the native dialog text is read instead.
if(active==null){Say(hooks.NativeDialogText(),true);return;}ReadWindow(active);
}
private void ReadWindow(Form form){
List<string>parts=new List<string>{form.Text};
foreach(Control control in Descendants(form)){
if(!control.Visible)continue;
// Ampersands are removed so that mnemonic markers are not spoken.
if(control is Label)parts.Add(control.Text.Replace("&",""));
else if(control is TextBoxBase&&((TextBoxBase)control).ReadOnly&&!SpeechDescription.Protected(control))parts.Add(SpeechDescription.Name(control)+", "+control.Text);
else if(control is TextBoxBase||control is Button||control is CheckBox||control is ComboBox||control is TreeView||control is ListView||control is ListBox||control is NumericUpDown||control is ProgressBar||control is TabControl)parts.Add(SpeechDescription.Describe(control));
}
// Parts are joined with ". " and limited to 12000 characters before being spoken.
Say(SpeechDescription.Limit(string.Join(". ",parts.ToArray()),12000),true);
}
/// <summary>
/// Yields depth-first, so each parent comes before its children.
/// </summary>
private static IEnumerable<Control>Descendants(Control parent){foreach(Control child in parent.Controls){yield return child;foreach(Control grandchild in Descendants(child))yield return grandchild;}}
/// <summary>
/// The disposed flag makes repeated calls harmless, and the Idle and timer handlers check it.
/// </summary>
public void Dispose(){if(disposed)return;disposed=true;timer.Stop();timer.Dispose();Application.Idle-=Idle;Application.RemoveMessageFilter(this);hooks.Dispose();textSpeech.Dispose();Output.Dispose();controls.Clear();items.Clear();Announcement=null;}
}

/// <summary>
/// A Yes/No prompt in which Enter chooses Yes and Escape chooses No. On Shown it focuses Yes and
/// posts the spoken message, so the speech runs after the show completes and is skipped if the
/// dialog is already gone.
/// </summary>
internal sealed class SpeechActivationDialog:AccessibleForm{
public SpeechActivationDialog(WinFormsSpeechController controller){
Text="Ativar fala nativa";ClientSize=new Size(610,190);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;
MaximizeBox=false;MinimizeBox=false;ShowInTaskbar=false;
AccessibleLabel message=new AccessibleLabel{Dock=DockStyle.Fill,Padding=new Padding(14),Text="Deseja ativar a fala nativa do RalviTia? Ela lê controles e mensagens usando uma voz do Windows. Se um leitor de telas estiver ativo, a fala nativa aguarda para evitar vozes simultâneas. Sim ativa. Não, Escape ou F2 mantém desligada. Ctrl interrompe a leitura. Depois, F2 liga ou desliga a fala."};
Button yes=new Button{Text="&Sim",AutoSize=true,DialogResult=DialogResult.Yes};
Button no=new Button{Text="&Não",AutoSize=true,DialogResult=DialogResult.No};
FlowLayoutPanel buttons=new AccessibleFlowLayoutPanel{Dock=DockStyle.Bottom,Height=50,Padding=new Padding(10)};buttons.Controls.Add(yes);buttons.Controls.Add(no);
Controls.Add(message);Controls.Add(buttons);AcceptButton=yes;CancelButton=no;
Shown+=(a,b)=>{yes.Focus();controller.PostAction(()=>{if(!IsDisposed)controller.Say(message.Text,true);});};
}
}
}
