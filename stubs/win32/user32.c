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


/* Screen device context for the gamma ramp; bring a window to the front. */
void *GetDC(void *hwnd) { (void)hwnd; return (void *)0x6463; }
int ReleaseDC(void *hwnd, void *hdc) { (void)hwnd; (void)hdc; return 1; }
BOOL SetForegroundWindow(void *hwnd) { stub_log("SetForegroundWindow %p", hwnd); return 1; }

/* ---- boost: tweaks, game mode, refresh rate, taskbar, crosshair overlay ---- */

/* ---- Light: audio, focus mode, wallpaper, comfort ---- */

/* ---- pages and start ---- */
