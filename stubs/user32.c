/* Stand-in for Windows' user32.dll, for running the launcher under Mono on Linux.
 * Not Windows: each function takes its Win32 signature, does nothing and reports success;
 * PrintWindow returns 0, since nothing can be drawn here.
 * Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c, then LD_LIBRARY_PATH=stubs. */
#include <stdint.h>

typedef int BOOL;
typedef void *HWND;
typedef void *HDC;

BOOL HideCaret(HWND h) { (void)h; return 1; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(HWND h, int msg, int w, int l) { (void)h; (void)msg; (void)w; (void)l; return 0; }
BOOL PrintWindow(HWND h, HDC hdc, unsigned int flags) { (void)h; (void)hdc; (void)flags; return 0; }
BOOL IsWindowVisible(HWND h) { (void)h; return 1; }
BOOL SetForegroundWindow(HWND h) { (void)h; return 1; }
BOOL ShowWindow(HWND h, int cmd) { (void)h; (void)cmd; return 1; }
