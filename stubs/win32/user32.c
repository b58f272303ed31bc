/* Stand-in for user32.dll: exactly the functions the program declares, with one plain device state.
   Each group of callers has its own section below. */
#include "stub.h"

/* ---- first commit: Program, MainForm, InputBox, Ddc ---- */
BOOL SetProcessDPIAware(void) { stub_log("SetProcessDPIAware"); return 1; }
BOOL RegisterHotKey(HANDLE hwnd, int32_t id, uint32_t mods, uint32_t vk) { stub_log("RegisterHotKey %d mods=0x%x vk=0x%x", id, mods, vk); return 1; }
BOOL UnregisterHotKey(HANDLE hwnd, int32_t id) { stub_log("UnregisterHotKey %d", id); return 1; }
BOOL ReleaseCapture(void) { stub_log("ReleaseCapture"); return 1; }
/* MainForm passes lParam as a number, InputBox as a UTF-16 string (EM_SETCUEBANNER 0x1501). */
intptr_t SendMessage(HANDLE hwnd, int32_t msg, intptr_t wp, intptr_t lp)
{
    if (msg == 0x1501 && lp) {
        char s[512]; int n = 0; const uint16_t *w = (const uint16_t *)lp;
        for (; *w && n < 508; w++) {
            if (*w < 0x80) s[n++] = (char)*w;
            else if (*w < 0x800) { s[n++] = (char)(0xC0 | (*w >> 6)); s[n++] = (char)(0x80 | (*w & 0x3F)); }
            else { s[n++] = (char)(0xE0 | (*w >> 12)); s[n++] = (char)(0x80 | ((*w >> 6) & 0x3F)); s[n++] = (char)(0x80 | (*w & 0x3F)); }
        }
        s[n] = 0;
        stub_log("SendMessage 0x%x %ld \"%s\"", msg, (long)wp, s);
    } else stub_log("SendMessage 0x%x %ld %ld", msg, (long)wp, (long)lp);
    return 1;
}

/* One monitor, the primary one. */
typedef struct { int32_t x, y; } POINT;
#define STUB_HMONITOR ((HANDLE)(intptr_t)0x10001)
HANDLE MonitorFromPoint(POINT pt, uint32_t flags) { return STUB_HMONITOR; }

/* Display configuration: one active path (source 0 -> target 0x1100 on one adapter), one source
   and one target mode, and an HDR-capable target whose advanced-colour state is kept. */
typedef struct { uint32_t LowPart; int32_t HighPart; } LUID;
typedef struct { LUID adapterId; uint32_t id, modeInfoIdx, statusFlags; } DISPLAYCONFIG_PATH_SOURCE_INFO;
typedef struct { LUID adapterId; uint32_t id, modeInfoIdx, outputTechnology, rotation, scaling;
                 uint32_t refreshNum, refreshDen, scanLineOrdering; BOOL targetAvailable; uint32_t statusFlags; } DISPLAYCONFIG_PATH_TARGET_INFO;
typedef struct { DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo; DISPLAYCONFIG_PATH_TARGET_INFO targetInfo; uint32_t flags; } DISPLAYCONFIG_PATH_INFO;
typedef struct { uint32_t width, height, pixelFormat; POINT position; } DISPLAYCONFIG_SOURCE_MODE;
typedef struct { uint32_t infoType, id; LUID adapterId; union { DISPLAYCONFIG_SOURCE_MODE sourceMode; uint32_t raw[12]; } u; } DISPLAYCONFIG_MODE_INFO;
typedef struct { uint32_t type, size; LUID adapterId; uint32_t id; } DISPLAYCONFIG_DEVICE_INFO_HEADER;
typedef struct { DISPLAYCONFIG_DEVICE_INFO_HEADER header; uint32_t value, colorEncoding, bitsPerColorChannel; } DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO;
typedef struct { DISPLAYCONFIG_DEVICE_INFO_HEADER header; uint32_t value; } DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE;
_Static_assert(sizeof(DISPLAYCONFIG_PATH_INFO) == 72, "path info");
_Static_assert(sizeof(DISPLAYCONFIG_MODE_INFO) == 64, "mode info");
_Static_assert(sizeof(DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO) == 32, "advanced color info");
_Static_assert(sizeof(DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE) == 24, "advanced color state");
#define STUB_ADAPTER_LOW 0x4a2c1u
#define STUB_TARGET_ID 0x1100u
static int stub_hdr_on;

int32_t GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *paths, uint32_t *modes) { *paths = 1; *modes = 2; return 0; }

int32_t QueryDisplayConfig(uint32_t flags, uint32_t *npaths, DISPLAYCONFIG_PATH_INFO *paths, uint32_t *nmodes, DISPLAYCONFIG_MODE_INFO *modes, void *topology)
{
    if (*npaths < 1 || *nmodes < 2) return 122; /* ERROR_INSUFFICIENT_BUFFER */
    LUID a = { STUB_ADAPTER_LOW, 0 };
    memset(paths, 0, sizeof *paths); memset(modes, 0, 2 * sizeof *modes);
    paths->sourceInfo.adapterId = a; paths->sourceInfo.id = 0; paths->sourceInfo.modeInfoIdx = 0; paths->sourceInfo.statusFlags = 1;
    DISPLAYCONFIG_PATH_TARGET_INFO *t = &paths->targetInfo;
    t->adapterId = a; t->id = STUB_TARGET_ID; t->modeInfoIdx = 1; t->outputTechnology = 10 /* DisplayPort */;
    t->rotation = 1; t->scaling = 1; t->refreshNum = 60; t->refreshDen = 1; t->scanLineOrdering = 1; t->targetAvailable = 1; t->statusFlags = 1;
    paths->flags = 1; /* DISPLAYCONFIG_PATH_ACTIVE */
    modes[0].infoType = 1; modes[0].id = 0; modes[0].adapterId = a;
    modes[0].u.sourceMode.width = 1920; modes[0].u.sourceMode.height = 1080; modes[0].u.sourceMode.pixelFormat = 4;
    modes[1].infoType = 2; modes[1].id = STUB_TARGET_ID; modes[1].adapterId = a;
    *npaths = 1; *nmodes = 2;
    return 0;
}

static int stub_is_target(const DISPLAYCONFIG_DEVICE_INFO_HEADER *h)
{
    return h->adapterId.LowPart == STUB_ADAPTER_LOW && h->adapterId.HighPart == 0 && h->id == STUB_TARGET_ID;
}

int32_t DisplayConfigGetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER *h)
{
    if (h->type == 9 && h->size >= sizeof(DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO) && stub_is_target(h)) {
        DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO *i = (DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO *)h;
        i->value = 1 | (stub_hdr_on ? 2 : 0); i->colorEncoding = 0; i->bitsPerColorChannel = stub_hdr_on ? 10 : 8;
        return 0;
    }
    return 87; /* ERROR_INVALID_PARAMETER */
}

int32_t DisplayConfigSetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER *h)
{
    if (h->type == 10 && h->size >= sizeof(DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE) && stub_is_target(h)) {
        stub_hdr_on = ((DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE *)h)->value & 1;
        stub_log("DisplayConfigSetDeviceInfo SET_ADVANCED_COLOR_STATE target=0x%x enable=%d", h->id, stub_hdr_on);
        return 0;
    }
    return 87;
}

/* ---- UI kit: Osd, SplashForm, overlays ---- */

/* ---- display: colours, stats, foreground window, play time ---- */
/* Foreground window: one window whose title is $WIN32_STUB_FOREGROUND (none when unset), of another
   process, covering the one monitor (1920x1080). */
typedef struct { int32_t left, top, right, bottom; } STUB_RECT;
typedef struct { uint32_t size; STUB_RECT monitor, work; uint32_t flags; } STUB_MONITORINFO;
#define STUB_FG_HWND ((void *)0x5a5a)
#define STUB_MONITOR ((void *)0x4d4f4e)
static void stub_copy_w(uint16_t *dst, int max, const char *src)
{
    int i = 0;
    if (max <= 0) return;
    for (; src && src[i] && i < max - 1; i++) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}
void *GetForegroundWindow(void)
{
    const char *t = getenv("WIN32_STUB_FOREGROUND");
    return t ? STUB_FG_HWND : NULL;
}
int GetWindowTextW(void *h, uint16_t *buf, int max)
{
    const char *t = h == STUB_FG_HWND ? getenv("WIN32_STUB_FOREGROUND") : NULL;
    stub_copy_w(buf, max, t ? t : "");
    return t ? (int)strlen(t) : 0;
}
int GetClassNameW(void *h, uint16_t *buf, int max)
{
    stub_copy_w(buf, max, h == STUB_FG_HWND ? "StubGameWindow" : "");
    return h == STUB_FG_HWND ? 14 : 0;
}
DWORD GetWindowThreadProcessId(void *h, DWORD *pid)
{
    const char *p = getenv("WIN32_STUB_FOREGROUND_PID");
    if (pid) *pid = h == STUB_FG_HWND ? (p ? (DWORD)atoi(p) : 4) : 0;
    return h == STUB_FG_HWND ? 1 : 0;
}
BOOL GetWindowRect(void *h, STUB_RECT *r)
{
    if (h != STUB_FG_HWND) return 0;
    r->left = 0; r->top = 0; r->right = 1920; r->bottom = 1080;
    return 1;
}
void *MonitorFromWindow(void *h, DWORD flags) { (void)h; (void)flags; return STUB_MONITOR; }
BOOL GetMonitorInfoW(void *mon, STUB_MONITORINFO *mi)
{
    if (mon != STUB_MONITOR) return 0;
    mi->monitor.left = 0; mi->monitor.top = 0; mi->monitor.right = 1920; mi->monitor.bottom = 1080;
    mi->work = mi->monitor; mi->work.bottom = 1040;
    mi->flags = 1;
    return 1;
}


/* Screen device context for the gamma ramp; bring a window to the front. */
void *GetDC(void *hwnd) { (void)hwnd; return (void *)0x6463; }
int ReleaseDC(void *hwnd, void *hdc) { (void)hwnd; (void)hdc; return 1; }
BOOL SetForegroundWindow(void *hwnd) { stub_log("SetForegroundWindow %p", hwnd); return 1; }

/* ---- boost: tweaks, game mode, refresh rate, taskbar, crosshair overlay ---- */
/* Display modes: a short list of the one monitor's modes (32 bpp), the current one kept (starts at
   1920x1080@60). SystemParametersInfoA keeps the mouse and the window animation values. One taskbar
   (Shell_TrayWnd, found through FindWindowA), no further ones; its accent is only logged. */
typedef struct {
    uint16_t dmDeviceName[32];
    int16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    uint16_t dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmRest[8];
} STUB_DEVMODEW;
_Static_assert(sizeof(STUB_DEVMODEW) == 220, "DEVMODEW size");
#define STUB_DM_BITSPERPEL 0x40000
#define STUB_DM_PELSWIDTH 0x80000
#define STUB_DM_PELSHEIGHT 0x100000
#define STUB_DM_DISPLAYFREQUENCY 0x400000
#define STUB_DM_DISPLAYFIXEDOUTPUT 0x20000000
static const uint32_t boost_modes[][3] = {
    { 1280, 720, 60 }, { 1600, 900, 60 }, { 1920, 1080, 60 }, { 1920, 1080, 120 }, { 1920, 1080, 144 }
};
#define BOOST_MODE_COUNT (sizeof boost_modes / sizeof boost_modes[0])
static uint32_t boost_cur[3] = { 1920, 1080, 60 };
static int boost_mouse[3] = { 6, 10, 1 };
static int boost_minanimate = 1;
#define STUB_TRAY_HWND ((void *)0x7a7a)

static void boost_fill(STUB_DEVMODEW *dm, const uint32_t *m)
{
    dm->dmFields = STUB_DM_BITSPERPEL | STUB_DM_PELSWIDTH | STUB_DM_PELSHEIGHT | STUB_DM_DISPLAYFREQUENCY;
    dm->dmBitsPerPel = 32; dm->dmPelsWidth = m[0]; dm->dmPelsHeight = m[1]; dm->dmDisplayFrequency = m[2];
}
BOOL EnumDisplaySettingsW(const uint16_t *dev, DWORD mode, STUB_DEVMODEW *dm)
{
    (void)dev;
    if (mode == (DWORD)-1) { boost_fill(dm, boost_cur); return 1; }
    if (mode >= BOOST_MODE_COUNT) return 0;
    boost_fill(dm, boost_modes[mode]);
    return 1;
}
int32_t ChangeDisplaySettingsExW(const uint16_t *dev, STUB_DEVMODEW *dm, void *hwnd, DWORD flags, void *param)
{
    (void)dev; (void)hwnd; (void)param;
    if (!dm) { stub_log("ChangeDisplaySettingsExW NULL flags=0x%x", flags); return 0; }
    uint32_t w = dm->dmFields & STUB_DM_PELSWIDTH ? dm->dmPelsWidth : boost_cur[0];
    uint32_t h = dm->dmFields & STUB_DM_PELSHEIGHT ? dm->dmPelsHeight : boost_cur[1];
    uint32_t hz = dm->dmFields & STUB_DM_DISPLAYFREQUENCY ? dm->dmDisplayFrequency : boost_cur[2];
    for (unsigned i = 0; i < BOOST_MODE_COUNT; i++) {
        if (boost_modes[i][0] != w || boost_modes[i][1] != h || boost_modes[i][2] != hz) continue;
        if (flags & 2) return 0;   /* CDS_TEST */
        boost_cur[0] = w; boost_cur[1] = h; boost_cur[2] = hz;
        if (dm->dmFields & STUB_DM_DISPLAYFIXEDOUTPUT)
            stub_log("ChangeDisplaySettingsExW %ux%u@%u flags=0x%x fixedoutput=%u", w, h, hz, flags, dm->dmDisplayFixedOutput);
        else
            stub_log("ChangeDisplaySettingsExW %ux%u@%u flags=0x%x", w, h, hz, flags);
        return 0;
    }
    return -2;   /* DISP_CHANGE_BADMODE */
}
BOOL SystemParametersInfoA(DWORD action, DWORD ui, void *pv, DWORD winini)
{
    int *v = pv;
    (void)ui;
    switch (action) {
    case 0x0003: memcpy(v, boost_mouse, sizeof boost_mouse); return 1;                  /* SPI_GETMOUSE */
    case 0x0004: memcpy(boost_mouse, v, sizeof boost_mouse);                            /* SPI_SETMOUSE */
        stub_log("SystemParametersInfoA SPI_SETMOUSE %d %d %d winini=%u", v[0], v[1], v[2], winini); return 1;
    case 0x0048: v[1] = boost_minanimate; return 1;                                     /* SPI_GETANIMATION */
    case 0x0049: boost_minanimate = v[1];                                               /* SPI_SETANIMATION */
        stub_log("SystemParametersInfoA SPI_SETANIMATION %d winini=%u", v[1], winini); return 1;
    }
    return 0;
}
void *FindWindowA(const char *cls, const char *title)
{
    (void)title;
    return cls && !strcmp(cls, "Shell_TrayWnd") ? STUB_TRAY_HWND : NULL;
}
void *FindWindowExA(void *parent, void *after, const char *cls, const char *title)
{
    (void)parent; (void)after; (void)cls; (void)title;
    return NULL;
}
typedef struct { int32_t state, flags, color, animation; } STUB_ACCENT;
typedef struct { int32_t attribute; STUB_ACCENT *data; int32_t size; } STUB_COMPOSITION;
BOOL SetWindowCompositionAttribute(void *hwnd, STUB_COMPOSITION *d)
{
    if (hwnd != STUB_TRAY_HWND || !d || d->attribute != 19 || !d->data) return 0;
    stub_log("SetWindowCompositionAttribute Shell_TrayWnd accent=%d flags=%d color=0x%08x",
             d->data->state, d->data->flags, (uint32_t)d->data->color);
    return 1;
}
BOOL IsZoomed(void *hwnd) { (void)hwnd; return 0; }


/* ---- Light: audio, focus mode, wallpaper, comfort ---- */
/* Desktop windows for the live wallpaper: Progman holds the icons (SHELLDLL_DefView) until
   message 0x052C makes it spawn a WorkerW behind them; the icons then sit in their own WorkerW. */
typedef uint16_t WCHAR;
#define WND_PROGMAN ((HANDLE)0x10001)
#define WND_DEFVIEW ((HANDLE)0x10002)
#define WND_ICONS ((HANDLE)0x10003)
#define WND_WORKERW ((HANDLE)0x10004)
static int workerw_spawned;
static WCHAR wallpaper_path[260] = {'C', ':', '\\', 'W', 'a', 'l', 'l', '.', 'j', 'p', 'g', 0};

static int wstr_is(const WCHAR *w, const char *s)
{
    if (!w) return 0;
    for (; *s; s++, w++) if (*w != (unsigned char)*s) return 0;
    return *w == 0;
}

HANDLE FindWindowW(const WCHAR *cls, const WCHAR *title)
{
    return wstr_is(cls, "Progman") ? WND_PROGMAN : 0;
}

HANDLE FindWindowExW(HANDLE parent, HANDLE after, const WCHAR *cls, const WCHAR *title)
{
    if (wstr_is(cls, "SHELLDLL_DefView") && !after)
        return parent == (workerw_spawned ? WND_ICONS : WND_PROGMAN) ? WND_DEFVIEW : 0;
    if (wstr_is(cls, "WorkerW") && !parent)
        return workerw_spawned && (!after || after == WND_ICONS) ? (after ? WND_WORKERW : WND_ICONS) : 0;
    return 0;
}

intptr_t SendMessageTimeoutW(HANDLE wnd, uint32_t msg, uintptr_t wp, intptr_t lp, uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    stub_log("SendMessageTimeoutW %p 0x%x", wnd, msg);
    if (wnd == WND_PROGMAN && msg == 0x052C) workerw_spawned = 1;
    if (result) *result = 0;
    return 1;
}

BOOL EnumWindows(BOOL (*proc)(HANDLE, intptr_t), intptr_t lp)
{
    HANDLE all[3] = {WND_ICONS, WND_WORKERW, WND_PROGMAN};
    for (int i = workerw_spawned ? 0 : 2; i < 3; i++)
        if (!proc(all[i], lp)) break;
    return 1;
}

HANDLE SetParent(HANDLE child, HANDLE parent)
{
    stub_log("SetParent %p %p", child, parent);
    return 0;
}

BOOL SystemParametersInfoW(uint32_t action, uint32_t param, void *pv, uint32_t flags)
{
    if (action == 0x0073) {                                   /* SPI_GETDESKWALLPAPER */
        uint32_t i = 0;
        for (; wallpaper_path[i] && i + 1 < param; i++) ((WCHAR *)pv)[i] = wallpaper_path[i];
        ((WCHAR *)pv)[i] = 0;
        return 1;
    }
    if (action == 0x0014) {                                   /* SPI_SETDESKWALLPAPER */
        char buf[260];
        int i = 0;
        const WCHAR *w = pv;
        for (; w && w[i] && i < 259; i++) { wallpaper_path[i] = w[i]; buf[i] = (char)w[i]; }
        wallpaper_path[i] = 0; buf[i] = 0;
        stub_log("SystemParametersInfoW SPI_SETDESKWALLPAPER %s", buf);
        return 1;
    }
    return 1;
}

/* ---- pages and start ---- */
