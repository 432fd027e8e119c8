/*
 * win32stub.c - a stand-in for the Windows DLLs user32, gdi32, winmm and kernel32, so that
 * Desktop Galleon Reborn runs under Mono on Linux/X11. Mono's dllmap (win32stub.config) points
 * the game's and NAudio's P/Invoke calls here. It provides only the functions they call:
 *
 *   user32:   GetDC, ReleaseDC, UpdateLayeredWindow, GetAsyncKeyState
 *   gdi32:    CreateCompatibleDC, DeleteDC, SelectObject, DeleteObject, CreateDIBSection
 *   kernel32: RtlMoveMemory
 *   winmm:    waveOutOpen, waveOutClose, waveOutPrepareHeader, waveOutUnprepareHeader,
 *             waveOutWrite, waveOutReset, waveOutPause, waveOutRestart, waveOutGetPosition,
 *             waveOutSetVolume, waveOutGetVolume
 *
 * Under Mono a form's Handle is its X11 client window, and Bitmap.GetHbitmap() returns a
 * libgdiplus GpBitmap. UpdateLayeredWindow shows the image in a child X window of the form
 * (as its background pixmap, so Mono's painting does not cover it, and mouse events pass on to
 * the form) and shapes the form's top-level window so that transparent pixels are holes.
 * X has no translucency without a compositor, so a pixel is shown when its alpha is at least
 * half, in its own colour; SourceConstantAlpha darkens the image towards black and 0 hides it.
 * The wave device takes buffers and marks them played at once: no sound leaves the machine
 * (NAudio's WaveOutEvent, never signalled, refills its buffers once per latency period).
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;

/* ---- kernel32 ---------------------------------------------------------------------------- */

void RtlMoveMemory(void *destination, const void *source, size_t length)
{
    memmove(destination, source, length);
}

/* ---- gdi32: DCs and bitmaps -------------------------------------------------------------- */

/* A DC only remembers the bitmap selected into it. A bitmap handle is either one of these DIB
 * sections (told apart by its tag) or a libgdiplus GpBitmap from Bitmap.GetHbitmap(). */
#define DC_TAG  0x57444344u
#define DIB_TAG 0x57444942u

typedef struct { uint32_t tag; void *bitmap; } DC;
typedef struct { uint32_t tag; int width, height, top_down; uint8_t *bits; } DIB;

/* What a new DC holds, as in Windows; never deleted. */
static DIB stock_bitmap = { DIB_TAG, 0, 0, 1, NULL };

typedef struct { int32_t biSize, biWidth, biHeight; uint16_t biPlanes, biBitCount; } BITMAPINFOHEADER;

/* libgdiplus, looked up at run time: the copy Mono has loaded. */
static int (*gdip_lock)(void *bitmap, const int *rect, unsigned flags, int format, void *data);
static int (*gdip_unlock)(void *bitmap, void *data);
static int (*gdip_dispose)(void *image);
static int (*gdip_width)(void *image, unsigned *width);
static int (*gdip_height)(void *image, unsigned *height);
static int (*gdip_format)(void *image, int *format);

static int load_gdiplus(void)
{
    if (!gdip_lock) {
        void *lib = dlopen("libgdiplus.so.0", RTLD_LAZY), *from = lib ? lib : RTLD_DEFAULT;
        gdip_unlock = (int (*)(void *, void *))dlsym(from, "GdipBitmapUnlockBits");
        gdip_dispose = (int (*)(void *))dlsym(from, "GdipDisposeImage");
        gdip_width = (int (*)(void *, unsigned *))dlsym(from, "GdipGetImageWidth");
        gdip_height = (int (*)(void *, unsigned *))dlsym(from, "GdipGetImageHeight");
        gdip_format = (int (*)(void *, int *))dlsym(from, "GdipGetImagePixelFormat");
        gdip_lock = (int (*)(void *, const int *, unsigned, int, void *))
            dlsym(from, "GdipBitmapLockBits");
    }
    return gdip_lock && gdip_unlock && gdip_dispose && gdip_width && gdip_height && gdip_format;
}

/* The handle itself if it is one of ours with this tag, else NULL. */
static void *tagged(void *handle, uint32_t tag)
{
    return handle && *(uint32_t *)handle == tag ? handle : NULL;
}

static void *new_dc(void)
{
    DC *dc = calloc(1, sizeof *dc);
    if (dc) { dc->tag = DC_TAG; dc->bitmap = &stock_bitmap; }
    return dc;
}

static BOOL free_dc(void *handle)
{
    DC *dc = tagged(handle, DC_TAG);
    if (!dc) return 0;
    dc->tag = 0;
    free(dc);
    return 1;
}

void *GetDC(void *window) { (void)window; return new_dc(); }
int ReleaseDC(void *window, void *dc) { (void)window; return free_dc(dc); }
void *CreateCompatibleDC(void *dc) { (void)dc; return new_dc(); }
BOOL DeleteDC(void *dc) { return free_dc(dc); }

/* Returns the bitmap selected before. */
void *SelectObject(void *handle, void *object)
{
    DC *dc = tagged(handle, DC_TAG);
    if (!dc || !object) return NULL;
    void *previous = dc->bitmap;
    dc->bitmap = object;
    return previous;
}

BOOL DeleteObject(void *object)
{
    DIB *dib = tagged(object, DIB_TAG);
    if (!object || object == &stock_bitmap) return 0;
    if (dib) {
        dib->tag = 0;
        free(dib->bits);
        free(dib);
        return 1;
    }
    return load_gdiplus() && gdip_dispose(object) == 0;
}

/* Only 32-bit uncompressed DIBs, the kind the game makes; top-down when biHeight < 0. */
void *CreateDIBSection(void *dc, const BITMAPINFOHEADER *info, unsigned usage, void **bits,
                       void *section, uint32_t offset)
{
    (void)dc; (void)usage; (void)section; (void)offset;
    if (bits) *bits = NULL;
    if (!info || info->biBitCount != 32 || info->biWidth <= 0 || info->biHeight == 0) return NULL;
    DIB *dib = calloc(1, sizeof *dib);
    if (!dib) return NULL;
    dib->width = info->biWidth;
    dib->top_down = info->biHeight < 0;
    dib->height = dib->top_down ? -info->biHeight : info->biHeight;
    dib->bits = calloc((size_t)dib->width * dib->height, 4);
    if (!dib->bits) { free(dib); return NULL; }
    dib->tag = DIB_TAG;
    if (bits) *bits = dib->bits;
    return dib;
}

/* ---- X11: our own connection, apart from Mono's ------------------------------------------- */

static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler previous_error_handler;
static XID failed_ids[16]; /* windows named by recent errors: their layers are dropped */
static int failed_count;

/* Errors on our connection (a form window already gone) are noted and otherwise ignored;
 * errors on Mono's connection go on to Mono's handler. */
static int on_x_error(Display *display, XErrorEvent *error)
{
    if (display != dpy) return previous_error_handler ? previous_error_handler(display, error) : 0;
    if (failed_count < 16) failed_ids[failed_count++] = error->resourceid;
    return 0;
}

static void process_events(void); /* below, with the layers it looks after */

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL)
        previous_error_handler = XSetErrorHandler(on_x_error);
    return dpy;
}

/* ---- user32: GetAsyncKeyState ------------------------------------------------------------ */

/* Virtual-key codes and their keysyms, besides letters, digits and F1-F12. Shift and Control
 * without a side mean either side. */
static const struct { int vk; KeySym keysyms[2]; } vk_table[] = {
    { 0x0D, { XK_Return } }, { 0x10, { XK_Shift_L, XK_Shift_R } },
    { 0x11, { XK_Control_L, XK_Control_R } }, { 0x1B, { XK_Escape } }, { 0x20, { XK_space } },
    { 0x25, { XK_Left } }, { 0x26, { XK_Up } }, { 0x27, { XK_Right } }, { 0x28, { XK_Down } },
    { 0xA0, { XK_Shift_L } }, { 0xA1, { XK_Shift_R } },
    { 0xA2, { XK_Control_L } }, { 0xA3, { XK_Control_R } },
};

static int vk_keysyms(int vk, KeySym keysyms[2])
{
    keysyms[0] = keysyms[1] = NoSymbol;
    if (vk >= 'A' && vk <= 'Z') keysyms[0] = XK_a + (vk - 'A');
    else if (vk >= '0' && vk <= '9') keysyms[0] = XK_0 + (vk - '0');
    else if (vk >= 0x70 && vk <= 0x7B) keysyms[0] = XK_F1 + (vk - 0x70);
    else for (size_t i = 0; i < sizeof vk_table / sizeof *vk_table; i++)
        if (vk_table[i].vk == vk) memcpy(keysyms, vk_table[i].keysyms, sizeof vk_table[i].keysyms);
    return keysyms[0] != NoSymbol;
}

/* Bit 15 is set while the key is down now. */
int16_t GetAsyncKeyState(int vk)
{
    KeySym keysyms[2];
    char keys[32];
    int down = 0;
    if (!vk_keysyms(vk, keysyms)) return 0;
    pthread_mutex_lock(&x_lock);
    if (display()) {
        process_events();
        XQueryKeymap(dpy, keys);
        for (int i = 0; i < 2 && keysyms[i] != NoSymbol; i++) {
            KeyCode code = XKeysymToKeycode(dpy, keysyms[i]);
            if (code && (keys[code >> 3] & (1 << (code & 7)))) down = 1;
        }
    }
    pthread_mutex_unlock(&x_lock);
    return down ? (int16_t)0x8000 : 0;
}

/* ---- user32: UpdateLayeredWindow --------------------------------------------------------- */

/* One per form window drawn: our child window showing the image, its background pixmap, the
 * image as the server has it (so only changes are sent) and the shape mask last set. */
typedef struct Layer {
    Window form, top, child;     /* Mono's client window, its top-level parent, ours */
    int client_x, client_y;      /* where the form window is in the top-level */
    int width, height, depth;
    Visual *visual;
    Pixmap pixmap;
    GC gc;
    XImage *image;
    uint32_t *row;               /* the row being converted, followed by the two masks */
    uint8_t *mask, *new_mask;    /* 1 bit a pixel, rows of (width + 7) / 8 bytes */
    int mask_set;
    int position_known, x, y, top_width, top_height; /* the top-level's geometry */
    struct Layer *next;
} Layer;

static Layer *layers;

static void free_layer_images(Layer *layer)
{
    if (layer->image) XDestroyImage(layer->image);
    if (layer->pixmap) XFreePixmap(dpy, layer->pixmap);
    free(layer->row);
    layer->image = NULL; layer->pixmap = 0; layer->row = NULL;
    layer->width = layer->height = 0;
}

/* The form's windows are gone, and our child with them: forget the layer. */
static void drop_layer(Window gone)
{
    for (Layer **link = &layers; *link; link = &(*link)->next) {
        Layer *layer = *link;
        if (layer->form == gone || layer->top == gone || layer->child == gone) {
            free_layer_images(layer);
            XFreeGC(dpy, layer->gc);
            *link = layer->next;
            free(layer);
            return;
        }
    }
}

/* Reads what the server has told us: windows destroyed or moved, requests failed. */
static void process_events(void)
{
    while (XPending(dpy)) {
        XEvent event;
        XNextEvent(dpy, &event);
        if (event.type == DestroyNotify) drop_layer(event.xdestroywindow.window);
        else if (event.type == ConfigureNotify)
            for (Layer *layer = layers; layer; layer = layer->next)
                if (layer->top == event.xconfigure.window) layer->position_known = 0;
    }
    for (int i = 0; i < failed_count; i++) drop_layer(failed_ids[i]);
    failed_count = 0;
}

static Layer *find_layer(Window form)
{
    Window root, parent, *children;
    unsigned count;
    XWindowAttributes attributes;
    for (Layer *layer = layers; layer; layer = layer->next)
        if (layer->form == form) return layer;

    if (!XQueryTree(dpy, form, &root, &parent, &children, &count)) return NULL;
    if (children) XFree(children);
    if (!XGetWindowAttributes(dpy, form, &attributes)) return NULL;
    Layer *layer = calloc(1, sizeof *layer);
    if (!layer) return NULL;
    layer->form = form;
    layer->top = parent == root ? form : parent;
    layer->client_x = parent == root ? 0 : attributes.x;
    layer->client_y = parent == root ? 0 : attributes.y;
    layer->depth = attributes.depth;
    layer->visual = attributes.visual;
    XSelectInput(dpy, form, StructureNotifyMask);
    if (layer->top != form) XSelectInput(dpy, layer->top, StructureNotifyMask);
    /* The child selects no input, so its mouse events go to the form. */
    layer->child = XCreateSimpleWindow(dpy, form, 0, 0, 1, 1, 0, 0, 0);
    XMapWindow(dpy, layer->child);
    layer->gc = XCreateGC(dpy, layer->child, 0, NULL);
    layer->next = layers;
    layers = layer;
    return layer;
}

/* A new size: a new, black pixmap and image, and the shape to be set again. */
static int resize_layer(Layer *layer, int width, int height)
{
    size_t mask_bytes = (size_t)(width + 7) / 8 * height;
    char *pixels = calloc((size_t)width * height, 4);
    free_layer_images(layer);
    layer->mask_set = 0;
    layer->row = calloc((size_t)width * 4 + 2 * mask_bytes, 1);
    if (pixels)
        layer->image = XCreateImage(dpy, layer->visual, layer->depth, ZPixmap, 0, pixels,
                                    width, height, 32, width * 4);
    if (!layer->image || !layer->row) {
        if (!layer->image) free(pixels);
        free_layer_images(layer);
        return 0;
    }
    layer->mask = (uint8_t *)(layer->row + width);
    layer->new_mask = layer->mask + mask_bytes;
    layer->width = width;
    layer->height = height;
    layer->pixmap = XCreatePixmap(dpy, layer->child, width, height, layer->depth);
    XSetForeground(dpy, layer->gc, 0);
    XFillRectangle(dpy, layer->pixmap, layer->gc, 0, 0, width, height);
    XSetWindowBackgroundPixmap(dpy, layer->child, layer->pixmap);
    XResizeWindow(dpy, layer->child, width, height);
    return 1;
}

/* Moves and sizes the top-level window as Windows would. The server is asked where the window
 * is only after it has been configured since we last looked. */
static void place_layer(Layer *layer, const int32_t *position, int width, int height)
{
    Window root, unused;
    unsigned w, h, border, depth;
    int x, y;
    if (!layer->position_known &&
        XGetGeometry(dpy, layer->top, &root, &x, &y, &w, &h, &border, &depth) &&
        XTranslateCoordinates(dpy, layer->top, root, 0, 0, &x, &y, &unused)) {
        layer->x = x; layer->y = y; layer->top_width = w; layer->top_height = h;
        layer->position_known = 1;
    }
    width += layer->client_x;
    height += layer->client_y;
    int move = position && (position[0] != layer->x || position[1] != layer->y);
    int resize = width != layer->top_width || height != layer->top_height;
    if (move) { layer->x = position[0]; layer->y = position[1]; }
    layer->top_width = width; layer->top_height = height;
    if (move || resize) XMoveResizeWindow(dpy, layer->top, layer->x, layer->y, width, height);
}

/* The source: rows of 32-bit BGRA from a DIB or a locked GpBitmap. */
typedef struct { const uint8_t *first_row; long stride; int width, height, premultiplied; } Pixels;

#define PIXEL_FORMAT_ARGB 0x0026200A
#define PIXEL_FORMAT_PARGB 0x000E200B

/* The part of the bitmap at (x, y) of at most width x height. Returns 0 for nothing to read,
 * 1 for a DIB, 2 for a GpBitmap to be unlocked afterwards. */
static int read_source(void *bitmap, int x, int y, int width, int height, Pixels *pixels,
                       uint8_t *lock_data)
{
    DIB *dib = tagged(bitmap, DIB_TAG);
    const uint8_t *top_row;
    long stride;
    int full_width, full_height, kind = 1;
    if (dib) {
        if (!dib->bits) return 0;
        full_width = dib->width;
        full_height = dib->height;
        stride = (long)dib->width * 4;
        top_row = dib->top_down ? dib->bits : dib->bits + (dib->height - 1) * stride;
        stride = dib->top_down ? stride : -stride;
        pixels->premultiplied = 1; /* as Windows expects of a DIB */
    } else {
        /* libgdiplus does not convert between ARGB and PARGB when locking, so a bitmap is read
         * in its own format when it is one of those (ImageLockModeRead = 1). lock_data is large
         * enough for either BitmapData layout libgdiplus has used. */
        unsigned w, h;
        int format;
        if (!load_gdiplus() || gdip_width(bitmap, &w) || gdip_height(bitmap, &h) ||
            gdip_format(bitmap, &format))
            return 0;
        int rect[4] = { 0, 0, (int)w, (int)h };
        pixels->premultiplied = format == PIXEL_FORMAT_PARGB;
        if (gdip_lock(bitmap, rect, 1, pixels->premultiplied ? PIXEL_FORMAT_PARGB
                                                             : PIXEL_FORMAT_ARGB, lock_data))
            return 0;
        full_width = (int)w;
        full_height = (int)h;
        stride = *(int32_t *)(lock_data + 8);
        top_row = *(uint8_t **)(lock_data + 16);
        kind = 2;
    }
    if (x >= 0 && y >= 0 && x < full_width && y < full_height) {
        pixels->first_row = top_row + y * stride + (long)x * 4;
        pixels->stride = stride;
        pixels->width = full_width - x < width ? full_width - x : width;
        pixels->height = full_height - y < height ? full_height - y : height;
    }
    return kind;
}

/* One row of the image as X pixels (0xRRGGBB) and shape bits. A pixel is shown when its alpha
 * is at least half, in its own colour times the constant alpha (that is, over black). */
static void convert_row(const uint8_t *in, int count, int width, const uint32_t *scale,
                        int per_pixel_alpha, int premultiplied, uint32_t *row, uint8_t *mask)
{
    int x;
    for (x = 0; x < count; x++) {
        const uint8_t *p = in + x * 4;
        uint32_t a = per_pixel_alpha ? p[3] : 255, colour = 0;
        if (a >= 128) {
            uint32_t k = scale[premultiplied ? a : 255];
            uint32_t b = (p[0] * k) >> 16, g = (p[1] * k) >> 16, r = (p[2] * k) >> 16;
            colour = (r > 255 ? 255 : r) << 16 | (g > 255 ? 255 : g) << 8 | (b > 255 ? 255 : b);
            mask[x >> 3] |= 1 << (x & 7);
        }
        row[x] = colour;
    }
    memset(row + x, 0, (size_t)(width - x) * 4);
}

/* Converts the whole image; the changed parts of consecutive rows go to the server together. */
static void draw_layer(Layer *layer, const Pixels *pixels, int constant, int per_pixel_alpha)
{
    int width = layer->width, height = layer->height, mask_stride = (width + 7) / 8;
    int band_top = -1, band_left = 0, band_right = 0;
    /* scale[a] turns a channel premultiplied by alpha a into its colour times constant;
     * scale[255] does that for a straight one. */
    uint32_t scale[256];
    for (int a = 1; a < 256; a++) scale[a] = ((uint32_t)constant * 65536 + a / 2) / a;
    memset(layer->new_mask, 0, (size_t)mask_stride * height);
    for (int y = 0; y <= height; y++) {
        int left = width, right = -1;
        if (y < height) {
            uint32_t *row = layer->row, *out = (uint32_t *)layer->image->data + (size_t)y * width;
            int count = y < pixels->height && constant > 0 ? pixels->width : 0;
            convert_row(count ? pixels->first_row + y * pixels->stride : NULL, count, width,
                        scale, per_pixel_alpha, pixels->premultiplied, row,
                        layer->new_mask + (size_t)y * mask_stride);
            if (memcmp(row, out, (size_t)width * 4)) {
                for (left = 0; row[left] == out[left]; left++) {}
                for (right = width - 1; row[right] == out[right]; right--) {}
                memcpy(out + left, row + left, (size_t)(right - left + 1) * 4);
            }
        }
        if (right >= 0) {
            if (band_top < 0) { band_top = y; band_left = left; band_right = right; }
            band_left = left < band_left ? left : band_left;
            band_right = right > band_right ? right : band_right;
        } else if (band_top >= 0) {
            int w = band_right - band_left + 1, h = y - band_top;
            XPutImage(dpy, layer->pixmap, layer->gc, layer->image, band_left, band_top,
                      band_left, band_top, w, h);
            XClearArea(dpy, layer->child, band_left, band_top, w, h, False);
            band_top = -1;
        }
    }
    /* The shape: set only when it changed. */
    if (!layer->mask_set || memcmp(layer->mask, layer->new_mask, (size_t)mask_stride * height)) {
        Pixmap bits = XCreateBitmapFromData(dpy, layer->child, (char *)layer->new_mask,
                                            width, height);
        XShapeCombineMask(dpy, layer->top, ShapeBounding, layer->client_x, layer->client_y,
                          bits, ShapeSet);
        XFreePixmap(dpy, bits);
        uint8_t *swap = layer->mask;
        layer->mask = layer->new_mask;
        layer->new_mask = swap;
        layer->mask_set = 1;
    }
}

typedef struct { uint8_t BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; } BLENDFUNCTION;

#define ULW_ALPHA 2
#define AC_SRC_ALPHA 1

/* The points and sizes are POINT and SIZE: two 32-bit integers. */
BOOL UpdateLayeredWindow(unsigned long window, void *screen_dc, const int32_t *destination,
                         const int32_t *size, void *source_dc, const int32_t *source,
                         uint32_t color_key, const BLENDFUNCTION *blend, uint32_t flags)
{
    (void)screen_dc; (void)color_key;
    DC *dc = tagged(source_dc, DC_TAG);
    int width = size ? size[0] : 0, height = size ? size[1] : 0;
    if (!window || !dc || width <= 0 || height <= 0) return 0;
    int use_blend = (flags & ULW_ALPHA) && blend;
    int constant = use_blend ? blend->SourceConstantAlpha : 255;
    int per_pixel_alpha = use_blend && (blend->AlphaFormat & AC_SRC_ALPHA);

    uint8_t lock_data[128] = { 0 };
    Pixels pixels = { NULL, 0, 0, 0, 0 };
    int source_kind = read_source(dc->bitmap, source ? source[0] : 0, source ? source[1] : 0,
                                  width, height, &pixels, lock_data);
    pthread_mutex_lock(&x_lock);
    Layer *layer = NULL;
    if (display()) {
        process_events();
        layer = find_layer((Window)window);
    }
    if (layer && (layer->width != width || layer->height != height) &&
        !resize_layer(layer, width, height))
        layer = NULL;
    if (layer) {
        place_layer(layer, destination, width, height);
        draw_layer(layer, &pixels, constant, per_pixel_alpha);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&x_lock);
    if (source_kind == 2) gdip_unlock(dc->bitmap, lock_data);
    return layer != NULL;
}

/* ---- winmm: a silent wave output device ---------------------------------------------------- */

typedef struct {
    uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} __attribute__((packed)) WAVEFORMATEX;

typedef struct {
    char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser;
    uint32_t dwFlags, dwLoops; void *lpNext; uintptr_t reserved;
} WAVEHDR;

typedef struct { uint32_t wType, value; } MMTIME; /* its first two fields, all that is used */

#define WAVE_TAG 0x57415645u
enum { WAVE_FORMAT_QUERY = 1, WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10, TIME_BYTES = 4 };
enum { MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7, MMSYSERR_INVALPARAM = 11,
       WAVERR_BADFORMAT = 32, WAVERR_UNPREPARED = 34 };

typedef struct { uint32_t tag, volume; uint64_t bytes_played; } WaveOut;

static uint32_t check_header(void *handle, const WAVEHDR *header, uint32_t size)
{
    if (!tagged(handle, WAVE_TAG)) return MMSYSERR_INVALHANDLE;
    return header && size >= sizeof *header ? 0 : MMSYSERR_INVALPARAM;
}

/* Any format with channels and a rate is taken. The callback (for NAudio an event handle that
 * only Mono could signal) is never used. */
uint32_t waveOutOpen(void **handle, uintptr_t device, const WAVEFORMATEX *format,
                     uintptr_t callback, uintptr_t instance, uint32_t open_flags)
{
    (void)device; (void)callback; (void)instance;
    if (!format || (!handle && !(open_flags & WAVE_FORMAT_QUERY))) return MMSYSERR_INVALPARAM;
    if (format->nChannels == 0 || format->nSamplesPerSec == 0 || format->nBlockAlign == 0)
        return WAVERR_BADFORMAT;
    if (open_flags & WAVE_FORMAT_QUERY) return 0;
    WaveOut *wave = calloc(1, sizeof *wave);
    if (!wave) return MMSYSERR_NOMEM;
    wave->tag = WAVE_TAG;
    wave->volume = 0xFFFFFFFFu;
    *handle = wave;
    return 0;
}

uint32_t waveOutClose(void *handle)
{
    WaveOut *wave = tagged(handle, WAVE_TAG);
    if (!wave) return MMSYSERR_INVALHANDLE;
    wave->tag = 0;
    free(wave);
    return 0;
}

uint32_t waveOutPrepareHeader(void *handle, WAVEHDR *header, uint32_t size)
{
    uint32_t result = check_header(handle, header, size);
    if (!result) header->dwFlags |= WHDR_PREPARED;
    return result;
}

uint32_t waveOutUnprepareHeader(void *handle, WAVEHDR *header, uint32_t size)
{
    uint32_t result = check_header(handle, header, size);
    if (!result) header->dwFlags &= ~(uint32_t)WHDR_PREPARED;
    return result;
}

/* The buffer is played, as far as anyone can tell, as soon as it is written. */
uint32_t waveOutWrite(void *handle, WAVEHDR *header, uint32_t size)
{
    uint32_t result = check_header(handle, header, size);
    if (result) return result;
    if (!(header->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    header->dwFlags = (header->dwFlags & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE;
    ((WaveOut *)handle)->bytes_played += header->dwBufferLength;
    return 0;
}

uint32_t waveOutReset(void *handle)
{
    WaveOut *wave = tagged(handle, WAVE_TAG);
    if (wave) wave->bytes_played = 0;
    return wave ? 0 : MMSYSERR_INVALHANDLE;
}

/* No buffer is ever left playing, so these have nothing to pause or restart. */
uint32_t waveOutPause(void *handle) { return tagged(handle, WAVE_TAG) ? 0 : MMSYSERR_INVALHANDLE; }
uint32_t waveOutRestart(void *handle) { return tagged(handle, WAVE_TAG) ? 0 : MMSYSERR_INVALHANDLE; }

/* Always in bytes; like Windows, it may answer in another unit than asked for (see wType). */
uint32_t waveOutGetPosition(void *handle, MMTIME *time, uint32_t size)
{
    WaveOut *wave = tagged(handle, WAVE_TAG);
    if (!wave) return MMSYSERR_INVALHANDLE;
    if (!time || size < sizeof *time) return MMSYSERR_INVALPARAM;
    time->wType = TIME_BYTES;
    time->value = (uint32_t)wave->bytes_played;
    return 0;
}

/* The volume is only remembered (low word left, high word right). */
uint32_t waveOutSetVolume(void *handle, uint32_t volume)
{
    WaveOut *wave = tagged(handle, WAVE_TAG);
    if (wave) wave->volume = volume;
    return wave ? 0 : MMSYSERR_INVALHANDLE;
}

uint32_t waveOutGetVolume(void *handle, uint32_t *volume)
{
    WaveOut *wave = tagged(handle, WAVE_TAG);
    if (!wave) return MMSYSERR_INVALHANDLE;
    if (!volume) return MMSYSERR_INVALPARAM;
    *volume = wave->volume;
    return 0;
}
