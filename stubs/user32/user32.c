/* Stands in for Windows' user32.dll under Mono on Linux: the entry points the agent's code
 * P/Invokes (DllImport("user32.dll"), which Mono finds as libuser32.so on LD_LIBRARY_PATH), each
 * exported under the exact name the DllImport uses. Most give a plain answer (no DPI contexts,
 * one monitor, no window messages). Where a job needs it they act on the X display named by
 * DISPLAY: the screen's size, the pointer and its buttons (the guide's click evidence), the
 * windows at a point and their order (the agent's own windows are never clicked), and SendInput
 * through XTest (remote control). */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

typedef int BOOL;
typedef void *HWND;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize, flags; void *hCursor; POINT pt; } CURSORINFO;
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; } MONITORINFO;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);

#define IDC_ARROW 32512
#define GA_PARENT 1
#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1
#define MOUSEEVENTF_MOVE 0x0001
#define MOUSEEVENTF_LEFTDOWN 0x0002
#define MOUSEEVENTF_LEFTUP 0x0004
#define MOUSEEVENTF_RIGHTDOWN 0x0008
#define MOUSEEVENTF_RIGHTUP 0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP 0x0040
#define MOUSEEVENTF_WHEEL 0x0800
#define MOUSEEVENTF_ABSOLUTE 0x8000
#define KEYEVENTF_KEYUP 0x0002
#define KEYEVENTF_UNICODE 0x0004

/* One connection of our own, shared by every caller thread under one lock: the app's threads
 * (overlay, click watcher, capture, socket) all come through here. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int (*previous)(Display *, XErrorEvent *);
static int scratch;

/* A window that is gone by the time it is asked about is an answer (FALSE, 0), not the end of
 * the process, which is what Xlib's default error handler would make of it. */
static int ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static int begin(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) { pthread_mutex_unlock(&lock); return 0; }
    previous = XSetErrorHandler(ignore);
    return 1;
}

static void end(void)
{
    XSync(dpy, False);
    XSetErrorHandler(previous);
    pthread_mutex_unlock(&lock);
}

static Window root(void) { return DefaultRootWindow(dpy); }

/* The child of the root that holds the window: what Windows calls its top-level window. */
static Window top(Window w)
{
    Window r, parent, *children;
    unsigned int n;
    while (w && w != root())
    {
        if (!XQueryTree(dpy, w, &r, &parent, &children, &n)) return 0;
        if (children) XFree(children);
        if (parent == r) return w;
        w = parent;
    }
    return 0;
}

static Window top_at(int x, int y)
{
    int dx, dy;
    Window child = 0;
    XTranslateCoordinates(dpy, root(), root(), x, y, &dx, &dy, &child);
    return child;
}

int GetSystemMetrics(int index)
{
    int value = 0;
    if (!begin()) return 0;
    switch (index)
    {
        case 0: case 78: value = DisplayWidth(dpy, DefaultScreen(dpy)); break;   /* SM_CXSCREEN, SM_CXVIRTUALSCREEN */
        case 1: case 79: value = DisplayHeight(dpy, DefaultScreen(dpy)); break;  /* SM_CYSCREEN, SM_CYVIRTUALSCREEN */
        case 80: value = 1; break;                                               /* SM_CMONITORS */
    }
    end();
    return value;
}

BOOL GetCursorPos(POINT *point)
{
    Window r, child;
    int x, y, wx, wy;
    unsigned int mask;
    BOOL ok;
    if (!begin()) return 0;
    ok = XQueryPointer(dpy, root(), &r, &child, &x, &y, &wx, &wy, &mask);
    end();
    if (ok) { point->x = x; point->y = y; }
    return ok;
}

/* X keeps no standard cursor handles: each is its own resource id, and the pointer always
 * reports the arrow. */
void *LoadCursor(void *instance, void *name) { (void)instance; return name; }

BOOL GetCursorInfo(CURSORINFO *info)
{
    POINT p;
    if (info->cbSize != sizeof(CURSORINFO) || !GetCursorPos(&p)) return 0;
    info->flags = 1; /* CURSOR_SHOWING */
    info->hCursor = (void *)(intptr_t)IDC_ARROW;
    info->pt = p;
    return 1;
}

static KeySym from_virtual_key(unsigned int vk);

/* The high bit is set while the button or key is down. */
short GetAsyncKeyState(int key)
{
    Window r, child;
    int x, y, wx, wy;
    unsigned int mask = 0, button;
    char keys[32];
    KeyCode code;
    short down = 0;
    if (!begin()) return 0;
    button = key == 1 ? Button1Mask : key == 2 ? Button3Mask : key == 4 ? Button2Mask : 0;
    if (button)
    {
        XQueryPointer(dpy, root(), &r, &child, &x, &y, &wx, &wy, &mask);
        down = (mask & button) != 0;
    }
    else if ((code = XKeysymToKeycode(dpy, from_virtual_key((unsigned int)key))))
    {
        XQueryKeymap(dpy, keys);
        down = (keys[code / 8] & (1 << (code % 8))) != 0;
    }
    end();
    return down ? (short)0x8000 : 0;
}

/* The deepest window under the point, as Windows gives the control under it. A window shaped
 * to let input through (the overlay's frame) is passed over, as a colour-keyed pixel is. */
HWND WindowFromPoint(POINT point)
{
    Window w, child;
    int x, y;
    if (!begin()) return 0;
    w = top_at(point.x, point.y);
    while (w && XTranslateCoordinates(dpy, root(), w, point.x, point.y, &x, &y, &child) && child) w = child;
    end();
    return (HWND)w;
}

HWND GetAncestor(HWND window, unsigned int flags)
{
    Window w = (Window)window, r, parent = 0, *children;
    unsigned int n;
    if (!begin()) return 0;
    if (flags == GA_PARENT)
    {
        if (XQueryTree(dpy, w, &r, &parent, &children, &n) && children) XFree(children);
    }
    else parent = top(w);
    end();
    return (HWND)parent;
}

/* The keyboard's window: the focus, or with the focus following the pointer (no window
 * manager), the window under the pointer. */
HWND GetForegroundWindow(void)
{
    Window focus, r, child;
    int revert, x, y, wx, wy;
    unsigned int mask;
    if (!begin()) return 0;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus == PointerRoot || focus == None)
    {
        XQueryPointer(dpy, root(), &r, &child, &x, &y, &wx, &wy, &mask);
        focus = child;
    }
    else focus = top(focus);
    end();
    return (HWND)focus;
}

/* Windows enumerates the top-level windows from the front; X lists them from the back. */
BOOL EnumWindows(WNDENUMPROC callback, intptr_t param)
{
    Window r, parent, *children = NULL;
    unsigned int n = 0;
    Window *list;
    if (!begin()) return 0;
    XQueryTree(dpy, root(), &r, &parent, &children, &n);
    end();
    list = malloc(sizeof(Window) * (n ? n : 1));
    if (children) { memcpy(list, children, sizeof(Window) * n); XFree(children); }
    /* The callback runs outside the lock: it calls back in here for each window. */
    while (n-- > 0) if (!callback((HWND)list[n], param)) break;
    free(list);
    return 1;
}

BOOL IsWindow(HWND window)
{
    XWindowAttributes a;
    BOOL ok;
    if (!begin()) return 0;
    ok = window && XGetWindowAttributes(dpy, (Window)window, &a);
    end();
    return ok;
}

BOOL IsWindowVisible(HWND window)
{
    XWindowAttributes a;
    BOOL ok;
    if (!begin()) return 0;
    ok = window && XGetWindowAttributes(dpy, (Window)window, &a) && a.map_state == IsViewable;
    end();
    return ok;
}

BOOL IsIconic(HWND window) { (void)window; return 0; }

BOOL GetWindowRect(HWND window, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    BOOL ok;
    if (!begin()) return 0;
    ok = window && XGetWindowAttributes(dpy, (Window)window, &a)
         && XTranslateCoordinates(dpy, (Window)window, root(), 0, 0, &x, &y, &child);
    end();
    if (ok) { rect->left = x; rect->top = y; rect->right = x + a.width; rect->bottom = y + a.height; }
    return ok;
}

/* X windows carry their process only when the program says so (_NET_WM_PID); the answer is
 * 0 otherwise, as for a window that is gone. */
uint32_t GetWindowThreadProcessId(HWND window, uint32_t *process)
{
    Atom pid, type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    uint32_t found = 0;
    if (process) *process = 0;
    if (!begin()) return 0;
    pid = XInternAtom(dpy, "_NET_WM_PID", False);
    if (window && XGetWindowProperty(dpy, (Window)window, pid, 0, 1, False, XA_CARDINAL, &type, &format,
                                     &count, &after, &data) == Success && data && count == 1)
        found = (uint32_t)*(unsigned long *)data;
    if (data) XFree(data);
    end();
    if (process) *process = found;
    return found ? 1 : 0;
}

/* No extended styles on X: a window is neither layered nor click-through by its style. */
int GetWindowLong(HWND window, int index) { (void)window; (void)index; return 0; }

/* One monitor, the whole screen, with no taskbar taking a part of it. */
void *MonitorFromRect(const RECT *rect, unsigned int flags) { (void)rect; (void)flags; return (void *)1; }

BOOL GetMonitorInfo(void *monitor, MONITORINFO *info)
{
    RECT whole = { 0, 0, GetSystemMetrics(0), GetSystemMetrics(1) };
    (void)monitor;
    if (whole.right == 0) return 0;
    info->rcMonitor = whole;
    info->rcWork = whole;
    info->dwFlags = 1; /* MONITORINFOF_PRIMARY */
    return 1;
}

/* X has no per-thread DPI mode and no capture exclusion; Windows messages go nowhere. */
void *SetThreadDpiAwarenessContext(void *context) { (void)context; return (void *)(intptr_t)-1; }
BOOL SetWindowDisplayAffinity(HWND window, uint32_t affinity) { (void)window; (void)affinity; return 0; }
BOOL SetForegroundWindow(HWND window) { (void)window; return 1; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(HWND window, int message, intptr_t wParam, intptr_t lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 0;
}

static KeySym from_virtual_key(unsigned int vk)
{
    static const struct { unsigned int vk; KeySym sym; } keys[] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L },
        { 0x11, XK_Control_L }, { 0x12, XK_Alt_L }, { 0x1B, XK_Escape }, { 0x20, XK_space },
        { 0x21, XK_Page_Up }, { 0x22, XK_Page_Down }, { 0x23, XK_End }, { 0x24, XK_Home },
        { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down },
        { 0x2D, XK_Insert }, { 0x2E, XK_Delete }, { 0x5B, XK_Super_L },
    };
    size_t i;
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    for (i = 0; i < sizeof keys / sizeof keys[0]; i++) if (keys[i].vk == vk) return keys[i].sym;
    return NoSymbol;
}

/* A keycode no key uses, lent to characters the keyboard map lacks (Vietnamese letters). */
static int spare_keycode(void)
{
    int low, high, per, code, i, empty;
    KeySym *map;
    if (scratch) return scratch;
    XDisplayKeycodes(dpy, &low, &high);
    map = XGetKeyboardMapping(dpy, low, high - low + 1, &per);
    for (code = high; code >= low && !scratch; code--)
    {
        for (empty = 1, i = 0; i < per; i++) if (map[(code - low) * per + i] != NoSymbol) empty = 0;
        if (empty) scratch = code;
    }
    XFree(map);
    return scratch;
}

static void press(KeyCode code, int down)
{
    XTestFakeKeyEvent(dpy, code, down ? True : False, CurrentTime);
}

/* A character, as KEYEVENTF_UNICODE types it: through its own key (with Shift when it is the
 * key's second symbol), or through the spare keycode mapped to it for the moment. */
static void type_char(unsigned int ch, int down)
{
    KeySym sym = (ch >= 0x20 && ch < 0x7F) || (ch >= 0xA0 && ch <= 0xFF) ? ch : 0x01000000 | ch;
    KeyCode code = XKeysymToKeycode(dpy, sym), shift = XKeysymToKeycode(dpy, XK_Shift_L);
    int shifted = 0;
    if (code)
    {
        shifted = XkbKeycodeToKeysym(dpy, code, 0, 0) != sym && XkbKeycodeToKeysym(dpy, code, 0, 1) == sym;
    }
    else if (down && spare_keycode())
    {
        code = scratch;
        XChangeKeyboardMapping(dpy, code, 1, &sym, 1);
        XSync(dpy, False);
    }
    if (!code) return;
    if (shifted && down) press(shift, 1);
    press(code, down);
    if (shifted && !down) press(shift, 0);
    /* The program reading the key sees the map as it is when it reads; the next character must
     * not change it under this one. */
    if (code == scratch && !down) { XSync(dpy, False); usleep(20000); }
}

static void mouse(const MOUSEINPUT *m)
{
    static const struct { uint32_t flag; unsigned int button; int down; } buttons[] = {
        { MOUSEEVENTF_LEFTDOWN, 1, 1 }, { MOUSEEVENTF_LEFTUP, 1, 0 },
        { MOUSEEVENTF_RIGHTDOWN, 3, 1 }, { MOUSEEVENTF_RIGHTUP, 3, 0 },
        { MOUSEEVENTF_MIDDLEDOWN, 2, 1 }, { MOUSEEVENTF_MIDDLEUP, 2, 0 },
    };
    size_t i;
    int notches;
    if (m->dwFlags & MOUSEEVENTF_MOVE)
    {
        /* Absolute positions come normalised to 0..65535 over the screen, as Windows takes them. */
        if (m->dwFlags & MOUSEEVENTF_ABSOLUTE)
            XTestFakeMotionEvent(dpy, -1, (int)((int64_t)m->dx * DisplayWidth(dpy, DefaultScreen(dpy)) / 65536),
                                 (int)((int64_t)m->dy * DisplayHeight(dpy, DefaultScreen(dpy)) / 65536), CurrentTime);
        else
            XTestFakeRelativeMotionEvent(dpy, m->dx, m->dy, CurrentTime);
    }
    for (i = 0; i < sizeof buttons / sizeof buttons[0]; i++)
    {
        if (!(m->dwFlags & buttons[i].flag)) continue;
        /* Windows gives the keyboard to the window clicked (the desktop's, for a click on no
         * window); X with no window manager leaves it where it was, so the click hands it over. */
        if (buttons[i].down)
        {
            Window r, child;
            int x, y, wx, wy;
            unsigned int mask;
            XQueryPointer(dpy, root(), &r, &child, &x, &y, &wx, &wy, &mask);
            XSetInputFocus(dpy, child ? child : PointerRoot, RevertToPointerRoot, CurrentTime);
        }
        XTestFakeButtonEvent(dpy, buttons[i].button, buttons[i].down ? True : False, CurrentTime);
    }
    if (m->dwFlags & MOUSEEVENTF_WHEEL)
    {
        /* One notch is 120; up is away from the user, X's button 4. */
        notches = (int)m->mouseData / 120;
        if (notches == 0) notches = (int)m->mouseData > 0 ? 1 : -1;
        for (; notches != 0; notches += notches > 0 ? -1 : 1)
        {
            XTestFakeButtonEvent(dpy, notches > 0 ? 4 : 5, True, CurrentTime);
            XTestFakeButtonEvent(dpy, notches > 0 ? 4 : 5, False, CurrentTime);
        }
    }
}

unsigned int SendInput(unsigned int count, INPUT *inputs, int size)
{
    unsigned int i;
    if (size != (int)sizeof(INPUT) || !begin()) return 0;
    for (i = 0; i < count; i++)
    {
        if (inputs[i].type == INPUT_MOUSE) mouse(&inputs[i].u.mi);
        else if (inputs[i].type == INPUT_KEYBOARD)
        {
            const KEYBDINPUT *k = &inputs[i].u.ki;
            int down = !(k->dwFlags & KEYEVENTF_KEYUP);
            if (k->dwFlags & KEYEVENTF_UNICODE) type_char(k->wScan, down);
            else
            {
                KeyCode code = XKeysymToKeycode(dpy, from_virtual_key(k->wVk));
                if (code) press(code, down);
            }
        }
    }
    end();
    return count;
}
