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
 * (as its background pixmap, so Mono's painting does not cover it and mouse events pass on to
 * the form) and shapes the form's top-level window so that transparent pixels are holes.
 * X has no translucency without a compositor, so a pixel is shown when its alpha is at least
 * half, in its own (un-premultiplied) colour; SourceConstantAlpha darkens the image towards
 * black and 0 hides it. The wave device accepts buffers and marks them played at once: no
 * sound leaves the machine (NAudio's WaveOutEvent paces itself by its latency timeout).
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
#define DC_TAG  0x57444344u /* "DCDW" */
#define DIB_TAG 0x57444942u /* "BIDW" */

typedef struct { uint32_t tag; void *bitmap; } DC;
typedef struct { uint32_t tag; int width, height, top_down; uint8_t *bits; } DIB;

/* What a new memory DC holds, as in Windows (never deleted). */
static DIB stock_bitmap = { DIB_TAG, 0, 0, 1, NULL };

typedef struct { int32_t biSize, biWidth, biHeight; uint16_t biPlanes, biBitCount; } BITMAPINFOHEADER;

/* libgdiplus, looked up at run time in the copy Mono has already loaded. */
static int (*gdip_lock)(void *bitmap, const int *rect, unsigned flags, int format, void *data);
static int (*gdip_unlock)(void *bitmap, void *data);
static int (*gdip_dispose)(void *image);
static int (*gdip_width)(void *image, unsigned *width);
static int (*gdip_height)(void *image, unsigned *height);
static int (*gdip_format)(void *image, int *format);

static int load_gdiplus(void)
{
    if (gdip_lock == NULL) {
        void *lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
        void *from = lib ? lib : RTLD_DEFAULT;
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

static DC *as_dc(void *handle)
{
    return handle && ((DC *)handle)->tag == DC_TAG ? (DC *)handle : NULL;
}

static DIB *as_dib(void *handle)
{
    return handle && ((DIB *)handle)->tag == DIB_TAG ? (DIB *)handle : NULL;
}

static void *new_dc(void)
{
    DC *dc = calloc(1, sizeof *dc);
    if (dc) { dc->tag = DC_TAG; dc->bitmap = &stock_bitmap; }
    return dc;
}

static BOOL free_dc(void *handle)
{
    DC *dc = as_dc(handle);
    if (!dc) return 0;
    dc->tag = 0;
    free(dc);
    return 1;
}

void *GetDC(void *window) { (void)window; return new_dc(); }
int ReleaseDC(void *window, void *dc) { (void)window; return free_dc(dc); }
void *CreateCompatibleDC(void *dc) { (void)dc; return new_dc(); }
BOOL DeleteDC(void *dc) { return free_dc(dc); }

void *SelectObject(void *handle, void *object)
{
    DC *dc = as_dc(handle);
    if (!dc || !object) return NULL;
    void *previous = dc->bitmap;
    dc->bitmap = object;
    return previous;
}

BOOL DeleteObject(void *object)
{
    DIB *dib = as_dib(object);
    if (object == NULL || object == &stock_bitmap) return 0;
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

/* ---- X11: our own connection --------------------------------------------------------------- */

static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler previous_error_handler;
static XID failed_ids[16]; /* windows named by recent errors; their layers are dropped */
static int failed_count;

/* Errors on our connection (usually a form window that is already gone) are ignored; errors on
 * Mono's connection go to Mono's handler. */
static int on_x_error(Display *display, XErrorEvent *error)
{
    if (display != dpy) return previous_error_handler ? previous_error_handler(display, error) : 0;
    if (failed_count < 16) failed_ids[failed_count++] = error->resourceid;
    return 0;
}

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL)
        previous_error_handler = XSetErrorHandler(on_x_error);
    return dpy;
}

/* ---- user32: GetAsyncKeyState ------------------------------------------------------------ */

/* The keysyms for a virtual-key code; Shift, Control and Alt without a side mean either. */
static int vk_keysyms(int vk, KeySym keysyms[2])
{
    keysyms[1] = NoSymbol;
    if (vk >= 'A' && vk <= 'Z') keysyms[0] = XK_a + (vk - 'A');
    else if (vk >= '0' && vk <= '9') keysyms[0] = XK_0 + (vk - '0');
    else if (vk >= 0x70 && vk <= 0x7B) keysyms[0] = XK_F1 + (vk - 0x70);
    else if (vk >= 0x21 && vk <= 0x28) {
        static const KeySym nav[] = { XK_Prior, XK_Next, XK_End, XK_Home,
                                      XK_Left, XK_Up, XK_Right, XK_Down };
        keysyms[0] = nav[vk - 0x21];
    } else switch (vk) {
    case 0x08: keysyms[0] = XK_BackSpace; break;
    case 0x09: keysyms[0] = XK_Tab; break;
    case 0x0D: keysyms[0] = XK_Return; break;
    case 0x10: keysyms[0] = XK_Shift_L; keysyms[1] = XK_Shift_R; break;
    case 0x11: keysyms[0] = XK_Control_L; keysyms[1] = XK_Control_R; break;
    case 0x12: keysyms[0] = XK_Alt_L; keysyms[1] = XK_Alt_R; break;
    case 0x1B: keysyms[0] = XK_Escape; break;
    case 0x20: keysyms[0] = XK_space; break;
    case 0x2D: keysyms[0] = XK_Insert; break;
    case 0x2E: keysyms[0] = XK_Delete; break;
    case 0xA0: keysyms[0] = XK_Shift_L; break;
    case 0xA1: keysyms[0] = XK_Shift_R; break;
    case 0xA2: keysyms[0] = XK_Control_L; break;
    case 0xA3: keysyms[0] = XK_Control_R; break;
    case 0xA4: keysyms[0] = XK_Alt_L; break;
    case 0xA5: keysyms[0] = XK_Alt_R; break;
    default: return 0;
    }
    return 1;
}

/* Bit 15 set while the key is down now. */
int16_t GetAsyncKeyState(int vk)
{
    KeySym keysyms[2];
    char keys[32];
    int down = 0;
    if (!vk_keysyms(vk, keysyms)) return 0;
    pthread_mutex_lock(&x_lock);
    if (display()) {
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

/* One per form window that has been drawn: our child window showing the image, its pixmap, the
 * image last uploaded (to send only what changed) and the shape mask last set. */
typedef struct Layer {
    Window form, top, child;     /* Mono's client window, its top-level parent, ours */
    int client_x, client_y;      /* the form window inside the top-level */
    int width, height, depth;
    Visual *visual;
    Pixmap pixmap;
    GC gc;
    XImage *image;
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
    free(layer->mask);
    free(layer->new_mask);
    layer->image = NULL; layer->pixmap = 0; layer->mask = layer->new_mask = NULL;
}

/* The form's windows are gone (they take our child with them): forget the layer. */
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

/* Reads what the server has told us: destroyed and moved windows, failed requests. */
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
    /* No input selected, so the form gets the child's mouse events. */
    layer->child = XCreateSimpleWindow(dpy, form, 0, 0, 1, 1, 0, 0, 0);
    XMapWindow(dpy, layer->child);
    layer->gc = XCreateGC(dpy, layer->child, 0, NULL);
    layer->next = layers;
    layers = layer;
    return layer;
}

/* A new size: a new pixmap and image, everything to be sent and the shape to be set again. */
static int resize_layer(Layer *layer, int width, int height)
{
    size_t mask_bytes = (size_t)(width + 7) / 8 * height;
    char *pixels = calloc((size_t)width * height, 4);
    free_layer_images(layer);
    layer->width = width; layer->height = height; layer->mask_set = 0;
    layer->mask = calloc(mask_bytes, 1);
    layer->new_mask = calloc(mask_bytes, 1);
    if (pixels)
        layer->image = XCreateImage(dpy, layer->visual, layer->depth,
                                    ZPixmap, 0, pixels, width, height, 32, width * 4);
    if (!layer->image || !layer->mask || !layer->new_mask) {
        if (!layer->image) free(pixels);
        free_layer_images(layer);
        layer->width = layer->height = 0;
        return 0;
    }
    layer->pixmap = XCreatePixmap(dpy, layer->child, width, height, layer->depth);
    XPutImage(dpy, layer->pixmap, layer->gc, layer->image, 0, 0, 0, 0, width, height);
    XSetWindowBackgroundPixmap(dpy, layer->child, layer->pixmap);
    XResizeWindow(dpy, layer->child, width, height);
    return 1;
}

/* Moves and sizes the top-level window as Windows would, asking the server only after the
 * window has been configured since we last looked. */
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
    if (move && resize) XMoveResizeWindow(dpy, layer->top, layer->x, layer->y, width, height);
    else if (move) XMoveWindow(dpy, layer->top, layer->x, layer->y);
    else if (resize) XResizeWindow(dpy, layer->top, width, height);
}

/* The source pixels: rows of 32-bit BGRA from a DIB or a locked GpBitmap. */
typedef struct { const uint8_t *first_row; long stride; int width, height, premultiplied; } Pixels;

#define PIXEL_FORMAT_ARGB 0x0026200A
#define PIXEL_FORMAT_PARGB 0x000E200B

static int read_source(void *bitmap, int x, int y, int width, int height, Pixels *pixels,
                       uint8_t *lock_data)
{
    DIB *dib = as_dib(bitmap);
    if (dib) {
        if (!dib->bits || x < 0 || y < 0 || x >= dib->width || y >= dib->height) return 0;
        long stride = (long)dib->width * 4;
        int row = dib->top_down ? y : dib->height - 1 - y;
        pixels->first_row = dib->bits + row * stride + (long)x * 4;
        pixels->stride = dib->top_down ? stride : -stride;
        pixels->width = dib->width - x < width ? dib->width - x : width;
        pixels->height = dib->height - y < height ? dib->height - y : height;
        pixels->premultiplied = 1; /* as Windows expects of a DIB */
        return 1;
    }
    unsigned bitmap_width, bitmap_height;
    int format;
    if (!load_gdiplus() || gdip_width(bitmap, &bitmap_width) ||
        gdip_height(bitmap, &bitmap_height) || gdip_format(bitmap, &format))
        return 0;
    if (x < 0 || y < 0 || x >= (int)bitmap_width || y >= (int)bitmap_height) return 0;
    int rect[4] = { x, y, (int)bitmap_width - x < width ? (int)bitmap_width - x : width,
                    (int)bitmap_height - y < height ? (int)bitmap_height - y : height };
    /* libgdiplus hands out its pixels unconverted between ARGB and PARGB, so a bitmap is read in
     * its own format when it is one of those (ImageLockModeRead). lock_data is large enough for
     * either BitmapData layout libgdiplus has used. */
    pixels->premultiplied = format == PIXEL_FORMAT_PARGB;
    if (gdip_lock(bitmap, rect, 1, pixels->premultiplied ? PIXEL_FORMAT_PARGB : PIXEL_FORMAT_ARGB,
                  lock_data))
        return 0;
    pixels->width = (int)*(uint32_t *)lock_data;
    pixels->height = (int)*(uint32_t *)(lock_data + 4);
    pixels->stride = *(int32_t *)(lock_data + 8);
    pixels->first_row = *(uint8_t **)(lock_data + 16);
    return 2;
}

typedef struct { uint8_t BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; } BLENDFUNCTION;

#define ULW_ALPHA 2
#define AC_SRC_ALPHA 1

BOOL UpdateLayeredWindow(unsigned long window, void *screen_dc, const int32_t *destination,
                         const int32_t *size, void *source_dc, const int32_t *source,
                         uint32_t color_key, const BLENDFUNCTION *blend, uint32_t flags)
{
    (void)screen_dc; (void)color_key;
    DC *dc = as_dc(source_dc);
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
    if (layer && (layer->width != width || layer->height != height))
        if (!resize_layer(layer, width, height)) layer = NULL;
    if (layer) {
        /* scale[a] turns a premultiplied channel with alpha a into its colour times constant;
         * scale[255] does that for a straight one. */
        uint32_t scale[256];
        for (int a = 1; a < 256; a++) scale[a] = ((uint32_t)constant * 65536 + a / 2) / a;
        int mask_stride = (width + 7) / 8;
        int left = width, right = -1, top = height, bottom = -1;
        memset(layer->new_mask, 0, (size_t)mask_stride * height);
        for (int y = 0; y < height; y++) {
            uint32_t *out = (uint32_t *)(layer->image->data + (size_t)y * width * 4);
            uint8_t *mask = layer->new_mask + (size_t)y * mask_stride;
            const uint8_t *in = y < pixels.height ? pixels.first_row + y * pixels.stride : NULL;
            int row_left = width, row_right = -1;
            for (int x = 0; x < width; x++) {
                uint32_t colour = 0;
                if (in && x < pixels.width && constant > 0) {
                    const uint8_t *p = in + x * 4;
                    int a = per_pixel_alpha ? p[3] : 255;
                    if (a >= 128) {
                        uint32_t k = scale[pixels.premultiplied ? a : 255];
                        uint32_t b = (p[0] * k) >> 16, g = (p[1] * k) >> 16, r = (p[2] * k) >> 16;
                        colour = (r > 255 ? 255 : r) << 16 | (g > 255 ? 255 : g) << 8 |
                                 (b > 255 ? 255 : b);
                        mask[x >> 3] |= 1 << (x & 7);
                    }
                }
                if (out[x] != colour) {
                    out[x] = colour;
                    if (row_left == width) row_left = x;
                    row_right = x;
                }
            }
            if (row_right >= 0) {
                if (row_left < left) left = row_left;
                if (row_right > right) right = row_right;
                if (top == height) top = y;
                bottom = y;
            }
        }
        place_layer(layer, destination, width, height);
        if (right >= 0) {
            int w = right - left + 1, h = bottom - top + 1;
            XPutImage(dpy, layer->pixmap, layer->gc, layer->image, left, top, left, top, w, h);
            XClearArea(dpy, layer->child, left, top, w, h, False);
        }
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
        XFlush(dpy);
    }
    pthread_mutex_unlock(&x_lock);
    if (source_kind == 2) gdip_unlock(dc->bitmap, lock_data);
    return layer != NULL;
}

/* ---- winmm: a silent wave output device ---------------------------------------------------- */

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} __attribute__((packed)) WAVEFORMATEX;

typedef struct {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct { uint32_t wType; uint32_t value; uint8_t rest[4]; } MMTIME;

#define WAVE_TAG 0x57415645u /* "EVAW" */
#define WAVE_FORMAT_QUERY 1
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define TIME_MS 1
#define TIME_SAMPLES 2
#define TIME_BYTES 4
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_UNPREPARED 34

typedef struct {
    uint32_t tag, volume;
    uint64_t bytes_played;
    WAVEFORMATEX format;
} WaveOut;

static WaveOut *as_wave(void *handle)
{
    return handle && ((WaveOut *)handle)->tag == WAVE_TAG ? (WaveOut *)handle : NULL;
}

/* The callback (NAudio's event handle, which only Mono could signal) is never used. */
uint32_t waveOutOpen(void **handle, uintptr_t device, const WAVEFORMATEX *format,
                     uintptr_t callback, uintptr_t instance, uint32_t open_flags)
{
    (void)device; (void)callback; (void)instance;
    if (!format || (!handle && !(open_flags & WAVE_FORMAT_QUERY))) return MMSYSERR_INVALPARAM;
    if (format->nChannels == 0 || format->nSamplesPerSec == 0 || format->nBlockAlign == 0)
        return WAVERR_BADFORMAT;
    if (open_flags & WAVE_FORMAT_QUERY) return 0;
    WaveOut *wave = calloc(1, sizeof *wave);
    if (!wave) return 7; /* MMSYSERR_NOMEM */
    wave->tag = WAVE_TAG;
    wave->volume = 0xFFFFFFFFu;
    wave->format = *format;
    *handle = wave;
    return 0;
}

uint32_t waveOutClose(void *handle)
{
    WaveOut *wave = as_wave(handle);
    if (!wave) return MMSYSERR_INVALHANDLE;
    wave->tag = 0;
    free(wave);
    return 0;
}

uint32_t waveOutPrepareHeader(void *handle, WAVEHDR *header, uint32_t size)
{
    if (!as_wave(handle)) return MMSYSERR_INVALHANDLE;
    if (!header || size < sizeof *header) return MMSYSERR_INVALPARAM;
    header->dwFlags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveOutUnprepareHeader(void *handle, WAVEHDR *header, uint32_t size)
{
    if (!as_wave(handle)) return MMSYSERR_INVALHANDLE;
    if (!header || size < sizeof *header) return MMSYSERR_INVALPARAM;
    header->dwFlags &= ~(uint32_t)WHDR_PREPARED;
    return 0;
}

/* The buffer counts as played as soon as it is written. */
uint32_t waveOutWrite(void *handle, WAVEHDR *header, uint32_t size)
{
    WaveOut *wave = as_wave(handle);
    if (!wave) return MMSYSERR_INVALHANDLE;
    if (!header || size < sizeof *header) return MMSYSERR_INVALPARAM;
    if (!(header->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    header->dwFlags = (header->dwFlags & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE;
    wave->bytes_played += header->dwBufferLength;
    return 0;
}

uint32_t waveOutReset(void *handle)
{
    WaveOut *wave = as_wave(handle);
    if (!wave) return MMSYSERR_INVALHANDLE;
    wave->bytes_played = 0;
    return 0;
}

/* Nothing is ever left playing, so pausing and restarting only check the handle. */
uint32_t waveOutPause(void *handle) { return as_wave(handle) ? 0 : MMSYSERR_INVALHANDLE; }
uint32_t waveOutRestart(void *handle) { return as_wave(handle) ? 0 : MMSYSERR_INVALHANDLE; }

uint32_t waveOutGetPosition(void *handle, MMTIME *time, uint32_t size)
{
    WaveOut *wave = as_wave(handle);
    if (!wave) return MMSYSERR_INVALHANDLE;
    if (!time || size < 8) return MMSYSERR_INVALPARAM;
    if (time->wType == TIME_MS)
        time->value = (uint32_t)(wave->bytes_played * 1000 / (wave->format.nAvgBytesPerSec
                                                             ? wave->format.nAvgBytesPerSec : 1));
    else if (time->wType == TIME_SAMPLES)
        time->value = (uint32_t)(wave->bytes_played / wave->format.nBlockAlign);
    else {
        time->wType = TIME_BYTES;
        time->value = (uint32_t)wave->bytes_played;
    }
    return 0;
}

uint32_t waveOutSetVolume(void *handle, uint32_t volume)
{
    WaveOut *wave = as_wave(handle);
    if (!wave) return MMSYSERR_INVALHANDLE;
    wave->volume = volume;
    return 0;
}

uint32_t waveOutGetVolume(void *handle, uint32_t *volume)
{
    WaveOut *wave = as_wave(handle);
    if (!wave) return MMSYSERR_INVALHANDLE;
    if (!volume) return MMSYSERR_INVALPARAM;
    *volume = wave->volume;
    return 0;
}
