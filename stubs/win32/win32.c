/* Stand-in for the Windows API on Linux: the functions the program P/Invokes from user32.dll,
   dwmapi.dll and shcore.dll, answering as a plain desktop does: no window below, no desktop or
   foreground window, capture released, messages accepted, styles 0, DPI 96, attributes set.
   The build compiles this one file under each of those names (libuser32.so, ...), where Mono
   finds them beside the program. It is not Windows and moves no window. */
#include <stdint.h>

typedef void *HWND;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

/* user32 */
HWND GetWindow(HWND h, uint32_t relation) { return 0; }
HWND GetDesktopWindow(void) { return 0; }
HWND GetShellWindow(void) { return 0; }
HWND GetForegroundWindow(void) { return 0; }
int GetWindowRect(HWND h, RECT *r) { r->left = r->top = r->right = r->bottom = 0; return 0; }
int SetWindowPos(HWND h, HWND after, int x, int y, int w, int ht, uint32_t flags) { return 1; }
int32_t GetWindowLong(HWND h, int index) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(HWND h, int msg, intptr_t w, intptr_t l) { return 0; }
void *MonitorFromPoint(POINT at, uint32_t flags) { return (void *)1; }

/* shcore */
int32_t GetDpiForMonitor(void *monitor, int type, uint32_t *x, uint32_t *y) { *x = *y = 96; return 0; }

/* dwmapi */
int32_t DwmSetWindowAttribute(HWND h, uint32_t attribute, const void *value, uint32_t size) { return 0; }
