/*
 * Stand-in for the Windows gdi32.dll calls the workbench declares, so its own code runs under
 * Xvfb on Linux (built as libgdi32.so beside the exe; the exe's config maps gdi32.dll to it,
 * since Mono maps that name to libgdiplus). GetPixel reads the X screen. A font's glyph map is
 * not read here: every character counts as present. Objects made by the user32 stand-in are
 * libgdiplus bitmaps, and deleting them is left to DestroyIcon.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>

#define API __attribute__((visibility("default")))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* 0x00BBGGRR for the screen pixel, 0xFFFFFFFF (CLR_INVALID) off the screen. */
API uint32_t GetPixel(intptr_t dc, int x, int y) {
    (void)dc;
    uint32_t result = 0xFFFFFFFFu;
    pthread_mutex_lock(&lock);
    if (!display) display = XOpenDisplay(NULL);
    if (display && x >= 0 && y >= 0 && x < DisplayWidth(display, DefaultScreen(display)) && y < DisplayHeight(display, DefaultScreen(display))) {
        int (*previous)(Display *, XErrorEvent *) = XSetErrorHandler(ignore_error);
        XImage *image = XGetImage(display, DefaultRootWindow(display), x, y, 1, 1, AllPlanes, ZPixmap);
        if (image) {
            unsigned long rgb = XGetPixel(image, 0, 0);
            result = (uint32_t)((rgb >> 16 & 255) | (rgb & 0xFF00) | (rgb & 255) << 16);
            XDestroyImage(image);
        }
        XSetErrorHandler(previous);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

API intptr_t SelectObject(intptr_t dc, intptr_t value) { return dc && value ? 1 : 0; }

API int DeleteObject(intptr_t value) { return value != 0; }

API uint32_t GetGlyphIndicesW(intptr_t dc, const uint16_t *text, int count, uint16_t *indices, uint32_t flags) {
    (void)dc; (void)flags;
    for (int i = 0; i < count; i++) indices[i] = text[i];
    return (uint32_t)count;
}
