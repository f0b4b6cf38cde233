/*
 * Stand-in for Windows' user32.dll, so that MelteZa runs under Mono on Linux. It exports only the
 * entry points that src/Native.cs imports. There is no Windows window manager here: no window is
 * ever in the foreground, window rectangles and class names cannot be read, and the calls that
 * would move, drag or free something succeed and do nothing. Build it into libuser32.so where
 * Mono looks for "user32.dll": beside MelteZa.exe or on LD_LIBRARY_PATH (see README.md).
 */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

void *GetForegroundWindow(void) { return 0; }

int GetWindowRect(void *hwnd, RECT *rect) { (void)hwnd; (void)rect; return 0; }

int GetClassNameW(void *hwnd, uint16_t *name, int size) { (void)hwnd; (void)name; (void)size; return 0; }

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

int ReleaseCapture(void) { return 1; }

/* No window manager drags the badge, so a press on it stays a click. */
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

int DestroyIcon(void *icon) { (void)icon; return 1; }
