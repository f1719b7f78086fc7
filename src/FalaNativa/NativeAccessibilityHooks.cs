using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AjudaGuiada;

namespace FalaNativa {
/// <summary>
/// Foco e teclas da fala nativa também nos diálogos nativos do Windows (caixas de
/// mensagem, escolha de pasta), onde o filtro de mensagens do WinForms não chega.
/// Fora do Windows fica inerte, como HelpKeyboardHook.
/// </summary>
internal sealed class NativeAccessibilityHooks:IDisposable{
/// <summary>
/// The hook's own focus tracking decides whether a key goes to the host or stays with a WinForms
/// control.
/// </summary>
private readonly HelpKeyboardHook keyboard;
private delegate bool WindowVisitor(IntPtr window,IntPtr parameter);
[DllImport("user32.dll")]private static extern short GetKeyState(int key);
[DllImport("user32.dll")]private static extern IntPtr GetForegroundWindow();
[DllImport("user32.dll")]private static extern bool EnumChildWindows(IntPtr parent,WindowVisitor visitor,IntPtr parameter);
[DllImport("user32.dll")]private static extern bool IsWindowVisible(IntPtr window);
[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern int GetWindowText(IntPtr window,StringBuilder text,int length);
public NativeAccessibilityHooks(INativeSpeechHost host){
// Keys reach the host only when no WinForms control has focus. The high bit of GetKeyState is set
// while that key is held.
keyboard=new HelpKeyboardHook((keys,repeat)=>FocusedControl()==null&&host.HandleSpeechKey(keys&Keys.KeyCode,keys&Keys.Modifiers,(GetKeyState(0x2D)&0x8000)!=0,repeat));
}
public Control FocusedControl()=>keyboard.FocusedControl();
public bool OwnForeground()=>keyboard.OwnForeground();
/// <summary>Título e textos visíveis do diálogo nativo em primeiro plano.</summary>
public string NativeDialogText(){
// An empty string is returned off Windows or when OwnForeground is false.
if(!SpeechPlatform.Windows||!OwnForeground())return "";
IntPtr dialog=GetForegroundWindow();var parts=new List<string>{Text(dialog)};
// "&" is removed because it marks mnemonic accelerators in control text. Returning true keeps
// enumerating, and hidden children are skipped.
EnumChildWindows(dialog,(window,parameter)=>{if(IsWindowVisible(window))parts.Add(Text(window).Replace("&",""));return true;},IntPtr.Zero);
return string.Join(". ",parts.FindAll(part=>part.Trim().Length>0));
}
/// <summary>
/// With a 1024-character buffer that includes the terminator, longer text is cut at 1023
/// characters.
/// </summary>
private static string Text(IntPtr window){var text=new StringBuilder(1024);GetWindowText(window,text,text.Capacity);return text.ToString();}
public void Dispose()=>keyboard.Dispose();
}
}
