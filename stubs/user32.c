/*
 * Stand-in for user32's GetForegroundWindow, which TestMessageFilter calls for every key press.
 * Under X11 the foreground window is the top-level window that holds the input focus. Mono draws
 * a form as a top-level X window whose one child is the form's client window, and that child is
 * what Mono hands out as Form.Handle; so this returns the first child of the focused top-level
 * window. Built as libuser32.so beside Voltaic.exe, where Mono looks for DllImport("user32.dll").
 */
#include <X11/Xlib.h>

void *GetForegroundWindow(void)
{
    static Display *display;
    Window focus = 0, root, parent, *children = NULL, result = 0;
    unsigned count = 0;
    int revert;
    if (!display)
        display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    XGetInputFocus(display, &focus, &revert);
    while (focus > PointerRoot && XQueryTree(display, focus, &root, &parent, &children, &count)) {
        if (parent == root) {
            result = count > 0 ? children[0] : focus;
            XFree(children);
            break;
        }
        if (children)
            XFree(children);
        focus = parent;
    }
    return (void *)result;
}
