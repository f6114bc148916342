/*
 * Stand-in for user32's GetForegroundWindow, which TestMessageFilter calls for every key press:
 * under X11 it is the window that has the input focus, which is what Mono's Form.Handle is when
 * that form has it. Built as libuser32.so beside Voltaic.exe, where Mono looks for
 * DllImport("user32.dll").
 */
#include <X11/Xlib.h>

void *GetForegroundWindow(void)
{
    static Display *display;
    Window focus = 0;
    int revert;
    if (!display)
        display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    XGetInputFocus(display, &focus, &revert);
    return (void *)focus;
}
