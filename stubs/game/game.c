/* Stand-in for the PokéOne game: one X11 window that names its process through _NET_WM_PID, so
 * PrisaNix can find it, cover it while paused and close it at the cap. stubs/run.sh builds it as
 * stubs/game/PokeOne/PokeOne.exe, in a folder of its own as the real game is installed.
 * Build: gcc -o PokeOne/PokeOne.exe game.c -lX11 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(void)
{
    Display *d = XOpenDisplay(NULL);
    if (!d) {
        fprintf(stderr, "PokeOne stand-in: no X display\n");
        return 1;
    }
    int screen = DefaultScreen(d);
    Window w = XCreateSimpleWindow(d, RootWindow(d, screen), 200, 160, 800, 500, 0,
                                   BlackPixel(d, screen), 0x2E7D32);
    XStoreName(d, w, "PokeOne");
    unsigned long pid = (unsigned long)getpid();
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
                    (unsigned char *)&pid, 1);
    Atom close_atom = XInternAtom(d, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(d, w, &close_atom, 1);
    XSelectInput(d, w, ExposureMask);
    XMapWindow(d, w);

    const char *text = "PokeOne (stand-in) is running";
    for (;;) {
        XEvent e;
        XNextEvent(d, &e);
        if (e.type == Expose)
            XDrawString(d, w, DefaultGC(d, screen), 40, 60, text, (int)strlen(text));
        else if (e.type == ClientMessage && (Atom)e.xclient.data.l[0] == close_atom)
            break;
    }
    XCloseDisplay(d);
    return 0;
}
