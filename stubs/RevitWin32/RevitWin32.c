/* Stand-in for the Win32 calls (user32.dll, kernel32.dll) the Revit plug-in (037) makes to suppress Revit's dialogs
 * during a scheduled export (WindowInterceptor: a WH_CALLWNDPROCRET hook on Revit's UI thread) and to close Revit
 * (SendMessage WM_CLOSE to its main window). Mapped for the plug-in's assembly only (Evvirel.Revit.dll.config).
 * Off Windows there are no Win32 windows: the hook is installed and never fires, window searches find nothing,
 * messages to windows are not delivered.
 * The viewer (047, Viewer.dll.config) maps its own user32/kernel32/opengl32 calls here too: the process id, key states
 * (no key is down), window enumeration and titles (there are none), short paths (none on this file system), GL caps. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef intptr_t (*HookProc)(int code, intptr_t wParam, intptr_t lParam);

static int hooks;

intptr_t SetWindowsHookEx(int idHook, HookProc lpfn, intptr_t hMod, unsigned threadId)
{
    (void)idHook; (void)hMod; (void)threadId;
    errno = 0;
    if (!lpfn) { errno = EINVAL; return 0; }
    return ++hooks; /* a handle for UnhookWindowsHookEx */
}

int UnhookWindowsHookEx(intptr_t hook) { errno = 0; return hook > 0 && hook <= hooks; }

intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;
}

unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }

int GetWindow(intptr_t hWnd, unsigned cmd) { (void)hWnd; (void)cmd; return 0; }

int GetWindowText(intptr_t hWnd, char *text, int max)
{
    (void)hWnd;
    if (text && max > 0) text[0] = 0;
    return 0;
}

intptr_t FindWindowEx(intptr_t parent, intptr_t after, const char *className, const char *title)
{
    (void)parent; (void)after; (void)className; (void)title;
    return 0;
}

intptr_t SendMessage(intptr_t hWnd, unsigned msg, intptr_t wParam, intptr_t lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

/* The viewer's calls (047: PlatformHelperShared, InputHelper, Input2Tools). */
unsigned GetCurrentProcessId(void) { return (unsigned)getpid(); }

int GetShortPathName(const char *path, char *shortPath, int len) { (void)path; (void)shortPath; (void)len; return 0; }

typedef int (*EnumWindowsProc)(intptr_t hWnd, intptr_t lParam);
int EnumWindows(EnumWindowsProc proc, intptr_t lParam) { (void)proc; (void)lParam; return 1; }

int GetWindowTextLength(intptr_t hWnd) { (void)hWnd; return 0; }

int SetWindowText(intptr_t hWnd, const uint16_t *text) { (void)hWnd; (void)text; return 0; }

unsigned GetWindowThreadProcessId(intptr_t hWnd, unsigned *pid) { (void)hWnd; if (pid) *pid = 0; return 0; }

short GetKeyState(int key) { (void)key; return 0; }

short GetAsyncKeyState(unsigned char key) { (void)key; return 0; }

int GetKeyboardState(unsigned char *state) { for (int i = 0; state && i < 256; i++) state[i] = 0; return 1; }

void glEnable(unsigned cap) { (void)cap; }
