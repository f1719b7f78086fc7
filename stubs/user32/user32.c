/*
 * Stand-in for Windows' user32.dll under Mono (see README): only the entry points the
 * panel (RalviTia.Tray.exe) calls. It answers as a desktop without those services:
 * hotkeys are kept in a table (a combination already registered is refused, as Windows
 * does) but no key press is ever delivered, there is no foreground window to query or
 * to take, no key is down and no window events reach an accessibility client.
 * Build: gcc -shared -fPIC -o libuser32stub.so user32.c
 */
#include <stdint.h>

typedef intptr_t HWND;
typedef int BOOL;

#define MOD_NOREPEAT 0x4000u
#define HOTKEYS 64
static struct { int used; HWND window; int id; unsigned modifiers, key; } hotkeys[HOTKEYS];

BOOL RegisterHotKey(HWND window, int id, unsigned modifiers, unsigned key)
{
    int i, slot = -1;
    modifiers &= ~MOD_NOREPEAT;
    for (i = 0; i < HOTKEYS; i++)
    {
        if (hotkeys[i].used && hotkeys[i].modifiers == modifiers && hotkeys[i].key == key) return 0;
        if (!hotkeys[i].used && slot < 0) slot = i;
    }
    if (slot < 0) return 0;
    hotkeys[slot].used = 1; hotkeys[slot].window = window; hotkeys[slot].id = id;
    hotkeys[slot].modifiers = modifiers; hotkeys[slot].key = key;
    return 1;
}

BOOL UnregisterHotKey(HWND window, int id)
{
    int i;
    for (i = 0; i < HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].window == window && hotkeys[i].id == id) { hotkeys[i].used = 0; return 1; }
    return 0;
}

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
