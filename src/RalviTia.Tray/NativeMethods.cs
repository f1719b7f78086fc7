/*
 * Wraps user32 calls for window focus, global hotkeys and single-instance activation.
 * ForegroundHelper tries to bring a form to the front, falling back to an injected Alt tap and
 * then to flashing the taskbar button; it also registers hotkeys and restores a captured window.
 * InstanceActivation lets a second launch grant foreground permission to matching tray processes.
 * It then signals a per-session named event that the running instance listens on to show itself.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace RalviTia.Tray;

    internal static class ForegroundHelper
    {
        private const int SW_RESTORE = 9;
        /// <summary>
        /// Ids passed to RegisterHotKey come back in the hotkey message, so each must stay unique
        /// per window.
        /// </summary>
        public const int PasswordHotkeyId = 0x5050;
        public const int TrayHotkeyId = 0x5051;

        [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")]
        private static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("user32.dll")] private static extern void NotifyWinEvent(uint evt, nint window, int obj, int child);
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);

        [StructLayout(LayoutKind.Sequential)]
        private struct FlashInfo
        {
            public uint Size;
            public nint Window;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FlashInfo info);

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AllowSetForegroundWindow(uint processId);
        [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint hWnd, int nCmdShow);

        // This gives the already-running process permission for the immediate
        // cross-process foreground request that Windows otherwise denies.
        public static void AllowActivation(int processId) => AllowSetForegroundWindow((uint)processId);

        // Alt is used deliberately for the minimal focus token.
        public static bool TryBringToFront(Form form, bool allowKeyboardActivation = false)
        {
            try
            {
                // Restores a minimized form first; success means SetForegroundWindow returned true
                // or the form is already in front.
                ShowWindowAsync(form.Handle, SW_RESTORE);
                if (SetForegroundWindow(form.Handle) || GetForegroundWindow() == form.Handle) return true;
                // The Alt tap is sent only when no Shift, Ctrl, Alt or Windows key is held, so it
                // cannot combine with the user's keys into a shortcut.
                if (allowKeyboardActivation && !ModifierIsDown())
                {
                    var inputs = new[]
                    {
                        new Input { Type = 1, Data = new() { Keyboard = new() { VirtualKey = 0x12 } } },
                        new Input { Type = 1, Data = new() { Keyboard = new() { VirtualKey = 0x12, Flags = 0x2 } } }
                    };
                    var sent = SendInput(2, inputs, Marshal.SizeOf<Input>());
                    // If only the key-down went through, the key-up is sent alone so Alt is not
                    // left held.
                    if (sent == 1) SendInput(1, new[] { inputs[1] }, Marshal.SizeOf<Input>());
                    if (sent > 0) return SetForegroundWindow(form.Handle);
                }
                // Reached when activation failed; any exception, such as reading Handle on a
                // disposed form, also ends in false.
                Flash(form.Handle);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 0x4003 is no-repeat plus Ctrl and Alt; 0x50 is the P key.
        /// </summary>
        public static bool RegisterPasswordHotkey(nint window) =>
            RegisterHotKey(window, PasswordHotkeyId, 0x4003, 0x50);

        public static void UnregisterPasswordHotkey(nint window) =>
            UnregisterHotKey(window, PasswordHotkeyId);

        // MOD_NOREPEAT keeps a held hotkey from toggling repeatedly. The
        // caller supplies the user's configured modifier and key.
        public static bool RegisterTrayHotkey(nint window, int id, TrayHotkeySettings value) =>
            RegisterHotKey(window, id, 0x4000 | value.Modifiers, value.Key);

        public static void UnregisterTrayHotkey(nint window, int id) => UnregisterHotKey(window, id);

        public static bool OwnsForeground()
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
            return pid == (uint)Environment.ProcessId;
        }

        public static void AnnounceFocus(Control control)
        {
            // Raises a focus accessibility event for the control's client object so screen readers
            // announce it, only while this process is in front.
            if (control.Focused && OwnsForeground())
                NotifyWinEvent(0x8005, control.Handle, -4, 0);
        }

        private static bool ModifierIsDown() => new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C }
            .Any(key => (GetAsyncKeyState(key) & 0x8000) != 0);

        private static void Flash(nint window)
        {
            // Flags 3 flashes caption and taskbar button, three times; zero Timeout uses the
            // default blink rate.
            var info = new FlashInfo
            {
                Size = (uint)Marshal.SizeOf<FlashInfo>(),
                Window = window,
                Flags = 3,
                Count = 3
            };
            FlashWindowEx(ref info);
        }

        public static nint CaptureWindow() => GetForegroundWindow();

        /// <summary>
        /// Skips zero or destroyed handles and does nothing once another process holds the
        /// foreground.
        /// </summary>
        public static void RestoreWindow(nint window)
        {
            if (window == IntPtr.Zero || !IsWindow(window) || !OwnsForeground()) return;
            ShowWindowAsync(window, SW_RESTORE);
            SetForegroundWindow(window);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Input
        {
            public uint Type;
            public InputUnion Data;
        }

        /// <summary>
        /// The overlapping fields give the union the size of MouseInput, its larger member, which
        /// the cbSize from Marshal.SizeOf&lt;Input&gt; must match.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public KeyboardInput Keyboard;
            [FieldOffset(0)] public MouseInput Mouse;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput
        {
            public ushort VirtualKey;
            public ushort ScanCode;
            public uint Flags;
            public uint Time;
            public nuint ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput
        {
            public int X;
            public int Y;
            public uint Data;
            public uint Flags;
            public uint Time;
            public nuint ExtraInfo;
        }
    }

    /// <summary>
    /// The default name includes the session id so separate logged-on users don't wake each other;
    /// AutoReset makes one Set release one wait.
    /// </summary>
    internal sealed class InstanceActivation : IDisposable
    {
        public InstanceActivation(string? name = null) => signal = new(false, EventResetMode.AutoReset,
                    name ?? $@"Local\RalviTiaWinFsp.Activate.{Process.GetCurrentProcess().SessionId}");
        private readonly EventWaitHandle signal;
        private RegisteredWaitHandle? listener;

        public void RequestShow(bool allowForeground = true)
        {
            var path = Environment.ProcessPath;
            // Permission goes only to other RalviTia.Tray processes in this session running the
            // same executable path; process access errors are skipped.
            foreach (var process in allowForeground ? Process.GetProcessesByName("RalviTia.Tray") : Array.Empty<Process>())
                using (process) try
                {
                    if (process.Id != Environment.ProcessId && process.SessionId == Process.GetCurrentProcess().SessionId &&
                        string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase))
                        ForegroundHelper.AllowActivation(process.Id);
                }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            // Set even when allowForeground is false, so the running instance still shows,
            // possibly without focus.
            signal.Set();
        }

        /// <summary>
        /// ??= keeps one registration. The callback fires on every Set, hops to the UI thread with
        /// BeginInvoke, and rechecks disposal there.
        /// </summary>
        public void Listen(Form form, Action present) => listener ??= ThreadPool.RegisterWaitForSingleObject(signal,
            (_, _) =>
            {
                try
                {
                    if (!form.IsDisposed && form.IsHandleCreated)
                        form.BeginInvoke(new Action(() => { if (!form.IsDisposed) present(); }));
                }
                catch (InvalidOperationException) { }
            }, null, Timeout.Infinite, false);

        public void Dispose()
        {
            // The wait is unregistered before the event is disposed so it no longer watches a
            // closed handle.
            listener?.Unregister(null);
            signal.Dispose();
        }
    }
