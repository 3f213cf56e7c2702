/* Stand-in for the two user32.dll calls of UpdaterForm (FindWindowEx, GetWindowThreadProcessId),
 * for Mono on X11: Mono loads this libuser32.so for "user32.dll". It lists the X server's
 * top-level windows and asks the X-Resource extension which process owns each one. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

static Display *display;

static Display *get_display(void)
{
    if (!display)
        display = XOpenDisplay(NULL);
    return display;
}

/* Only the top-level enumeration is served: parent 0, no class or title filter. Returns the
 * top-level window after previous (the first one for 0), or 0 after the last. */
uintptr_t FindWindowEx(uintptr_t parent, uintptr_t previous, const char *window_class, const char *title)
{
    Display *d = get_display();
    Window root, parent_out, *children = NULL;
    unsigned int count = 0, i;
    uintptr_t next = 0;
    (void)parent; (void)window_class; (void)title;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent_out, &children, &count))
        return 0;
    for (i = 0; i < count; i++) {
        if (previous == 0 || children[i] == previous) {
            if (previous == 0)
                next = children[0];
            else if (i + 1 < count)
                next = children[i + 1];
            break;
        }
    }
    if (children)
        XFree(children);
    return next;
}

/* Writes the id of the process that created the window (0 when unknown); returns it too, as
 * X has no thread ids. */
uintptr_t GetWindowThreadProcessId(uintptr_t window, int32_t *process_id)
{
    Display *d = get_display();
    XResClientIdSpec spec;
    XResClientIdValue *values = NULL;
    long count = 0, i;
    int32_t pid = 0;
    if (d && window) {
        spec.client = window;
        spec.mask = XRES_CLIENT_ID_PID_MASK;
        if (XResQueryClientIds(d, 1, &spec, &count, &values) == Success) {
            for (i = 0; i < count; i++) {
                if (XResGetClientPid(&values[i]) > 0)
                    pid = XResGetClientPid(&values[i]);
            }
            XResClientIdsDestroy(count, values);
        }
    }
    if (process_id)
        *process_id = pid;
    return (uintptr_t)pid;
}
