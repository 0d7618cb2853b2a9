/* Stand-in for the Windows DLLs the program calls (user32, gdi32, dwmapi, bcrypt) when it runs
 * under Mono elsewhere. SetWindowPos moves the X window; UpdateLayeredWindow puts the bitmap
 * selected into the memory DC (under Mono an HBITMAP is a libgdiplus GpBitmap) into the window,
 * its premultiplied pixels drawn as they would show over black, and DeleteObject frees that
 * bitmap; the other window, device-context and hotkey calls are a plain stand-in that succeeds;
 * the foreground window comes from the X server; the bcrypt calls derive real PBKDF2-HMAC-SHA256
 * keys through OpenSSL.
 * Built by FelixRavi.csproj into bin/libwinstub.so and mapped by the dllmap entries in App.config. */
#include <stdint.h>
#include <string.h>
#include <openssl/evp.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

typedef int32_t BOOL;
typedef void *HANDLE;

BOOL SetProcessDPIAware(void) { return 1; }
BOOL RegisterHotKey(HANDLE h, int32_t id, uint32_t mods, uint32_t key) { return 1; }
BOOL UnregisterHotKey(HANDLE h, int32_t id) { return 1; }
BOOL SetForegroundWindow(HANDLE h) { return 1; }
BOOL SystemParametersInfo(uint32_t action, uint32_t param, BOOL *value, uint32_t flags) { if (value) *value = 1; return 1; }
static char screen_dc;
HANDLE GetDC(HANDLE h) { return &screen_dc; }
int32_t ReleaseDC(HANDLE h, HANDLE dc) { return 1; }
static intptr_t ex_style;
int32_t GetWindowLong(HANDLE h, int32_t index) { return (int32_t)ex_style; }
intptr_t GetWindowLongPtr(HANDLE h, int32_t index) { return ex_style; }
int32_t SetWindowLong(HANDLE h, int32_t index, int32_t value) { int32_t old = (int32_t)ex_style; ex_style = value; return old; }
intptr_t SetWindowLongPtr(HANDLE h, int32_t index, intptr_t value) { intptr_t old = ex_style; ex_style = value; return old; }

/* libgdiplus: the start of its locked-bits record, with room for the fields it adds after. */
typedef struct { uint32_t width, height; int32_t stride, format; uint8_t *scan0; uintptr_t reserved; char rest[64]; } BitmapData;
typedef struct { int32_t x, y, width, height; } GpRect;
int GdipBitmapLockBits(HANDLE bitmap, const GpRect *rect, uint32_t flags, int32_t format, BitmapData *data);
int GdipBitmapUnlockBits(HANDLE bitmap, BitmapData *data);
int GdipDisposeImage(HANDLE image);

/* One memory DC; a new one holds its stock bitmap until another is selected. */
static char memory_dc, stock_bitmap;
static HANDLE selected = &stock_bitmap;
HANDLE CreateCompatibleDC(HANDLE dc) { selected = &stock_bitmap; return &memory_dc; }
BOOL DeleteDC(HANDLE dc) { return 1; }
HANDLE SelectObject(HANDLE dc, HANDLE obj) { HANDLE old = selected; selected = obj; return old; }
BOOL DeleteObject(HANDLE obj) { return obj == &stock_bitmap || GdipDisposeImage(obj) == 0; }

int32_t DwmSetWindowAttribute(HANDLE h, int32_t attribute, void *value, int32_t length) { return 0; }

static Display *display(void) {
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}

/* Moves the top-level X window that holds the control, unless SWP_NOMOVE is given. */
BOOL SetWindowPos(HANDLE h, HANDLE after, int32_t x, int32_t y, int32_t w, int32_t height, uint32_t flags) {
    Display *d = display();
    Window window = (Window)(uintptr_t)h, root, parent, *children;
    unsigned int count;
    if (!d || (flags & 0x2)) return 1;
    while (XQueryTree(d, window, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root) { XMoveWindow(d, window, x, y); XFlush(d); break; }
        window = parent;
    }
    return 1;
}

/* Puts the selected bitmap's pixels into the window h; size points at its width and height. */
BOOL UpdateLayeredWindow(HANDLE h, HANDLE dest, void *position, int32_t *size, HANDLE source, void *origin, int32_t color, void *blend, int32_t flags) {
    Display *d = display();
    GpRect rect = { 0, 0, size[0], size[1] };
    BitmapData data;
    XImage *image;
    if (!d || selected == &stock_bitmap) return 1;
    if (GdipBitmapLockBits(selected, &rect, 1, 0xE200B, &data) != 0) return 0;
    image = XCreateImage(d, DefaultVisual(d, DefaultScreen(d)), 24, ZPixmap, 0, (char *)data.scan0, data.width, data.height, 32, data.stride);
    if (image) {
        XPutImage(d, (Window)(uintptr_t)h, DefaultGC(d, DefaultScreen(d)), image, 0, 0, 0, 0, data.width, data.height);
        XFlush(d);
        image->data = NULL;
        XDestroyImage(image);
    }
    GdipBitmapUnlockBits(selected, &data);
    return image != NULL;
}

HANDLE GetForegroundWindow(void) {
    Display *d = display();
    Window focus = None; int revert;
    if (!d) return NULL;
    XGetInputFocus(d, &focus, &revert);
    return focus == None || focus == PointerRoot ? NULL : (HANDLE)(uintptr_t)focus;
}

/* The process id is the _NET_WM_PID of the window or of the nearest ancestor that carries it. */
uint32_t GetWindowThreadProcessId(HANDLE window, uint32_t *process) {
    Display *d = display();
    Window w = (Window)(uintptr_t)window, root, parent, *children;
    unsigned int count;
    Atom pid = d ? XInternAtom(d, "_NET_WM_PID", True) : None;
    *process = 0;
    while (d && pid != None && w != None) {
        Atom type; int format; unsigned long items, after; unsigned char *data = NULL;
        if (XGetWindowProperty(d, w, pid, 0, 1, False, XA_CARDINAL, &type, &format, &items, &after, &data) == Success && data) {
            if (items == 1) *process = (uint32_t)*(unsigned long *)data;
            XFree(data);
            if (*process) return 1;
        }
        if (!XQueryTree(d, w, &root, &parent, &children, &count)) break;
        if (children) XFree(children);
        w = parent == root ? None : parent;
    }
    return 0;
}

static const uint16_t sha256_name[] = { 'S', 'H', 'A', '2', '5', '6', 0 };
static char sha256_provider;
int32_t BCryptOpenAlgorithmProvider(HANDLE *algorithm, const uint16_t *id, const uint16_t *implementation, uint32_t flags) {
    size_t i = 0;
    while (sha256_name[i] && id[i] == sha256_name[i]) i++;
    if (sha256_name[i] || id[i] || !(flags & 0x8)) { *algorithm = NULL; return (int32_t)0xC00000BB; }
    *algorithm = &sha256_provider;
    return 0;
}
int32_t BCryptDeriveKeyPBKDF2(HANDLE algorithm, const uint8_t *password, uint32_t password_size, const uint8_t *salt, uint32_t salt_size,
                              uint64_t iterations, uint8_t *output, uint32_t output_size, uint32_t flags) {
    if (algorithm != &sha256_provider || iterations == 0 || iterations > 0x7fffffff) return (int32_t)0xC000000D;
    return PKCS5_PBKDF2_HMAC((const char *)password, (int)password_size, salt, (int)salt_size, (int)iterations, EVP_sha256(), (int)output_size, output) == 1 ? 0 : (int32_t)0xC0000001;
}
int32_t BCryptCloseAlgorithmProvider(HANDLE algorithm, uint32_t flags) { return 0; }
