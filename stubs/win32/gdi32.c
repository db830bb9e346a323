/*
 * Stand-in for the Windows gdi32.dll calls the workbench declares, so its own code runs under
 * Xvfb on Linux (built as libgdi32.so beside the exe; the exe's config maps gdi32.dll to it,
 * since Mono maps that name to libgdiplus). GetPixel reads the X screen. Under Mono an HFONT is
 * libgdiplus's font: SelectObject remembers it for its DC, and GetGlyphIndicesW answers from
 * fontconfig's character set for that font's family and style (a present character's index is
 * its own code). Objects made by the user32 stand-in are libgdiplus bitmaps, and deleting them
 * is left to DestroyIcon.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <dlfcn.h>
#include <fontconfig/fontconfig.h>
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

/* The font each DC has selected. A DC with none has its default object, answered as 1. */
#define DEFAULT_OBJECT 1
static struct { intptr_t dc, font; } selected[16];

API intptr_t SelectObject(intptr_t dc, intptr_t value) {
    if (!dc || !value) return 0;
    pthread_mutex_lock(&lock);
    int slot = -1;
    for (int i = 0; i < 16 && slot < 0; i++) if (selected[i].dc == dc) slot = i;
    intptr_t previous = slot >= 0 ? selected[slot].font : DEFAULT_OBJECT;
    for (int i = 0; i < 16 && slot < 0; i++) if (!selected[i].dc) slot = i;
    if (slot < 0) previous = 0;
    else if (value == DEFAULT_OBJECT) selected[slot].dc = 0;
    else { selected[slot].dc = dc; selected[slot].font = value; }
    pthread_mutex_unlock(&lock);
    return previous;
}

API int DeleteObject(intptr_t value) { return value != 0; }

typedef int (*GetFamily)(void *, void **);
typedef int (*GetFamilyName)(void *, uint16_t *, uint16_t);
typedef int (*GetFontStyle)(void *, int *);
typedef int (*DeleteFamily)(void *);

static void *gdiplus(const char *name) {
    static void *library;
    if (!library) library = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_GLOBAL);
    return library ? dlsym(library, name) : NULL;
}

/* The character set of the installed face that fontconfig picks for the font's family and
   style; NULL when the font can't be read. The caller destroys it. */
static FcCharSet *character_set(void *font) {
    GetFamily get_family = (GetFamily)gdiplus("GdipGetFamily");
    GetFamilyName get_name = (GetFamilyName)gdiplus("GdipGetFamilyName");
    GetFontStyle get_style = (GetFontStyle)gdiplus("GdipGetFontStyle");
    DeleteFamily delete_family = (DeleteFamily)gdiplus("GdipDeleteFontFamily");
    void *family = NULL; uint16_t name[32] = { 0 }; int style = 0;
    if (!get_family || !get_name || !get_style || !delete_family || get_family(font, &family) != 0) return NULL;
    int ok = get_name(family, name, 0) == 0 && get_style(font, &style) == 0;
    delete_family(family);
    if (!ok) return NULL;
    /* The face name as UTF-8; family names are within the Basic Multilingual Plane. */
    unsigned char utf8[32 * 3 + 1], *out = utf8;
    for (int i = 0; i < 32 && name[i]; i++) {
        uint16_t c = name[i];
        if (c < 0x80) *out++ = (unsigned char)c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 63); }
        else { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 63); *out++ = 0x80 | (c & 63); }
    }
    *out = 0;
    FcPattern *pattern = FcPatternBuild(NULL, FC_FAMILY, FcTypeString, utf8,
        FC_WEIGHT, FcTypeInteger, style & 1 ? FC_WEIGHT_BOLD : FC_WEIGHT_REGULAR,
        FC_SLANT, FcTypeInteger, style & 2 ? FC_SLANT_ITALIC : FC_SLANT_ROMAN, (char *)NULL);
    FcCharSet *result = NULL, *found;
    FcResult status;
    FcConfigSubstitute(NULL, pattern, FcMatchPattern);
    FcDefaultSubstitute(pattern);
    FcPattern *match = FcFontMatch(NULL, pattern, &status);
    if (match && FcPatternGetCharSet(match, FC_CHARSET, 0, &found) == FcResultMatch) result = FcCharSetCopy(found);
    if (match) FcPatternDestroy(match);
    FcPatternDestroy(pattern);
    return result;
}

/* Flag 1 (GGI_MARK_NONEXISTING_GLYPHS) marks a missing character 0xFFFF, else 0; GDI_ERROR when
   the DC has no font of libgdiplus's selected. */
API uint32_t GetGlyphIndicesW(intptr_t dc, const uint16_t *text, int count, uint16_t *indices, uint32_t flags) {
    pthread_mutex_lock(&lock);
    intptr_t font = 0;
    for (int i = 0; i < 16; i++) if (dc && selected[i].dc == dc) font = selected[i].font;
    FcCharSet *characters = font ? character_set((void *)font) : NULL;
    pthread_mutex_unlock(&lock);
    if (!characters) return 0xFFFFFFFFu;
    for (int i = 0; i < count; i++)
        indices[i] = FcCharSetHasChar(characters, text[i]) ? text[i] : flags & 1 ? 0xFFFF : 0;
    FcCharSetDestroy(characters);
    return (uint32_t)count;
}
