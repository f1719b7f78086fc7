/*
 * Supplies the native support used by the guided-help controller: a shortcut description type, a
 * platform check, a hidden 1x1 control that exposes a minimal UI Automation text element and
 * raises notification events, and a per-thread keyboard hook. Native calls are gated on
 * HelpPlatform.Windows. The UIA paths return false or fall back to default window handling when
 * the library or entry point is missing. The hook judges foreground ownership by comparing thread
 * IDs, and on other systems focus is read from WinForms' managed active form instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Automation;

namespace AjudaGuiada;

/// <summary>Informa o atalho exibido e inferido do controle focalizado.</summary>
public sealed class GuidedHelpShortcut
{
    public string Action { get; private set; }
    public Keys Keys { get; private set; }
    public bool Global { get; private set; }

    public GuidedHelpShortcut(string action, Keys keys, bool global)
    {
        // A null action becomes a generic phrase, so Describe always has something to name.
        Action = action ?? "esta ação";
        Keys = keys;
        Global = global;
    }

    public static string KeyName(Keys keys)
    {
        if (keys == Keys.None) return "Sem atalho";
        List<string> parts = new List<string>();
        // Modifiers are always listed Ctrl, Alt, Shift in that order. Example: Keys.Shift |
        // Keys.Control | Keys.D5 gives "Ctrl+Shift+5", and Keys.NumPad3 gives "3 do teclado
        // numérico".
        if ((keys & Keys.Control) != 0) parts.Add("Ctrl");
        if ((keys & Keys.Alt) != 0) parts.Add("Alt");
        if ((keys & Keys.Shift) != 0) parts.Add("Shift");
        Keys key = keys & Keys.KeyCode;
        string name;
        if (key >= Keys.D0 && key <= Keys.D9) name = ((int)key - (int)Keys.D0).ToString();
        else if (key >= Keys.NumPad0 && key <= Keys.NumPad9) name = ((int)key - (int)Keys.NumPad0).ToString() + " do teclado numérico";
        else if (key == Keys.Left) name = "Seta esquerda";
        else if (key == Keys.Right) name = "Seta direita";
        else if (key == Keys.Up) name = "Seta para cima";
        else if (key == Keys.Down) name = "Seta para baixo";
        else if (key == Keys.Space) name = "Espaço";
        else name = new KeysConverter().ConvertToString(key) ?? key.ToString();
        // A value with only modifiers, such as Keys.Control, yields just "Ctrl".
        if (key != Keys.None) parts.Add(name);
        return string.Join("+", parts.ToArray());
    }

    public string Describe()
    {
        // Keys.None still yields a sentence saying that no shortcut is assigned, so the
        // announcement is not silent about it.
        if (Keys == Keys.None) return "Não há atalho atribuído a " + Action + ".";
        string shortcut = KeyName(Keys);
        return "Atalho de " + Action + ": " + shortcut + ". " + (Global
            ? "Global, funciona também fora do aplicativo."
            : "Local, funciona na janela do aplicativo.");
    }
}

/// <summary>Detecta o sistema no qual as integrações nativas podem existir.</summary>
public static class HelpPlatform
{
    /// <summary>
    /// True for any NT-based Windows. Other systems report a different PlatformID, which turns off
    /// every native call.
    /// </summary>
    public static bool Windows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
}

/// <summary>Opera de forma inerte quando UIA não está instalado ou quando a plataforma não é Windows.</summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class HelpNotificationProvider : IRawElementProviderSimple, IDisposable
{
    private readonly Control control;
    /// <summary>
    /// Cached host provider, fetched once the control has a handle and released in Dispose.
    /// </summary>
    private IRawElementProviderSimple host;

    [DllImport("uiautomationcore.dll")] static extern int UiaHostProviderFromHwnd(IntPtr window, out IntPtr provider);

    public HelpNotificationProvider(Control value) { control = value; }
    public int ProviderOptions { get { return 0x2; } }
    public object GetPatternProvider(int patternId) { return null; }
    /// <summary>
    /// Answers only the listed property IDs: a fixed name, the text control type, and true for the
    /// enabled, control and content flags. Null means the property is not supplied here.
    /// </summary>
    public object GetPropertyValue(int propertyId)
    {
        const int Name = 30005, ControlType = 30003, IsEnabled = 30010, IsControlElement = 30016,
            IsContentElement = 30017;
        if (propertyId == Name) return "Orientações de ajuda guiada";
        if (propertyId == ControlType) return 50020; // UIA_TextControlTypeId.
        if (propertyId == IsEnabled || propertyId == IsControlElement || propertyId == IsContentElement) return true;
        return null;
    }
    public IRawElementProviderSimple HostRawElementProvider
    {
        get
        {
            IntPtr value;
            // Looked up lazily and only once. Before the handle exists, or on failure, null is
            // returned and the lookup is retried on the next access.
            if (host == null && HelpPlatform.Windows && !control.IsDisposed && control.IsHandleCreated &&
                UiaHostProviderFromHwnd(control.Handle, out value) >= 0 && value != IntPtr.Zero)
            {
                try
                {
                    host = (IRawElementProviderSimple)Marshal.GetObjectForIUnknown(value);
                }
                finally { Marshal.Release(value); }
            }
            return host;
        }
    }

    public void Dispose()
    {
        // Releases the cached host wrapper so it is not held until finalization.
        if (host != null && Marshal.IsComObject(host)) Marshal.ReleaseComObject(host);
        host = null;
    }
}

/// <summary>
/// A tiny control that cannot be reached with Tab. It answers UIA's provider request with
/// HelpNotificationProvider, so notification events have an element to come from.
/// </summary>
public sealed class HelpNotificationControl : Control
{
    private readonly HelpNotificationProvider provider;

    [DllImport("uiautomationcore.dll")]
    static extern IntPtr UiaReturnRawElementProvider(IntPtr window, IntPtr wParam, IntPtr lParam,
        [MarshalAs(UnmanagedType.Interface)] IRawElementProviderSimple provider);
    [DllImport("uiautomationcore.dll", CharSet = CharSet.Unicode)]
    static extern int UiaRaiseNotificationEvent([MarshalAs(UnmanagedType.Interface)] IRawElementProviderSimple provider,
        int kind, int processing, [MarshalAs(UnmanagedType.BStr)] string text, [MarshalAs(UnmanagedType.BStr)] string activity);

    public HelpNotificationControl()
    {
        TabStop = false;
        Size = new System.Drawing.Size(1, 1);
        AccessibleName = "Orientações de ajuda guiada";
        AccessibleRole = AccessibleRole.StaticText;
        provider = new HelpNotificationProvider(this);
    }

    public bool Notify(string text, bool modeChange, string activityId)
    {
        // Returns false without any native call when not on Windows, when the control has no live
        // handle, or when the text is blank.
        if (!HelpPlatform.Windows || IsDisposed || !IsHandleCreated || string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            int kind = (int)AutomationNotificationKind.Other;
            // Mode changes use MostRecent processing, which replaces pending notifications. Hints
            // use CurrentThenMostRecent, so one already being read is not cut off.
            int processing = modeChange ? (int)AutomationNotificationProcessing.MostRecent
                : (int)AutomationNotificationProcessing.CurrentThenMostRecent;
            return UiaRaiseNotificationEvent(provider, kind, processing, text, activityId) >= 0;
        }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
        catch (COMException) { return false; }
    }

    protected override void WndProc(ref Message message)
    {
        // Only this one message and lParam combination is answered with the custom provider.
        // Everything else, and any native failure, goes to base handling.
        if (HelpPlatform.Windows && message.Msg == 0x3D && (int)message.LParam.ToInt64() == -25)
        {
            try
            {
                message.Result = UiaReturnRawElementProvider(Handle, message.WParam, message.LParam, provider);
                return;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            catch (COMException) { }
        }
        base.WndProc(ref message);
    }

    protected override void Dispose(bool disposing)
    {
        // The provider is released only on explicit disposal, since finalizer-time COM calls are
        // not made.
        if (disposing) provider.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Instala um hook real na thread atual e entrega F4 para a regra da ajuda.</summary>
internal sealed class HelpKeyboardHook : IDisposable
{
    private const uint GetRoot = 2;

    private delegate IntPtr HookProcedure(int code, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Kept in a field so the delegate stays reachable while native code holds the hook procedure.
    /// </summary>
    private readonly HookProcedure callback;
    private readonly Func<Keys, bool, bool> handleKey;
    /// <summary>
    /// The UI thread ID, used both to scope the hook and to test whether the foreground window
    /// belongs to this thread.
    /// </summary>
    private readonly uint thread;
    private IntPtr hook;

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int kind, HookProcedure procedure, IntPtr module, uint threadId);
    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll")]
    static extern IntPtr GetFocus();
    [DllImport("user32.dll")]
    static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    public bool Installed { get { return hook != IntPtr.Zero; } }

    public HelpKeyboardHook(Func<Keys, bool, bool> handler)
    {
        handleKey = handler;
        callback = OnMessage;
        if (!HelpPlatform.Windows) return;
        thread = GetCurrentThreadId();
        // A failed install leaves hook at zero, so Installed is false and the controller's message
        // filter takes over.
        hook = SetWindowsHookEx(3, callback, IntPtr.Zero, thread);
    }

    public bool OwnForeground()
    {
        if (!HelpPlatform.Windows) return ManagedActiveForm() != null;
        uint process;
        // The foreground counts as ours only if its window was created on this same thread.
        // Windows of other threads in this process count as foreign.
        return GetWindowThreadProcessId(GetForegroundWindow(), out process) == thread;
    }

    public Control FocusedControl()
    {
        if (!OwnForeground()) return null;
        if (HelpPlatform.Windows)
        {
            IntPtr window = GetFocus();
            // FromChildHandle covers native child windows that are hosted inside a managed
            // control.
            Control focused = window == IntPtr.Zero ? null : Control.FromHandle(window) ?? Control.FromChildHandle(window);
            if (focused == null) return null;
            // Um filho ou janela de outro thread precisa pertencer à janela de nível superior ativa.
            if (GetAncestor(window, GetRoot) != GetAncestor(focused.Handle, GetRoot)) return null;
            return focused;
        }
        // Non-Windows path: follows ActiveControl links down from the active form and requires the
        // innermost control to report Focused.
        Control active = ManagedActiveForm();
        while (active is ContainerControl && ((ContainerControl)active).ActiveControl != null)
            active = ((ContainerControl)active).ActiveControl;
        return active != null && active.Focused ? active : null;
    }

    private static Form ManagedActiveForm()
    {
        Form active = Form.ActiveForm;
        if (active == null)
        {
            // Searching in reverse picks the most recently opened visible top-level form that
            // holds focus.
            foreach (Form form in Application.OpenForms.Cast<Form>().Reverse())
            {
                if (!form.TopLevel || !form.Visible || !form.ContainsFocus) continue;
                return form;
            }
        }
        return active;
    }

    private IntPtr OnMessage(int code, IntPtr wParam, IntPtr lParam)
    {
        const int HcAction = 0, WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
        // Only messages with a non-negative code, this wParam value, and a foreground window on
        // this thread are inspected.
        if (code >= HcAction && wParam == new IntPtr(1) && OwnForeground())
        {
            try
            {
                NativeHelpMessage message = (NativeHelpMessage)Marshal.PtrToStructure(lParam, typeof(NativeHelpMessage));
                bool keyMessage = message.Message == WmKeyDown || message.Message == WmSysKeyDown;
                // Modifiers come from Control.ModifierKeys at hook time, and bit 30 of the
                // message's lParam becomes the repeat flag.
                if (keyMessage && handleKey((Keys)(int)message.WParam | Control.ModifierKeys, ((long)message.LParam & (1 << 30)) != 0))
                {
                    // Consome a tecla: o controle focalizado não começa a digitar quando F4 liga/desliga.
                    message.Message = 0;
                    message.WParam = message.LParam = IntPtr.Zero;
                    // The blanked structure is written back in place so the message loop receives
                    // the cleared message.
                    Marshal.StructureToPtr(message, lParam, false);
                }
            }
            catch (Exception) { }
        }
        // Every message, consumed or not, is passed on so other hooks still see it.
        return CallNextHookEx(hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
        hook = IntPtr.Zero;
        // Keeps the delegate reachable until after the hook has been removed.
        GC.KeepAlive(callback);
    }
}
