/* Stand-in for user32.dll: exactly the functions the program declares, with one plain device state.
   Each group of callers has its own section below. */
#include "stub.h"

/* ---- first commit: Program, MainForm, InputBox, Ddc ---- */

/* ---- UI kit: Osd, SplashForm, overlays ---- */

/* ---- display: colours, stats, foreground window, play time ---- */

/* ---- boost: tweaks, game mode, refresh rate, taskbar, crosshair overlay ---- */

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
