/*
 * Stand-in for Windows' user32.dll under Mono (see README): only the entry points the
 * panel (RalviTia.Tray.exe) calls. It answers as a desktop without those services:
 * no hotkeys can be registered, there is no foreground window to query or to take,
 * no key is down and no window events reach an accessibility client.
 * Build: gcc -shared -fPIC -o libuser32stub.so user32.c
 */
#include <stdint.h>

typedef intptr_t HWND;
typedef int BOOL;

BOOL RegisterHotKey(HWND window, int id, unsigned modifiers, unsigned key) { return 0; }
BOOL UnregisterHotKey(HWND window, int id) { return 0; }
void NotifyWinEvent(unsigned event, HWND window, int object, int child) { }
HWND GetForegroundWindow(void) { return 0; }
BOOL IsWindow(HWND window) { return 0; }
unsigned GetWindowThreadProcessId(HWND window, unsigned *process) { if (process) *process = 0; return 0; }
short GetAsyncKeyState(int key) { return 0; }
short GetKeyState(int key) { return 0; }
unsigned SendInput(unsigned count, void *inputs, int size) { return 0; }
BOOL FlashWindowEx(void *info) { return 0; }
BOOL SetForegroundWindow(HWND window) { return 0; }
BOOL AllowSetForegroundWindow(unsigned process) { return 0; }
BOOL BringWindowToTop(HWND window) { return 0; }
BOOL ShowWindowAsync(HWND window, int command) { return 0; }
BOOL SystemParametersInfo(unsigned action, unsigned parameter, int *value, unsigned flags) { if (value) *value = 0; return 0; }
BOOL SystemParametersInfoW(unsigned action, unsigned parameter, int *value, unsigned flags) { return SystemParametersInfo(action, parameter, value, flags); }
BOOL SetProcessDPIAware(void) { return 1; }
intptr_t SendMessage(HWND window, int message, intptr_t wParam, const void *lParam) { return 0; }
intptr_t SendMessageW(HWND window, int message, intptr_t wParam, const void *lParam) { return 0; }
BOOL EnumChildWindows(HWND parent, void *visitor, intptr_t parameter) { return 0; }
BOOL IsWindowVisible(HWND window) { return 0; }
int GetWindowText(HWND window, uint16_t *text, int length) { if (text && length > 0) text[0] = 0; return 0; }
int GetWindowTextW(HWND window, uint16_t *text, int length) { return GetWindowText(window, text, length); }
