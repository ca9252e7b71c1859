/*
 * Stand-in for the desktop of user32.dll and gdi32.dll (the agent's Mono run): a desktop with no
 * shell. FindWindow finds no Progman, so the agent takes its Fallback mode; window calls succeed.
 * SetWindowPos and UpdateLayeredWindow print what they get on standard output, and
 * UpdateLayeredWindow saves the bitmap selected into its source DC as a PNG at the path in
 * $DESKINFO_OVERLAY_PNG, so a person can look at what the agent drew. Under Mono,
 * Bitmap.GetHbitmap returns a libgdiplus GpBitmap*, which is what gets selected and saved.
 */
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { unsigned char op, flags, alpha, format; } BLENDFUNCTION;
typedef struct { uint32_t data1; uint16_t data2, data3; unsigned char data4[8]; } CLSID;

/* A device context: what is selected into it. The default bitmap of a new DC is `stock`. */
typedef struct { int magic; HANDLE bitmap; } DC;
#define DC_MAGIC 0x44430001
static int stock;
static DC screen = { DC_MAGIC, (HANDLE)&stock };

/* Window styles by handle, so what SetWindowLongPtr writes GetWindowLongPtr reads back. */
#define WINDOWS 64
static HANDLE styleOf[WINDOWS];
static intptr_t styles[WINDOWS];

HANDLE FindWindowW(const WCHAR *cls, const WCHAR *name) { return 0; }

HANDLE FindWindowExW(HANDLE parent, HANDLE after, const WCHAR *cls, const WCHAR *name) { return 0; }

intptr_t SendMessageTimeoutW(HANDLE hwnd, UINT msg, intptr_t w, intptr_t l, UINT flags, UINT timeout, intptr_t *result)
{
    if (result) *result = 0;
    return 0;
}

BOOL EnumWindows(void *callback, intptr_t param) { return TRUE; }

BOOL IsWindow(HANDLE hwnd) { return hwnd != 0; }

static int slot(HANDLE hwnd)
{
    for (int i = 0; i < WINDOWS; i++) if (styleOf[i] == hwnd) return i;
    for (int i = 0; i < WINDOWS; i++) if (!styleOf[i]) { styleOf[i] = hwnd; return i; }
    return 0;
}

intptr_t GetWindowLongPtrW(HANDLE hwnd, int index) { return styles[slot(hwnd)]; }

intptr_t SetWindowLongPtrW(HANDLE hwnd, int index, intptr_t value)
{
    int i = slot(hwnd);
    intptr_t old = styles[i];
    styles[i] = value;
    return old;
}

int GetWindowLongW(HANDLE hwnd, int index) { return (int)GetWindowLongPtrW(hwnd, index); }

int SetWindowLongW(HANDLE hwnd, int index, int value) { return (int)SetWindowLongPtrW(hwnd, index, value); }

HANDLE SetParent(HANDLE child, HANDLE parent) { return 0; }

BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int cx, int cy, UINT flags)
{
    printf("SetWindowPos hwnd=%#lx after=%ld x=%d y=%d cx=%d cy=%d flags=%#x\n", (long)hwnd, (long)after, x, y, cx, cy, flags);
    fflush(stdout);
    return TRUE;
}

BOOL ScreenToClient(HANDLE hwnd, POINT *point) { return TRUE; }

HANDLE GetDC(HANDLE hwnd) { return (HANDLE)&screen; }

int ReleaseDC(HANDLE hwnd, HANDLE dc) { return 1; }

HANDLE CreateCompatibleDC(HANDLE dc)
{
    DC *made = malloc(sizeof *made);
    made->magic = DC_MAGIC;
    made->bitmap = (HANDLE)&stock;
    return (HANDLE)made;
}

HANDLE SelectObject(HANDLE dc, HANDLE object)
{
    DC *d = (DC *)dc;
    if (!d || d->magic != DC_MAGIC || !object) return 0;
    HANDLE old = d->bitmap;
    d->bitmap = object;
    return old;
}

static void *gdiplus(const char *name)
{
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW);
    return lib ? dlsym(lib, name) : 0;
}

/* A GDI bitmap from GetHbitmap is a GpBitmap here, so deleting it disposes the image. */
BOOL DeleteObject(HANDLE object)
{
    int (*dispose)(void *) = gdiplus("GdipDisposeImage");
    if (!object || object == (HANDLE)&stock) return FALSE;
    return dispose && dispose((void *)object) == 0;
}

BOOL DeleteDC(HANDLE dc)
{
    DC *d = (DC *)dc;
    if (!d || d->magic != DC_MAGIC || d == &screen) return FALSE;
    d->magic = 0;
    free(d);
    return TRUE;
}

BOOL UpdateLayeredWindow(HANDLE hwnd, HANDLE dst, POINT *dstPoint, SIZE *size, HANDLE src, POINT *srcPoint,
    UINT key, BLENDFUNCTION *blend, DWORD flags)
{
    DC *d = (DC *)src;
    if (!d || d->magic != DC_MAGIC || d->bitmap == (HANDLE)&stock) { stub_set_last_error(87); return FALSE; }
    printf("UpdateLayeredWindow hwnd=%#lx size=%dx%d src=%d,%d alpha=%d format=%d flags=%#x\n", (long)hwnd,
        size ? size->cx : 0, size ? size->cy : 0, srcPoint ? srcPoint->x : 0, srcPoint ? srcPoint->y : 0,
        blend ? blend->alpha : 0, blend ? blend->format : 0, flags);

    const char *png = getenv("DESKINFO_OVERLAY_PNG");
    int (*save)(void *, const WCHAR *, const CLSID *, void *) = gdiplus("GdipSaveImageToFile");
    if (png && *png && save) {
        static const CLSID pngEncoder = { 0x557cf406, 0x1a04, 0x11d3, { 0x9a, 0x73, 0x00, 0x00, 0xf8, 0x1e, 0xf3, 0x2e } };
        WCHAR file[4096];
        char tmp[4096];
        /* Written beside and renamed, so a reader never sees half a file. */
        snprintf(tmp, sizeof tmp, "%s.tmp", png);
        stub_utf16(file, 4096, tmp);
        int status = save((void *)d->bitmap, file, &pngEncoder, 0);
        if (status == 0 && rename(tmp, png) == 0) printf("  saved %s\n", png);
        else printf("  saving %s failed (GDI+ status %d)\n", png, status);
    }
    fflush(stdout);
    return TRUE;
}
