/*
 * Stand-in for the two calls of Windows' user32 that src/NativeMethods.cs makes, FindWindow and
 * PostMessage, for mono's Windows Forms on X11. Built as libuser32.so beside the .exe.
 *
 * Each form is an outer X window that carries the caption and a first child, the client window,
 * whose id is Form.Handle. FindWindow returns that client window; PostMessage sends it the
 * ClientMessage that mono turns into a posted message for the form's WndProc.
 */
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

static int fallo;

static int ignora_error(Display *d, XErrorEvent *e)
{
    fallo = 1;
    return 0;
}

static int tiene_titulo(Display *d, Window w, const char *titulo)
{
    Atom utf8 = XInternAtom(d, "UTF8_STRING", False);
    Atom tipo;
    int formato, igual = 0;
    unsigned long n, resto;
    unsigned char *nombre = NULL;
    char *wm_name = NULL;

    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False, utf8,
                           &tipo, &formato, &n, &resto, &nombre) == Success && nombre) {
        igual = strcmp((char *)nombre, titulo) == 0;
        XFree(nombre);
        return igual;
    }
    if (XFetchName(d, w, &wm_name) && wm_name) {
        igual = strcmp(wm_name, titulo) == 0;
        XFree(wm_name);
    }
    return igual;
}

static Window primer_hijo(Display *d, Window w)
{
    Window raiz, padre, *hijos = NULL, hijo = 0;
    unsigned int n = 0;

    if (XQueryTree(d, w, &raiz, &padre, &hijos, &n) && n > 0)
        hijo = hijos[0];
    if (hijos)
        XFree(hijos);
    return hijo;
}

/* Searches the root's children and their children (a window manager adds a frame level). */
static Window busca(Display *d, Window w, const char *titulo, int nivel)
{
    Window raiz, padre, *hijos = NULL, hallada = 0;
    unsigned int n = 0, i;

    if (!XQueryTree(d, w, &raiz, &padre, &hijos, &n))
        return 0;
    for (i = 0; i < n && !hallada; i++) {
        if (tiene_titulo(d, hijos[i], titulo))
            hallada = primer_hijo(d, hijos[i]);
        else if (nivel < 1)
            hallada = busca(d, hijos[i], titulo, nivel + 1);
    }
    if (hijos)
        XFree(hijos);
    return hallada;
}

void *FindWindow(const char *clase, const char *titulo)
{
    Display *d = XOpenDisplay(NULL);
    int (*anterior)(Display *, XErrorEvent *);
    Window w;

    if (!d || !titulo)
        return NULL;
    anterior = XSetErrorHandler(ignora_error);
    w = busca(d, DefaultRootWindow(d), titulo, 0);
    XSync(d, False);
    XSetErrorHandler(anterior);
    XCloseDisplay(d);
    return (void *)w;
}

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    Display *d = XOpenDisplay(NULL);
    int (*anterior)(Display *, XErrorEvent *);
    XEvent ev;

    if (!d)
        return 0;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)hwnd;
    ev.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)hwnd;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = (long)wparam;
    ev.xclient.data.l[3] = (long)lparam;
    fallo = 0;
    anterior = XSetErrorHandler(ignora_error);
    XSendEvent(d, (Window)hwnd, False, NoEventMask, &ev);
    XSync(d, False);
    XSetErrorHandler(anterior);
    XCloseDisplay(d);
    return !fallo;
}
