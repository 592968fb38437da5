/* Stand-in for the Windows API functions the main window imports from user32.dll, dwmapi.dll
 * and uxtheme.dll: these belong to Windows itself, so under Mono each is a no-op that returns
 * a plain success value. Built into libuser32.so, libdwmapi.so and libuxtheme.so, which Mono
 * finds on LD_LIBRARY_PATH for the .dll names. */
#include <stdint.h>

typedef int (*child_callback)(void *hwnd, void *lparam);

int DwmSetWindowAttribute(void *hwnd, int attr, int *value, int size) { return 0; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
int RedrawWindow(void *hwnd, void *rect, void *region, unsigned flags) { return 1; }
int SetWindowTheme(void *hwnd, const void *app, const void *id) { return 0; }
int EnumChildWindows(void *parent, child_callback callback, void *lparam) { return 1; }
int IsZoomed(void *hwnd) { return 0; }
int GetSystemMetrics(int index) { return 0; }
int ReleaseCapture(void) { return 1; }
