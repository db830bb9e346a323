/*
 * Stand-in for the Windows user32.dll calls the workbench declares, over X11, so its own code
 * runs under Xvfb on Linux (built as libuser32.so beside the exe). A window handle is an X window
 * id; top-level windows are the root's children. Titles (_NET_WM_NAME, else WM_NAME in any
 * encoding Xlib converts), owning pid (_NET_WM_PID, else the X-Resource extension), geometry, the
 * window at a point, root ancestor, iconic state and class name are read from the X server. The
 * cursor comes from XFixes as a libgdiplus bitmap, which Mono's Icon.FromHandle accepts. A hotkey
 * is an XGrabKey on the root, taken when it is registered and refused when another client holds
 * the key; a press is posted to the registering window as the ClientMessage that Mono's X11
 * driver turns into a window message.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/Xfixes.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t size, flags; intptr_t handle; int32_t x, y; } CURSORINFO;
typedef struct { int32_t is_icon, x_hotspot, y_hotspot; intptr_t mask, color; } ICONINFO;
typedef int (*VisitWindow)(intptr_t handle, intptr_t value);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int (*previous_handler)(Display *, XErrorEvent *);

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* Every call holds the lock and ignores X errors, so a stale handle reads as absent. */
static Display *enter(void) {
    pthread_mutex_lock(&lock);
    if (!display) display = XOpenDisplay(NULL);
    previous_handler = XSetErrorHandler(ignore_error);
    return display;
}

static void leave(void) {
    if (display) XSync(display, False);
    XSetErrorHandler(previous_handler);
    pthread_mutex_unlock(&lock);
}

static int attributes(Display *d, Window w, XWindowAttributes *out) {
    return d && w && XGetWindowAttributes(d, w, out);
}

static int property_card(Display *d, Window w, const char *name, unsigned long *value) {
    Atom type; int format; unsigned long count, after; unsigned char *data = NULL;
    int found = XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 1, False, AnyPropertyType,
                                   &type, &format, &count, &after, &data) == Success && data && count == 1 && format == 32;
    if (found) *value = *(unsigned long *)data;
    if (data) XFree(data);
    return found;
}

static int iconic(Display *d, Window w) {
    unsigned long state;
    return property_card(d, w, "WM_STATE", &state) && state == IconicState;
}

static int visible(Display *d, Window w) {
    XWindowAttributes a;
    return attributes(d, w, &a) && (a.map_state == IsViewable || iconic(d, w));
}

static Window parent_of(Display *d, Window w) {
    Window root, parent = 0, *children = NULL; unsigned int count;
    if (!XQueryTree(d, w, &root, &parent, &children, &count)) return 0;
    if (children) XFree(children);
    return parent;
}

static int process_of(Display *d, Window w) {
    unsigned long pid;
    if (property_card(d, w, "_NET_WM_PID", &pid)) return (int)pid;
    int event, error;
    if (!XResQueryExtension(d, &event, &error)) return 0;
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    long count = 0; XResClientIdValue *values = NULL; int result = 0;
    if (XResQueryClientIds(d, 1, &spec, &count, &values) == Success) {
        for (long i = 0; i < count; i++)
            if (XResGetClientIdType(&values[i]) == XRES_CLIENT_ID_PID) result = XResGetClientPid(&values[i]);
        XResClientIdsDestroy(count, values);
    }
    return result;
}

/* Copies UTF-8 into a NUL-terminated UTF-16 buffer of limit units; returns the units written. */
static int to_utf16(const unsigned char *text, uint16_t *out, int limit) {
    int n = 0;
    if (limit <= 0) return 0;
    while (*text && n < limit - 1) {
        uint32_t c = *text++;
        if (c >= 0xF0) { c = (c & 7) << 18; for (int k = 12; k >= 0 && *text; k -= 6) c |= (*text++ & 63) << k; }
        else if (c >= 0xE0) { c = (c & 15) << 12; for (int k = 6; k >= 0 && *text; k -= 6) c |= (*text++ & 63) << k; }
        else if (c >= 0xC0) { c = (c & 31) << 6; if (*text) c |= *text++ & 63; }
        if (c >= 0x10000) {
            if (n + 2 > limit - 1) break;
            c -= 0x10000; out[n++] = 0xD800 | (c >> 10); out[n++] = 0xDC00 | (c & 0x3FF);
        } else out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}

API int EnumWindows(VisitWindow visit, intptr_t value) {
    Display *d = enter();
    Window root, parent, *children = NULL; unsigned int count = 0;
    int ok = d && XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count);
    leave();
    if (!ok) return 0;
    /* Topmost first, as Windows enumerates; the lock is not held while managed code runs. */
    for (unsigned int i = count; i-- > 0;)
        if (!visit((intptr_t)children[i], value)) break;
    if (children) XFree(children);
    return 1;
}

API int IsWindowVisible(intptr_t handle) {
    Display *d = enter();
    int result = d && visible(d, (Window)handle);
    leave();
    return result;
}

API int IsIconic(intptr_t handle) {
    Display *d = enter();
    int result = d && iconic(d, (Window)handle);
    leave();
    return result;
}

API int GetWindowText(intptr_t handle, uint16_t *title, int limit) {
    Display *d = enter();
    int length = 0;
    if (limit > 0) title[0] = 0;
    if (d) {
        Atom type; int format; unsigned long count, after; unsigned char *data = NULL;
        if (XGetWindowProperty(d, (Window)handle, XInternAtom(d, "_NET_WM_NAME", False), 0, 4096, False,
                               XInternAtom(d, "UTF8_STRING", False), &type, &format, &count, &after, &data) == Success && data && count)
            length = to_utf16(data, title, limit);
        else {
            /* WM_NAME may be STRING (Latin-1) or COMPOUND_TEXT: Xlib converts either to UTF-8. */
            XTextProperty name; char **list = NULL; int lines = 0;
            if (XGetWMName(d, (Window)handle, &name)) {
                if (Xutf8TextPropertyToTextList(d, &name, &list, &lines) >= Success && lines > 0 && list)
                    length = to_utf16((unsigned char *)list[0], title, limit);
                if (list) XFreeStringList(list);
                XFree(name.value);
            }
        }
        if (data) XFree(data);
    }
    leave();
    return length;
}

API int GetClassName(intptr_t handle, uint16_t *name, int limit) {
    Display *d = enter();
    int length = 0;
    XClassHint hint = { NULL, NULL };
    if (limit > 0) name[0] = 0;
    if (d && XGetClassHint(d, (Window)handle, &hint)) {
        length = to_utf16((unsigned char *)(hint.res_class ? hint.res_class : ""), name, limit);
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
    }
    leave();
    return length;
}

API uint32_t GetWindowThreadProcessId(intptr_t handle, int32_t *pid) {
    Display *d = enter();
    XWindowAttributes a;
    int exists = attributes(d, (Window)handle, &a);
    *pid = exists ? process_of(d, (Window)handle) : 0;
    leave();
    /* There are no threads to name; a live window answers its own id. */
    return exists ? (uint32_t)handle : 0;
}

API intptr_t GetDesktopWindow(void) {
    Display *d = enter();
    intptr_t root = d ? (intptr_t)DefaultRootWindow(d) : 0;
    leave();
    return root;
}

API intptr_t GetShellWindow(void) { return 0; }

/* The topmost top-level window containing the point. */
API intptr_t WindowFromPoint(POINT point) {
    Display *d = enter();
    Window child = 0; int x, y;
    if (d) XTranslateCoordinates(d, DefaultRootWindow(d), DefaultRootWindow(d), point.x, point.y, &x, &y, &child);
    leave();
    return (intptr_t)child;
}

/* Every flag climbs to the top-level window, the root's child. */
API intptr_t GetAncestor(intptr_t handle, uint32_t flags) {
    (void)flags;
    Display *d = enter();
    Window w = (Window)handle, root = d ? DefaultRootWindow(d) : 0, parent;
    while (d && w && w != root && (parent = parent_of(d, w)) && parent != root) w = parent;
    leave();
    return (intptr_t)w;
}

API int ShowWindowAsync(intptr_t handle, int command) {
    Display *d = enter();
    int ok = d != NULL;
    if (ok && command == 9) {
        XMapRaised(d, (Window)handle);
        unsigned long normal[2] = { NormalState, None };
        Atom state = XInternAtom(d, "WM_STATE", False);
        XChangeProperty(d, (Window)handle, state, state, 32, PropModeReplace, (unsigned char *)normal, 2);
    }
    leave();
    return ok;
}

API int GetWindowRect(intptr_t handle, RECT *rect) {
    Display *d = enter();
    XWindowAttributes a; Window child; int x = 0, y = 0;
    int ok = attributes(d, (Window)handle, &a) &&
             XTranslateCoordinates(d, (Window)handle, DefaultRootWindow(d), 0, 0, &x, &y, &child);
    if (ok) { rect->left = x - a.border_width; rect->top = y - a.border_width; rect->right = x + a.width + a.border_width; rect->bottom = y + a.height + a.border_width; }
    leave();
    return ok;
}

API int GetClientRect(intptr_t handle, RECT *rect) {
    Display *d = enter();
    XWindowAttributes a;
    int ok = attributes(d, (Window)handle, &a);
    if (ok) { rect->left = rect->top = 0; rect->right = a.width; rect->bottom = a.height; }
    leave();
    return ok;
}

API int ClientToScreen(intptr_t handle, POINT *point) {
    Display *d = enter();
    Window child; int x, y;
    int ok = d && XTranslateCoordinates(d, (Window)handle, DefaultRootWindow(d), point->x, point->y, &x, &y, &child);
    if (ok) { point->x = x; point->y = y; }
    leave();
    return ok;
}

API intptr_t GetDC(intptr_t handle) { return handle ? handle : 1; }

API int ReleaseDC(intptr_t handle, intptr_t dc) { (void)handle; return dc != 0; }

/* ---- cursor --------------------------------------------------------------------------------- */

API int GetCursorInfo(CURSORINFO *info) {
    Display *d = enter();
    int event, error, ok = 0;
    if (d && XFixesQueryExtension(d, &event, &error)) {
        XFixesCursorImage *image = XFixesGetCursorImage(d);
        if (image) {
            info->flags = 1;
            info->handle = (intptr_t)image->cursor_serial + 1;
            info->x = image->x;
            info->y = image->y;
            XFree(image);
            ok = 1;
        }
    }
    leave();
    return ok;
}

typedef int (*CreateBitmap)(int, int, int, int, void *, void **);
typedef int (*SetPixel)(void *, int, int, uint32_t);
typedef int (*DisposeImage)(void *);

static void *gdiplus(const char *name) {
    static void *library;
    if (!library) library = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_GLOBAL);
    return library ? dlsym(library, name) : NULL;
}

/* Hotspots of the bitmaps CopyIcon made, looked up by GetIconInfo. */
static struct { void *bitmap; int x, y; } icons[64];

/* Copies the current cursor image (the handle is not read: XFixes shows the current one). */
API intptr_t CopyIcon(intptr_t handle) {
    (void)handle;
    CreateBitmap create = (CreateBitmap)gdiplus("GdipCreateBitmapFromScan0");
    SetPixel set = (SetPixel)gdiplus("GdipBitmapSetPixel");
    if (!create || !set) return 0;
    Display *d = enter();
    int event, error; void *bitmap = NULL; int hx = 0, hy = 0;
    XFixesCursorImage *image = d && XFixesQueryExtension(d, &event, &error) ? XFixesGetCursorImage(d) : NULL;
    if (image && create(image->width, image->height, 0, 0x26200A, NULL, &bitmap) == 0) {
        for (int y = 0; y < image->height; y++)
            for (int x = 0; x < image->width; x++) set(bitmap, x, y, (uint32_t)image->pixels[y * image->width + x]);
        hx = image->xhot; hy = image->yhot;
    }
    if (image) XFree(image);
    if (bitmap)
        for (int i = 0; i < 64; i++)
            if (!icons[i].bitmap) { icons[i].bitmap = bitmap; icons[i].x = hx; icons[i].y = hy; break; }
    leave();
    return (intptr_t)bitmap;
}

API int GetIconInfo(intptr_t icon, ICONINFO *info) {
    memset(info, 0, sizeof *info);
    for (int i = 0; i < 64; i++)
        if (icon && icons[i].bitmap == (void *)icon) { info->x_hotspot = icons[i].x; info->y_hotspot = icons[i].y; return 1; }
    return 0;
}

API int DestroyIcon(intptr_t icon) {
    DisposeImage dispose = (DisposeImage)gdiplus("GdipDisposeImage");
    for (int i = 0; i < 64; i++)
        if (icon && icons[i].bitmap == (void *)icon) { icons[i].bitmap = NULL; if (dispose) dispose((void *)icon); return 1; }
    return 0;
}

/* ---- hotkeys -------------------------------------------------------------------------------- */

#define HOTKEYS 16
static struct { Window window; int id; unsigned modifiers; KeyCode key; int used; } hotkeys[HOTKEYS];
static Display *grabber;
static pthread_t listener;
static int refused;

static unsigned x_modifiers(uint32_t modifiers) {
    return (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0) | (modifiers & 8 ? Mod4Mask : 0);
}

static KeySym x_key(uint32_t key) {
    if (key >= 0x70 && key <= 0x87) return XK_F1 + (key - 0x70);
    if ((key >= '0' && key <= '9') || (key >= 'A' && key <= 'Z')) return (KeySym)(key >= 'A' ? key + 32 : key);
    return NoSymbol;
}

/* Another client's grab of the same key answers BadAccess. */
static int note_refusal(Display *d, XErrorEvent *e) { (void)d; if (e->error_code == BadAccess) refused = 1; return 0; }

/* Grabs with and without Caps Lock and Num Lock, which X counts as modifiers; returns 0 when
   another client holds the key, after releasing what was grabbed. Called under the lock. */
static int grab(Display *d, KeyCode key, unsigned modifiers, int on) {
    unsigned extra[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    int (*previous)(Display *, XErrorEvent *) = XSetErrorHandler(note_refusal);
    refused = 0;
    for (int i = 0; i < 4; i++) {
        if (on) XGrabKey(d, key, modifiers | extra[i], DefaultRootWindow(d), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(d, key, modifiers | extra[i], DefaultRootWindow(d));
    }
    XSync(d, False);
    if (on && refused) {
        for (int i = 0; i < 4; i++) XUngrabKey(d, key, modifiers | extra[i], DefaultRootWindow(d));
        XSync(d, False);
    }
    XSetErrorHandler(previous);
    return !(on && refused);
}

static void *listen_keys(void *unused) {
    (void)unused;
    Atom post = XInternAtom(grabber, "_SWF_PostMessageAtom", False);
    struct pollfd wait = { ConnectionNumber(grabber), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&lock);
        while (XPending(grabber)) {
            XEvent event;
            XNextEvent(grabber, &event);
            if (event.type != KeyPress) continue;
            unsigned state = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < HOTKEYS; i++) {
                if (!hotkeys[i].used || hotkeys[i].key != event.xkey.keycode || hotkeys[i].modifiers != state) continue;
                XEvent message = { 0 };
                message.xclient.type = ClientMessage;
                message.xclient.window = hotkeys[i].window;
                message.xclient.message_type = post;
                message.xclient.format = 32;
                message.xclient.data.l[0] = (long)hotkeys[i].window;
                message.xclient.data.l[1] = 0x0312; /* WM_HOTKEY */
                message.xclient.data.l[2] = hotkeys[i].id;
                XSendEvent(grabber, hotkeys[i].window, False, NoEventMask, &message);
                XFlush(grabber);
            }
        }
        pthread_mutex_unlock(&lock);
        poll(&wait, 1, 50);
    }
    return NULL;
}

API int RegisterHotKey(intptr_t window, int id, uint32_t modifiers, uint32_t key) {
    pthread_mutex_lock(&lock);
    int ok = 0;
    if (!grabber && (grabber = XOpenDisplay(NULL)) && pthread_create(&listener, NULL, listen_keys, NULL) != 0) {
        XCloseDisplay(grabber);
        grabber = NULL;
    }
    KeySym symbol = x_key(key);
    KeyCode code = grabber && symbol != NoSymbol ? XKeysymToKeycode(grabber, symbol) : 0;
    for (int i = 0; code && i < HOTKEYS; i++)
        if (!hotkeys[i].used) {
            if (!grab(grabber, code, x_modifiers(modifiers), 1)) break;
            hotkeys[i].window = (Window)window; hotkeys[i].id = id; hotkeys[i].key = code;
            hotkeys[i].modifiers = x_modifiers(modifiers); hotkeys[i].used = 1;
            ok = 1;
            break;
        }
    pthread_mutex_unlock(&lock);
    return ok;
}

API int UnregisterHotKey(intptr_t window, int id) {
    pthread_mutex_lock(&lock);
    int ok = 0;
    for (int i = 0; i < HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].window == (Window)window && hotkeys[i].id == id) {
            hotkeys[i].used = 0;
            /* The keys stay grabbed while another registration of this process uses them. */
            int shared = 0;
            for (int j = 0; j < HOTKEYS; j++)
                shared |= hotkeys[j].used && hotkeys[j].key == hotkeys[i].key && hotkeys[j].modifiers == hotkeys[i].modifiers;
            if (!shared) grab(grabber, hotkeys[i].key, hotkeys[i].modifiers, 0);
            ok = 1;
        }
    pthread_mutex_unlock(&lock);
    return ok;
}
