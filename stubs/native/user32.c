/* Stands in for Windows' user32 (CreateWindowExW, DestroyWindow, GetAsyncKeyState) on X11:
   windows are X11 windows, key states come from the X keyboard. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <stdint.h>

static Display *win_dpy, *key_dpy; /* one connection per caller thread */

/* A child window of the given parent XID (the root when none), mapped and dark blue. */
uintptr_t CreateWindowExW(unsigned ex, const void *cls, const void *name, unsigned style, int x, int y,
                          int w, int h, uintptr_t parent, void *menu, void *inst, void *param)
{
    (void)ex; (void)cls; (void)name; (void)style; (void)menu; (void)inst; (void)param;
    if (!win_dpy && !(win_dpy = XOpenDisplay(NULL))) return 0;
    Window p = parent ? (Window)parent : DefaultRootWindow(win_dpy);
    Window wnd = XCreateSimpleWindow(win_dpy, p, x, y, w > 0 ? w : 1, h > 0 ? h : 1, 0, 0, 0x101840);
    XMapWindow(win_dpy, wnd);
    XSync(win_dpy, False); /* the XID must exist before another connection reparents it */
    return wnd;
}

int DestroyWindow(uintptr_t hwnd)
{
    if (!win_dpy || !hwnd) return 0;
    XDestroyWindow(win_dpy, (Window)hwnd);
    XSync(win_dpy, False);
    return 1;
}

static int down(const char *keys, KeySym s)
{
    KeyCode k = XKeysymToKeycode(key_dpy, s);
    return k && (keys[k / 8] & (1 << (k % 8)));
}

/* 0x8000 while the key is down; only VK_CONTROL, VK_MENU and VK_END are known. */
short GetAsyncKeyState(int vk)
{
    if (!key_dpy && !(key_dpy = XOpenDisplay(NULL))) return 0;
    char keys[32];
    XQueryKeymap(key_dpy, keys);
    int d = vk == 0x11 ? down(keys, XK_Control_L) || down(keys, XK_Control_R)
          : vk == 0x12 ? down(keys, XK_Alt_L) || down(keys, XK_Alt_R)
          : vk == 0x23 ? down(keys, XK_End) : 0;
    return d ? (short)0x8000 : 0;
}
