/* Stand-in for the user32.dll functions the player declares, on Xlib (+XTest, XFixes, XInput2).
   A window handle is an X window id. A window's top-level is its highest ancestor that is not a
   direct child of the root (Mono's Form.Handle sits below its frame), or the root's child itself
   for a plain X client. The low-level keyboard hook reads XInput2 raw key events; X cannot
   swallow a key, so the hook's return value changes nothing. No window manager is assumed. */
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XInput2.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned short wchar;
static pthread_mutex_t lock_x = PTHREAD_MUTEX_INITIALIZER;
static Display *D;
static Window R;
static int fixes_event;
static unsigned clipboard_sequence;
static XErrorHandler other_handler;

/* Errors on our connection (a window that is gone) are answered by return values instead. */
static int on_error(Display *d, XErrorEvent *e) { return d == D || !other_handler ? 0 : other_handler(d, e); }
static void lock(void)
{
    pthread_mutex_lock(&lock_x);
    if (!D) {
        D = XOpenDisplay(NULL);
        R = DefaultRootWindow(D);
        int error;
        if (XFixesQueryExtension(D, &fixes_event, &error))
            XFixesSelectSelectionInput(D, R, XInternAtom(D, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
    }
    XErrorHandler previous = XSetErrorHandler(on_error);
    if (previous != on_error) other_handler = previous;
}
static void unlock(void) { XSync(D, False); pthread_mutex_unlock(&lock_x); }
static Atom atom(const char *name) { return XInternAtom(D, name, False); }

static Window parent_of(Window w)
{
    Window root, parent = 0, *children = NULL;
    unsigned n;
    if (!XQueryTree(D, w, &root, &parent, &children, &n)) return 0;
    if (children) XFree(children);
    return parent;
}
static Window toplevel(Window w)
{
    Window below = 0, p;
    while (w && (p = parent_of(w)) && p != R) below = w, w = p;
    return !w || !p ? 0 : below ? below : w;
}
static unsigned char *property(Window w, Atom name, Atom *type, unsigned long *count)
{
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(D, w, name, 0, 4096, False, AnyPropertyType, type, &format, count, &after, &data) != Success || !data) return NULL;
    return data;
}
/* A window's property, else its ancestors' (Mono keeps the form's properties on its frame). */
static unsigned char *inherited(Window w, Atom name, unsigned long *count)
{
    Atom type;
    for (; w && w != R; w = parent_of(w)) {
        unsigned char *data = property(w, name, &type, count);
        if (data && *count) return data;
        if (data) XFree(data);
    }
    return NULL;
}

/* UTF-8 or Latin-1 to UTF-16 (nul-terminated, at most n units); returns the length. */
static int to_utf16(const unsigned char *s, int utf8, wchar *out, int n)
{
    int k = 0;
    while (*s && k < n - 1) {
        unsigned c = *s++;
        if (utf8 && c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        }
        if (c >= 0x10000) {
            if (k + 2 >= n) break;
            c -= 0x10000;
            out[k++] = 0xD800 | c >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        out[k++] = c;
    }
    if (n > 0) out[k] = 0;
    return k;
}
static char *to_utf8(const wchar *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) *o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000) *o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
        else *o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
    }
    *o = 0;
    return out;
}

/* Windows top-levels, top of the stacking order first. */
typedef int (*EnumProc)(Window, intptr_t);
int EnumWindows(EnumProc callback, intptr_t data)
{
    Window root, parent, *kids = NULL, *inner, *list = NULL;
    unsigned n = 0, m, count = 0;
    lock();
    if (XQueryTree(D, R, &root, &parent, &kids, &n))
        for (unsigned i = n; i-- > 0;) {
            inner = NULL;
            if (!XQueryTree(D, kids[i], &root, &parent, &inner, &m)) continue;
            list = realloc(list, (count + (m ? m : 1)) * sizeof(Window));
            if (!m) list[count++] = kids[i];
            while (m--) list[count++] = inner[m];
            if (inner) XFree(inner);
        }
    if (kids) XFree(kids);
    unlock();
    unsigned i = 0;
    while (i < count && callback(list[i], data)) i++;
    free(list);
    return 1;
}
unsigned GetWindowThreadProcessId(Window w, uint32_t *pid)
{
    unsigned long count;
    lock();
    unsigned char *data = w ? inherited(w, atom("_NET_WM_PID"), &count) : NULL;
    unsigned id = data ? (unsigned)*(unsigned long *)data : 0;
    if (data) XFree(data);
    unlock();
    if (pid) *pid = id;
    return id; /* the thread id of a process's main thread is its process id */
}
int GetClassNameW(Window w, wchar *out, int n)
{
    XClassHint hint = { 0 };
    int k = 0;
    lock();
    if (XGetClassHint(D, w, &hint)) k = to_utf16((unsigned char *)(hint.res_class && *hint.res_class ? hint.res_class : hint.res_name), 0, out, n);
    else if (n > 0) out[0] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    unlock();
    return k;
}
int GetWindowTextW(Window w, wchar *out, int n)
{
    Atom type;
    unsigned long count;
    int k = 0;
    if (n > 0) out[0] = 0;
    lock();
    unsigned char *data = property(w, XA_WM_NAME, &type, &count);
    if (data) k = to_utf16(data, type == atom("UTF8_STRING"), out, n), XFree(data);
    unlock();
    return k;
}
int SetWindowTextW(Window w, const wchar *text)
{
    static const wchar empty[1];
    char *s = to_utf8(text ? text : empty);
    XWindowAttributes a;
    lock();
    int ok = XGetWindowAttributes(D, w, &a);
    if (ok) XChangeProperty(D, w, XA_WM_NAME, atom("UTF8_STRING"), 8, PropModeReplace, (unsigned char *)s, strlen(s));
    unlock();
    free(s);
    return ok;
}
Window SetParent(Window child, Window parent)
{
    lock();
    Window old = parent_of(child);
    if (old) XReparentWindow(D, child, parent ? parent : R, 0, 0);
    unlock();
    return old;
}
int MoveWindow(Window w, int x, int y, int width, int height, int repaint)
{
    XWindowAttributes a;
    lock();
    int ok = XGetWindowAttributes(D, w, &a);
    if (ok) XMoveResizeWindow(D, w, x, y, width > 0 ? width : 1, height > 0 ? height : 1);
    unlock();
    return ok;
}
int ShowWindow(Window w, int command)
{
    XWindowAttributes a;
    lock();
    int was = XGetWindowAttributes(D, w, &a) && a.map_state != IsUnmapped;
    if (command == 0) XUnmapWindow(D, w);
    else XMapRaised(D, w);
    unlock();
    return was;
}
int IsWindow(Window w)
{
    XWindowAttributes a;
    lock();
    int ok = w && XGetWindowAttributes(D, w, &a);
    unlock();
    return ok;
}

/* Window longs (styles) kept per window and index. */
static struct { Window w; int index, value; } *longs;
static int long_count;
static int *long_slot(Window w, int index)
{
    for (int i = 0; i < long_count; i++)
        if (longs[i].w == w && longs[i].index == index) return &longs[i].value;
    longs = realloc(longs, ++long_count * sizeof *longs);
    longs[long_count - 1].w = w, longs[long_count - 1].index = index, longs[long_count - 1].value = 0;
    return &longs[long_count - 1].value;
}
int GetWindowLong(Window w, int index)
{
    lock();
    int v = *long_slot(w, index);
    unlock();
    return v;
}
int SetWindowLong(Window w, int index, int value)
{
    lock();
    int *slot = long_slot(w, index), old = *slot;
    *slot = value;
    unlock();
    return old;
}

/* Focus: with PointerRoot the keyboard goes to the window under the pointer. */
static Window focus_window(void)
{
    Window focus, root, child, w = R;
    int revert, x, y, wx, wy;
    unsigned mask;
    XGetInputFocus(D, &focus, &revert);
    if (focus != PointerRoot) return focus;
    while (XQueryPointer(D, w, &root, &child, &x, &y, &wx, &wy, &mask) && child) w = child;
    return w == R ? None : w;
}
Window GetForegroundWindow(void)
{
    lock();
    Window f = focus_window(), top = f ? toplevel(f) : 0;
    unlock();
    return top;
}
Window GetFocus(void)
{
    lock();
    Window f = focus_window();
    unlock();
    return f;
}
Window SetFocus(Window w)
{
    XWindowAttributes a;
    lock();
    Window old = focus_window();
    if (XGetWindowAttributes(D, w, &a) && a.map_state == IsViewable) XSetInputFocus(D, w, RevertToParent, CurrentTime);
    else old = 0;
    unlock();
    return old;
}
int SetForegroundWindow(Window w)
{
    XWindowAttributes a;
    lock();
    Window frame = w;
    for (Window p; frame && (p = parent_of(frame)) && p != R;) frame = p;
    int ok = frame && XGetWindowAttributes(D, w, &a) && a.map_state == IsViewable;
    if (ok) XRaiseWindow(D, frame), XSetInputFocus(D, w, RevertToPointerRoot, CurrentTime);
    unlock();
    return ok;
}
Window GetAncestor(Window w, unsigned flags)
{
    lock();
    Window result = flags == 1 ? parent_of(w) : toplevel(w); /* GA_PARENT; GA_ROOT and GA_ROOTOWNER */
    unlock();
    return result;
}
int AttachThreadInput(unsigned from, unsigned to, int attach) { return 1; }
static int has_state(Window w, const char *name, const char *other)
{
    unsigned long count;
    Atom a = atom(name), b = other ? atom(other) : 0;
    int found = 0, found_other = !other;
    unsigned char *data = inherited(w, atom("_NET_WM_STATE"), &count);
    for (unsigned long i = 0; data && i < count; i++)
        found |= ((Atom *)data)[i] == a, found_other |= ((Atom *)data)[i] == b;
    if (data) XFree(data);
    return found && found_other;
}
int IsZoomed(Window w)
{
    lock();
    int zoomed = has_state(w, "_NET_WM_STATE_MAXIMIZED_VERT", "_NET_WM_STATE_MAXIMIZED_HORZ");
    unlock();
    return zoomed;
}
int IsIconic(Window w)
{
    unsigned long count;
    lock();
    unsigned char *data = inherited(w, atom("WM_STATE"), &count);
    int iconic = (data && *(long *)data == IconicState) || has_state(w, "_NET_WM_STATE_HIDDEN", NULL);
    if (data) XFree(data);
    unlock();
    return iconic;
}
int RedrawWindow(Window w, void *rect, void *region, unsigned flags)
{
    XWindowAttributes a;
    lock();
    int ok = XGetWindowAttributes(D, w, &a);
    if (ok) XClearArea(D, w, 0, 0, 0, 0, True);
    unlock();
    return ok;
}
int PostMessage(Window w, unsigned message, intptr_t wparam, intptr_t lparam)
{
    if (message != 0x10) return 0; /* only WM_CLOSE is posted by the player */
    XEvent e = { 0 };
    lock();
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = atom("WM_PROTOCOLS");
    e.xclient.format = 32;
    e.xclient.data.l[0] = atom("WM_DELETE_WINDOW");
    e.xclient.data.l[1] = CurrentTime;
    int ok = XSendEvent(D, w, False, NoEventMask, &e);
    unlock();
    return ok;
}

/* Keys: the virtual keys the player looks at. */
static const struct { int vk; KeySym sym; } keys[] = {
    { 0xA2, XK_Control_L }, { 0xA3, XK_Control_R }, { 0x56, XK_v }, { 0x43, XK_c }, { 0x58, XK_x }, { 0xC0, XK_grave } };
#define KEY_COUNT (int)(sizeof keys / sizeof *keys)
static int vk_matches(int asked, int vk) { return asked == vk || (asked == 0x11 && (vk == 0xA2 || vk == 0xA3)); }
static int injected[256][2]; /* keys typed by keybd_event, not yet seen by the hook */

short GetAsyncKeyState(int vk)
{
    char map[32];
    int down = 0;
    lock();
    XQueryKeymap(D, map);
    for (int i = 0; i < KEY_COUNT; i++) {
        KeyCode code = vk_matches(vk, keys[i].vk) ? XKeysymToKeycode(D, keys[i].sym) : 0;
        if (code && map[code / 8] & 1 << code % 8) down = 1;
    }
    unlock();
    return down ? (short)0x8000 : 0;
}
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra)
{
    lock();
    for (int i = 0; i < KEY_COUNT; i++) {
        KeyCode code = vk_matches(vk, keys[i].vk) ? XKeysymToKeycode(D, keys[i].sym) : 0;
        if (!code) continue;
        injected[code][(flags & 2) != 0]++;
        XTestFakeKeyEvent(D, code, !(flags & 2), CurrentTime); /* KEYEVENTF_KEYUP = 2 */
        break;
    }
    unlock();
}
unsigned GetClipboardSequenceNumber(void)
{
    XEvent e;
    lock();
    XSync(D, False);
    while (XPending(D)) {
        XNextEvent(D, &e);
        if (fixes_event && e.type == fixes_event + XFixesSelectionNotify) clipboard_sequence++;
    }
    unsigned n = clipboard_sequence;
    unlock();
    return n;
}

/* WH_KEYBOARD_LL: a thread per hook reads raw key events and calls back with KBDLLHOOKSTRUCT. */
typedef intptr_t (*HookProc)(int code, intptr_t message, void *data);
typedef struct { HookProc callback; int stop, busy; pthread_t thread; } Hook;
static pthread_mutex_t lock_hooks = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t hook_idle = PTHREAD_COND_INITIALIZER;

static void *hook_thread(void *p)
{
    Hook *hook = p;
    Display *d = XOpenDisplay(NULL);
    int opcode, event, error, major = 2, minor = 2;
    unsigned char mask[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask selection = { XIAllMasterDevices, sizeof mask, mask };
    XISetMask(mask, XI_RawKeyPress);
    XISetMask(mask, XI_RawKeyRelease);
    if (d && XQueryExtension(d, "XInputExtension", &opcode, &event, &error) && XIQueryVersion(d, &major, &minor) == Success)
        XISelectEvents(d, DefaultRootWindow(d), &selection, 1), XSync(d, False);
    for (;;) {
        pthread_mutex_lock(&lock_hooks);
        int stop = hook->stop;
        pthread_mutex_unlock(&lock_hooks);
        if (stop || !d) break;
        if (!XPending(d)) {
            struct pollfd fd = { ConnectionNumber(d), POLLIN, 0 };
            poll(&fd, 1, 100);
            continue;
        }
        XEvent e;
        XNextEvent(d, &e);
        if (e.xcookie.type != GenericEvent || e.xcookie.extension != opcode || !XGetEventData(d, &e.xcookie)) continue;
        XIRawEvent *raw = e.xcookie.data;
        int code = raw->detail & 255, up = raw->evtype == XI_RawKeyRelease;
        struct { uint32_t vk, scan, flags, time; uintptr_t extra; } info = { 0, code - 8, up ? 0x80 : 0, (uint32_t)raw->time, 0 };
        XFreeEventData(d, &e.xcookie);
        KeySym sym = XkbKeycodeToKeysym(d, code, 0, 0);
        for (int i = 0; i < KEY_COUNT; i++)
            if (keys[i].sym == sym) info.vk = keys[i].vk;
        if (!info.vk) continue;
        pthread_mutex_lock(&lock_x);
        if (injected[code][up]) injected[code][up]--, info.flags |= 0x10; /* LLKHF_INJECTED */
        pthread_mutex_unlock(&lock_x);
        pthread_mutex_lock(&lock_hooks);
        stop = hook->stop;
        hook->busy = !stop;
        pthread_mutex_unlock(&lock_hooks);
        if (stop) break;
        hook->callback(0, up ? 0x101 : 0x100, &info); /* HC_ACTION, WM_KEYUP / WM_KEYDOWN */
        pthread_mutex_lock(&lock_hooks);
        hook->busy = 0;
        pthread_cond_broadcast(&hook_idle);
        pthread_mutex_unlock(&lock_hooks);
    }
    if (d) XCloseDisplay(d);
    free(hook);
    return NULL;
}
void *SetWindowsHookEx(int id, HookProc callback, void *module, unsigned thread)
{
    if (id != 13 || !callback) return NULL;
    Hook *hook = calloc(1, sizeof *hook);
    hook->callback = callback;
    if (pthread_create(&hook->thread, NULL, hook_thread, hook)) { free(hook); return NULL; }
    pthread_detach(hook->thread);
    return hook;
}
/* After this returns the callback is not called again (it may be freed by the caller). */
int UnhookWindowsHookEx(Hook *hook)
{
    if (!hook) return 0;
    pthread_mutex_lock(&lock_hooks);
    hook->stop = 1;
    while (hook->busy && !pthread_equal(hook->thread, pthread_self())) pthread_cond_wait(&hook_idle, &lock_hooks);
    pthread_mutex_unlock(&lock_hooks);
    return 1;
}
intptr_t CallNextHookEx(void *hook, int code, intptr_t message, void *data) { return 0; }

/* WinEvent hooks: a handle, no events. */
static long win_event_hooks;
void *SetWinEventHook(unsigned first, unsigned last, void *module, void *callback, unsigned process, unsigned thread, unsigned flags)
{
    return (void *)(intptr_t)__sync_add_and_fetch(&win_event_hooks, 1);
}
int UnhookWinEvent(void *hook) { return hook != NULL; }
