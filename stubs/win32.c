/*
 * Stand-in for the Win32 functions LunaQuest imports from kernel32.dll (SetDllDirectory) and
 * user32.dll (SetCursorPos, mouse_event). The dllmap in LunaQuest.exe.config sends those imports
 * here. SetDllDirectory accepts the folder; the pointer functions move and click the real pointer
 * of the X display named by DISPLAY, through XTest.
 * Build: gcc -shared -fPIC -O2 -o libwin32.so stubs/win32.c -lX11 -lXtst
 */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

/* mouse_event flags, as DesktopViewer passes them. */
#define LEFTDOWN 0x0002
#define LEFTUP 0x0004
#define RIGHTDOWN 0x0008
#define RIGHTUP 0x0010
#define MIDDLEDOWN 0x0020
#define MIDDLEUP 0x0040
#define WHEEL 0x0800
#define WHEEL_DELTA 120

/* One connection, opened on first use and kept. */
static Display *display;
/* Wheel amount not yet sent as a whole notch, as Windows applications accumulate it. */
static int wheel_rest;

static Display *get_display(void)
{
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

/* The DLL search folder does not matter here: the OpenVR stand-in is compiled into LunaQuest. */
int SetDllDirectoryW(const uint16_t *path)
{
    (void)path;
    return 1;
}

int SetDllDirectory(const uint16_t *path)
{
    return SetDllDirectoryW(path);
}

int SetCursorPos(int x, int y)
{
    Display *d = get_display();
    if (!d) return 0;
    XWarpPointer(d, None, DefaultRootWindow(d), 0, 0, 0, 0, x, y);
    XFlush(d);
    return 1;
}

static void click(Display *d, unsigned int button, int down)
{
    XTestFakeButtonEvent(d, button, down ? True : False, CurrentTime);
}

/* dx, dy and extra are unused: LunaQuest moves the pointer with SetCursorPos. */
void mouse_event(uint32_t flags, int dx, int dy, int data, uintptr_t extra)
{
    Display *d = get_display();
    (void)dx; (void)dy; (void)extra;
    if (!d) return;
    if (flags & LEFTDOWN) click(d, 1, 1);
    if (flags & LEFTUP) click(d, 1, 0);
    if (flags & MIDDLEDOWN) click(d, 2, 1);
    if (flags & MIDDLEUP) click(d, 2, 0);
    if (flags & RIGHTDOWN) click(d, 3, 1);
    if (flags & RIGHTUP) click(d, 3, 0);
    if (flags & WHEEL)
    {
        /* X scrolls by whole notches: button 4 up, button 5 down, a press and a release each. */
        wheel_rest += data;
        for (; wheel_rest >= WHEEL_DELTA; wheel_rest -= WHEEL_DELTA) { click(d, 4, 1); click(d, 4, 0); }
        for (; wheel_rest <= -WHEEL_DELTA; wheel_rest += WHEEL_DELTA) { click(d, 5, 1); click(d, 5, 0); }
    }
    XFlush(d);
}
