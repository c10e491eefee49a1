/* Stand-in for the user32.dll, kernel32.dll and dwmapi.dll functions PrisaNix's Native class
 * imports, for Linux under Mono (mapped in ~/.mono/config by stubs/run.sh and .ci/run).
 * Process paths come from /proc, ticks from the monotonic clock, idle time from the X
 * screensaver extension, and windows are X11 top-level windows owned through _NET_WM_PID: the
 * window manager's clients (_NET_CLIENT_LIST_STACKING) where one runs, else the root's children.
 * Window styling and dragging have no X11 counterpart here and answer harmlessly.
 * Built and mapped by install.sh beside it. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/scrnsaver.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;
typedef BOOL (*EnumWindowsProc)(void *hwnd, intptr_t lparam);

/* One connection of our own, shared by the UI thread and the scan's pool thread. */
static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler previous_handler;

/* A window may vanish between listing and reading it; errors on our connection are expected. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) return 0;
    return previous_handler ? previous_handler(d, e) : 0;
}

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL)
        previous_handler = XSetErrorHandler(on_x_error);
    return dpy;
}

BOOL ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam) { return NULL; }
BOOL SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int DwmSetWindowAttribute(void *hwnd, int attr, int *value, int size) { return 0; }

DWORD GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (DWORD)((uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

BOOL GetLastInputInfo(LASTINPUTINFO *info)
{
    BOOL ok = 0;
    int event_base, error_base;
    pthread_mutex_lock(&x_lock);
    Display *d = display();
    if (d && XScreenSaverQueryExtension(d, &event_base, &error_base)) {
        XScreenSaverInfo *ss = XScreenSaverAllocInfo();
        if (ss && XScreenSaverQueryInfo(d, DefaultRootWindow(d), ss)) {
            info->dwTime = GetTickCount() - (DWORD)ss->idle;
            ok = 1;
        }
        XFree(ss);
    }
    pthread_mutex_unlock(&x_lock);
    return ok;
}

/* A process "handle" is its pid, valid while /proc knows the process. */
void *OpenProcess(DWORD rights, BOOL inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

BOOL CloseHandle(void *h) { return 1; }

/* The image path as UTF-16, as the Unicode entry point returns it; size in, characters out. */
BOOL QueryFullProcessImageName(void *h, DWORD flags, uint16_t *buffer, DWORD *size)
{
    char link[64], target[4096];
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)h);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n < 0) return 0;
    DWORD out = 0;
    for (ssize_t i = 0; i < n;) {
        unsigned char c = (unsigned char)target[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t cp = extra ? c & (0x3F >> extra) : c;
        if (i + extra >= n) return 0;
        for (int k = 1; k <= extra; k++) cp = cp << 6 | ((unsigned char)target[i + k] & 0x3F);
        i += extra + 1;
        if (out + (cp > 0xFFFF ? 2 : 1) >= *size) return 0;  /* room for the terminator too */
        if (cp > 0xFFFF) {
            cp -= 0x10000;
            buffer[out++] = (uint16_t)(0xD800 + (cp >> 10));
            buffer[out++] = (uint16_t)(0xDC00 + (cp & 0x3FF));
        } else {
            buffer[out++] = (uint16_t)cp;
        }
    }
    buffer[out] = 0;
    *size = out;
    return 1;
}

/* Top-level windows, topmost first like Windows: the window manager's client list where it keeps
 * one (_NET_CLIENT_LIST_STACKING, bottom to top), else the root's children (bottom to top too).
 * The list is taken before any callback runs, so a callback may call back in here. */
BOOL EnumWindows(EnumWindowsProc callback, intptr_t lparam)
{
    Window root, parent, *children = NULL;
    unsigned long count = 0, after;
    unsigned tree_count = 0;
    Atom type;
    int format;
    pthread_mutex_lock(&x_lock);
    Display *d = display();
    BOOL ok = d != NULL;
    if (ok && (XGetWindowProperty(d, DefaultRootWindow(d), XInternAtom(d, "_NET_CLIENT_LIST_STACKING", False), 0,
                                  65536, False, XA_WINDOW, &type, &format, &count, &after,
                                  (unsigned char **)&children) != Success || type != XA_WINDOW || format != 32)) {
        if (children) XFree(children);
        children = NULL;
        ok = XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &tree_count);
        count = tree_count;
    }
    pthread_mutex_unlock(&x_lock);
    if (!ok) return 0;
    for (unsigned long i = count; i-- > 0;)
        if (!callback((void *)(uintptr_t)children[i], lparam)) break;
    if (children) XFree(children);
    return 1;
}

DWORD GetWindowThreadProcessId(void *hwnd, DWORD *pid)
{
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    *pid = 0;
    pthread_mutex_lock(&x_lock);
    Display *d = display();
    if (d && XGetWindowProperty(d, (Window)(uintptr_t)hwnd, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False,
                                XA_CARDINAL, &type, &format, &items, &after, &data) == Success
        && data && items == 1 && format == 32)
        *pid = (DWORD)*(unsigned long *)data;
    if (data) XFree(data);
    pthread_mutex_unlock(&x_lock);
    return *pid;
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes attrs;
    pthread_mutex_lock(&x_lock);
    Display *d = display();
    BOOL visible = d && XGetWindowAttributes(d, (Window)(uintptr_t)hwnd, &attrs) && attrs.map_state == IsViewable;
    pthread_mutex_unlock(&x_lock);
    return visible;
}
