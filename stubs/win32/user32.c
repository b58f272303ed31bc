/* Stand-in for user32.dll: exactly the functions the program declares, with one plain device state.
   Each group of callers has its own section below. */
#include "stub.h"

/* ---- first commit: Program, MainForm, InputBox, Ddc ---- */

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

/* ---- pages and start ---- */
