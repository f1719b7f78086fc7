/*
 * Watches keyboard focus across the application's top-level forms and, after a configurable delay,
 * announces a hint for the focused control through the Announcement event, a UI Automation
 * notification from a hidden control on each form, and an optional speech callback. Hints and
 * shortcuts come from providers registered per control, searched from the focused control up
 * through its parents, then from global providers and default hints. A 100 ms timer and
 * Application.Idle both drive Observe, which queues hints, and DeliverHint re-checks focus before
 * speaking. F4 toggles help and Ctrl interrupts speech, through the keyboard hook or else the
 * message filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace AjudaGuiada;

/// <summary>Controle independente de interface para ajuda cumulativa no foco.</summary>
public sealed class GuidedHelpController : IDisposable, IMessageFilter
{
    /// <summary>
    /// Its FormClosed disposes the whole controller, and it is the fallback form when an
    /// announcement cannot find one.
    /// </summary>
    private readonly Form owner;
    /// <summary>
    /// May be null, in which case Save only normalizes the options.
    /// </summary>
    private readonly Action<GuidedHelpOptions> persist;
    private readonly HelpKeyboardHook keyboard;
    /// <summary>
    /// The observer polls every 100 ms alongside Application.Idle. The delay timer holds a found
    /// hint until Options.DelayMilliseconds pass without another focus or context change.
    /// </summary>
    private readonly Timer observer = new Timer { Interval = 100 }, delay = new Timer();
    /// <summary>
    /// One hidden notification control per attached form. AttachForm uses the key to avoid adding a
    /// second one, and FormDisposed removes the entry.
    /// </summary>
    private readonly Dictionary<Form, HelpNotificationControl> notifications = new Dictionary<Form, HelpNotificationControl>();
    /// <summary>
    /// Keyed by the control the provider was registered on, which may be a container. Lookups walk
    /// from the focused control up to, but not including, its Form.
    /// </summary>
    private readonly Dictionary<Control, Func<Control, string>> hints = new Dictionary<Control, Func<Control, string>>();
    private readonly Dictionary<Control, Func<Control, GuidedHelpShortcut>> shortcuts = new Dictionary<Control, Func<Control, GuidedHelpShortcut>>();
    /// <summary>
    /// lastFocus and lastContext hold what Observe last saw, so repeated polls do nothing.
    /// pendingFocus and pendingText hold the hint waiting on the delay timer.
    /// </summary>
    private Control lastFocus, pendingFocus;
    private string lastContext = "", pendingText = "";
    /// <summary>
    /// The two warning flags make each failure message appear only once, and persistenceWarning is
    /// cleared after a successful save.
    /// </summary>
    private bool disposed, started, persistenceWarning, callbackWarning;

    public GuidedHelpOptions Options { get; private set; }
    public bool AutoHandleShortcuts { get; set; }
    public bool UseUiaNotifications { get; set; }
    public bool UseDefaultHints { get; set; }
    public string ActivityId { get; set; }
    public Func<Control, string> HintProvider { get; set; }
    public Func<Control, GuidedHelpShortcut> ShortcutProvider { get; set; }
    public Action<string, bool> SpeechOutput { get; set; }
    public Action InterruptSpeech { get; set; }
    public event Action<HelpAnnouncement> Announcement;
    public event Action<string> Diagnostic;

    public GuidedHelpController(Form form, GuidedHelpOptions options, Action<GuidedHelpOptions> save)
    {
        if (form == null) throw new ArgumentNullException("form");
        if (options == null) throw new ArgumentNullException("options");
        // The timers, message filter and notification controls belong to the form's UI thread, so
        // building the controller on any other thread is refused.
        if (form.InvokeRequired) throw new InvalidOperationException("Crie o controlador na thread de interface do formulário.");
        owner = form;
        Options = options;
        Options.Normalize();
        persist = save;
        AutoHandleShortcuts = UseUiaNotifications = UseDefaultHints = true;
        ActivityId = "AjudaGuiada.Context";
        // When AutoHandleShortcuts is off, only Ctrl keys reach HandleKey, so interrupting speech
        // keeps working while F4 is left to the application. A true result consumes the key.
        keyboard = new HelpKeyboardHook(delegate(Keys key, bool repeat)
        {
            Keys actual = key & Keys.KeyCode;
            return (AutoHandleShortcuts || IsControl(actual)) && HandleKey(key, repeat);
        });
        delay.Interval = Options.DelayMilliseconds;
        delay.Tick += DeliverHint;
        observer.Tick += Observe;
        // The filter only acts when the hook failed to install.
        Application.AddMessageFilter(this);
        Application.Idle += Observe;
        owner.FormClosed += OwnerClosed;
        AttachForm(owner);
        observer.Start();
    }

    /// <summary>
    /// Runs once. Options that were never initialized get Initialize(false), are saved, and then a
    /// mode-change message explains how to turn help off or on.
    /// </summary>
    public void Startup()
    {
        if (disposed || started) return;
        started = true;
        if (!Options.Initialized) Options.Initialize(false);
        Save();
        Emit(Options.Enabled
            ? "Ajuda guiada ligada. As orientações acompanham o foco. F4 desliga e liga novamente."
            : "Se precisar de orientações, pressione F4 para ligar a ajuda guiada.", true, null);
    }

    public void Save()
    {
        if (disposed) return;
        Options.Normalize();
        // A success clears the warning flag, so a later failure is reported again. While failures
        // continue, the message is spoken only once.
        try { if (persist != null) persist(Options); persistenceWarning = false; }
        catch (Exception)
        {
            if (persistenceWarning) return;
            persistenceWarning = true;
            Emit("A opção de ajuda guiada vale nesta sessão, mas não pôde ser guardada.", true, null);
        }
    }
    public void SetEnabled(bool enabled)
    {
        if (disposed) return;
        Options.Enabled = enabled;
        Options.Initialized = true;
        CancelPendingHint();
        Save();
        Emit(enabled ? "Ajuda guiada ligada. F4 desliga." : "Ajuda guiada desligada. F4 liga novamente.", true, null);
        // Focus and context are read again after the announcement, so the next Observe sees no
        // change and does not queue a hint over the mode message.
        lastFocus = keyboard.FocusedControl();
        lastContext = Context(lastFocus);
    }

    public void Toggle() { SetEnabled(!Options.Enabled); }
    /// <summary>
    /// Null text becomes an empty string, which GetHint treats as suppressing the hint for that
    /// scope.
    /// </summary>
    public void SetHint(Control control, string text) { SetHint(control, delegate(Control ignored) { return text ?? ""; }); }
    public void SetHint(Control control, Func<Control, string> provider)
    {
        if (control == null) throw new ArgumentNullException("control");
        if (provider == null) throw new ArgumentNullException("provider");
        hints[control] = provider;
        // ContainsFocus means a change on a container also refreshes when any of its descendants
        // has focus.
        if (control.ContainsFocus) RefreshHint();
    }
    public void RemoveHint(Control control)
    {
        if (control == null) return;
        hints.Remove(control);
        if (control.ContainsFocus) RefreshHint();
    }

    public void SetShortcut(Control control, Keys keys, bool global, string action)
    {
        SetShortcut(control, delegate(Control ignored) { return new GuidedHelpShortcut(action, keys, global); });
    }
    public void SetShortcut(Control control, Func<Control, GuidedHelpShortcut> provider)
    {
        if (control == null) throw new ArgumentNullException("control");
        if (provider == null) throw new ArgumentNullException("provider");
        shortcuts[control] = provider;
        if (control.ContainsFocus) RefreshHint();
    }
    public void RemoveShortcut(Control control)
    {
        if (control == null) return;
        shortcuts.Remove(control);
        if (control.ContainsFocus) RefreshHint();
    }
    /// <summary>Resolve do próprio controle até o dono da janela, mantendo cada Form independente.</summary>
    private string ShortcutText(Control control)
    {
        // The first registered scope wins even if its provider returns null. In that case the
        // global ShortcutProvider is not consulted.
        if (control == null || control.IsDisposed || GuidedHelpHints.Protected(control)) return "";
        try
        {
            GuidedHelpShortcut shortcut = null;
            for (Control scope = control; scope != null && !(scope is Form); scope = scope.Parent)
            {
                Func<Control, GuidedHelpShortcut> provider;
                if (!shortcuts.TryGetValue(scope, out provider)) continue;
                // The provider receives the focused control, not the scope it was registered on.
                shortcut = provider(control);
                return shortcut == null ? "" : shortcut.Describe();
            }
            if (ShortcutProvider != null) shortcut = ShortcutProvider(control);
            return shortcut == null ? "" : shortcut.Describe();
        }
        catch (Exception) { ReportCallbackFailure(); return ""; }
    }
    private string WithShortcut(Control control, string hint)
    {
        string shortcut = ShortcutText(control);
        // Example: the hint "  Digite o nome " with the shortcut "Atalho de salvar: Ctrl+S. ..."
        // gives "Digite o nome Atalho de salvar: Ctrl+S. ...". A blank hint returns the shortcut
        // text alone.
        if (!string.IsNullOrWhiteSpace(hint)) return hint.Trim() + (shortcut.Length > 0 ? " " + shortcut : "");
        return shortcut;
    }
    public string GetHint(Control control)
    {
        // Notification controls never produce hints, so focusing one cannot make the help announce
        // itself.
        if (disposed || control == null || control.IsDisposed || control is HelpNotificationControl) return "";
        // Protected controls skip every registered provider and all shortcut text and receive only
        // the default hint.
        if (GuidedHelpHints.Protected(control)) return GuidedHelpHints.Default(control);
        try
        {
            // O controle mais interno tem precedência.
            for (Control scope = control; scope != null && !(scope is Form); scope = scope.Parent)
            {
                Func<Control, string> provider;
                if (!hints.TryGetValue(scope, out provider)) continue;
                // A matched scope that returns blank suppresses the whole hint, including the
                // shortcut text, instead of falling through to HintProvider or the defaults.
                string value = (provider(control) ?? "").Trim();
                return value.Length == 0 ? "" : WithShortcut(control, value);
            }
            string customized = HintProvider == null ? "" : HintProvider(control);
            // With no custom hint and UseDefaultHints off, the shortcut text alone can still be
            // announced.
            return string.IsNullOrWhiteSpace(customized) ? WithShortcut(control, UseDefaultHints ? GuidedHelpHints.Default(control) : "")
                : WithShortcut(control, customized);
        }
        catch (Exception) { ReportCallbackFailure(); return ""; }
    }

    public void RefreshHint()
    {
        if (disposed) return;
        // Clearing the remembered state makes Observe treat the current control as new and restart
        // the delay.
        lastFocus = null;
        lastContext = "";
        Observe(this, EventArgs.Empty);
    }

    public void CancelPendingHint()
    {
        delay.Stop();
        pendingFocus = null;
        pendingText = "";
    }

    public bool HandleKey(Keys keyData, bool repeat)
    {
        if (disposed) return false;
        Keys key = keyData & Keys.KeyCode;
        // Ctrl is never consumed, so it still reaches the application. It drops the queued hint
        // and records the current focus and context, so nothing is queued again until one of them
        // changes.
        if (IsControl(key))
        {
            // Ctrl cala a fala em andamento.
            CancelPendingHint();
            lastFocus = keyboard.FocusedControl();
            lastContext = Context(lastFocus);
            try { if (InterruptSpeech != null) InterruptSpeech(); }
            catch (Exception) { ReportCallbackFailure(); }
            return false;
        }
        // keyData carries modifiers, so Shift+F4 or Ctrl+F4 do not match. Auto-repeat F4 is
        // consumed without toggling, so holding the key flips the state once.
        if (keyData != Keys.F4) return false;
        if (!repeat) Toggle();
        return true;
    }

    private static bool IsControl(Keys key)
    {
        return key == Keys.ControlKey || key == Keys.LControlKey || key == Keys.RControlKey;
    }

    public bool PreFilterMessage(ref Message message)
    {
        // Used only as a fallback when the hook is not installed. It also ignores keys while a
        // window of another thread is in the foreground.
        if (disposed || keyboard.Installed || !keyboard.OwnForeground()) return false;
        const int WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
        if (message.Msg != WmKeyDown && message.Msg != WmSysKeyDown) return false;
        Keys keyData = (Keys)message.WParam.ToInt32();
        if (!AutoHandleShortcuts && !IsControl(keyData)) return false;
        // Bit 30 of lParam becomes the repeat flag. Current modifiers are merged in so that
        // HandleKey can tell bare F4 from combinations.
        return HandleKey(keyData | Control.ModifierKeys, (message.LParam.ToInt64() & (1 << 30)) != 0);
    }

    private string Context(Control control)
    {
        // Accessible name, list or combo selected index, and shortcut text are joined. For
        // example, moving a ListBox selection from 2 to 3 changes the string, so Observe announces
        // again for the same control.
        if (control == null) return "";
        ListBox list = control as ListBox;
        ComboBox combo = control as ComboBox;
        string selected = list != null ? list.SelectedIndex.ToString() : combo != null ? combo.SelectedIndex.ToString() : "";
        return control.AccessibleName + "|" + selected + "|" + ShortcutText(control);
    }

    private void Observe(object sender, EventArgs args)
    {
        if (disposed) return;
        // Forms opened later are attached during a poll, but only top-level forms that have a
        // handle on this thread.
        foreach (Form form in Application.OpenForms.Cast<Form>().Where(delegate(Form item)
        { return item.TopLevel && item.IsHandleCreated && !item.InvokeRequired; }).ToArray()) AttachForm(form);
        // Controls that have been disposed are pruned from both registries on every poll.
        foreach (Control stale in hints.Keys.Where(delegate(Control control) { return control.IsDisposed; }).ToArray())
            hints.Remove(stale);
        foreach (Control stale in shortcuts.Keys.Where(delegate(Control control) { return control.IsDisposed; }).ToArray())
            shortcuts.Remove(stale);

        Control current = keyboard.FocusedControl();
        // Focus on a notification control counts as no focus.
        if (current is HelpNotificationControl) current = null;
        string context = Context(current);
        // With no change the poll returns here, so frequent polling does not repeat hints.
        if (current == lastFocus && context == lastContext) return;
        lastFocus = current;
        lastContext = context;
        // Any change cancels the queued hint first, even when help is off, so an outdated hint
        // cannot be spoken.
        CancelPendingHint();
        if (!Options.Enabled || current == null || current.IsDisposed) return;
        pendingText = GetHint(current);
        if (pendingText.Length == 0) return;
        pendingFocus = current;
        // Normalizing and re-reading the interval here lets an edited delay apply to the next
        // hint.
        Options.Normalize();
        delay.Interval = Options.DelayMilliseconds;
        delay.Start();
    }

    private void DeliverHint(object sender, EventArgs args)
    {
        // One-shot: the timer stops on its first tick.
        delay.Stop();
        Control expected = pendingFocus;
        string expectedText = pendingText;
        pendingFocus = null;
        pendingText = "";
        if (disposed || !Options.Enabled || expected == null || expected.IsDisposed ||
            keyboard.FocusedControl() != expected) return;
        // If the hint text changed during the delay, the cycle restarts with a fresh delay instead
        // of speaking outdated text.
        if (GetHint(expected) != expectedText) { RefreshHint(); return; }
        // Hints are not mode changes, so the UIA notification uses the queued processing mode.
        Emit(expectedText + " F4 desliga a ajuda guiada.", false, expected);
    }

    public void AttachForm(Form form)
    {
        if (disposed || form == null || form.IsDisposed || form.InvokeRequired || notifications.ContainsKey(form)) return;
        HelpNotificationControl control = new HelpNotificationControl();
        notifications.Add(form, control);
        form.Controls.Add(control);
        // Sent to the back so the 1x1 control sits behind the form's other controls.
        control.SendToBack();
        form.Disposed += FormDisposed;
    }

    private void FormDisposed(object sender, EventArgs args)
    {
        Form form = sender as Form;
        if (form != null)
        {
            form.Disposed -= FormDisposed;
            notifications.Remove(form);
        }
    }

    private void Emit(string text, bool modeChange, Control target)
    {
        if (disposed || string.IsNullOrWhiteSpace(text)) return;
        // The text is cut to 4000 characters before it goes to all three outputs.
        if (text.Length > 4000) text = text.Substring(0, 4000);
        HelpAnnouncement announcement = new HelpAnnouncement(text, modeChange, target);
        try { if (Announcement != null) Announcement(announcement); }
        catch (Exception) { ReportCallbackFailure(); }
        // Uses the target's form, otherwise the active form, otherwise the owner. If that form was
        // never attached, no UIA notification is raised, but the event and the speech callback
        // still run.
        Form form = target == null ? Form.ActiveForm ?? owner : target.FindForm() ?? owner;
        HelpNotificationControl notification;
        if (UseUiaNotifications && notifications.TryGetValue(form, out notification))
            notification.Notify(text, modeChange, string.IsNullOrWhiteSpace(ActivityId) ? "AjudaGuiada.Context" : ActivityId);
        try { if (SpeechOutput != null) SpeechOutput(text, modeChange); }
        catch (Exception) { ReportCallbackFailure(); }
    }

    /// <summary>A diagnóstica do usuário é registrada uma única vez e a exceção não derruba o UIA/F4.</summary>
    private void ReportCallbackFailure()
    {
        // Only the first failure in the controller's lifetime is reported, and exceptions thrown
        // by Diagnostic handlers are swallowed.
        if (callbackWarning) return;
        callbackWarning = true;
        try
        {
            if (Diagnostic != null) Diagnostic("Uma rotina de integração da ajuda guiada falhou. As demais funções continuam disponíveis.");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Closing the owner form ends help for every form, not just the owner.
    /// </summary>
    private void OwnerClosed(object sender, FormClosedEventArgs args) { Dispose(); }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        CancelPendingHint();
        observer.Stop();
        observer.Dispose();
        delay.Dispose();
        keyboard.Dispose();
        Application.RemoveMessageFilter(this);
        Application.Idle -= Observe;
        owner.FormClosed -= OwnerClosed;
        // Handlers are detached before each notification control is disposed, so the forms no
        // longer call back into this controller.
        foreach (KeyValuePair<Form, HelpNotificationControl> pair in notifications.ToArray())
        {
            pair.Key.Disposed -= FormDisposed;
            pair.Value.Dispose();
        }
        notifications.Clear();
        hints.Clear();
        shortcuts.Clear();
        ShortcutProvider = null;
        SpeechOutput = null;
        InterruptSpeech = null;
    }
}
