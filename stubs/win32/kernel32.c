/* Stand-in for kernel32.dll: exactly the functions the program declares, with one plain device state.
   Each group of callers has its own section below. */
#include "stub.h"

/* ---- first commit: Program, MainForm, InputBox, Ddc ---- */
/* MEMORYSTATUSEX of a 16 GB machine with 8 GB free. */
typedef struct { DWORD dwLength, dwMemoryLoad; uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                 ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; } MEMORYSTATUSEX;
_Static_assert(sizeof(MEMORYSTATUSEX) == 64, "memorystatusex");
BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    if (m->dwLength != sizeof *m) return 0;
    m->dwMemoryLoad = 50; m->ullTotalPhys = 16ull << 30; m->ullAvailPhys = 8ull << 30;
    m->ullTotalPageFile = 20ull << 30; m->ullAvailPageFile = 11ull << 30;
    m->ullTotalVirtual = 128ull << 40; m->ullAvailVirtual = 127ull << 40; m->ullAvailExtendedVirtual = 0;
    return 1;
}
HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }
BOOL CloseHandle(HANDLE h) { stub_log("CloseHandle %p", h); return 1; }

/* ---- UI kit: Osd, SplashForm, overlays ---- */

/* ---- display: colours, stats, foreground window, play time ---- */

/* CPU times (100-ns units) that advance at 40 % load on every call; */
BOOL GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    static int64_t calls;
    calls++;
    if (idle) *idle = calls * 600000;
    if (kernel) *kernel = calls * 800000;   /* includes idle */
    if (user) *user = calls * 200000;
    return 1;
}
/* GlobalMemoryStatusEx: see the first-commit section. */

/* ---- boost: tweaks, game mode, refresh rate, taskbar, crosshair overlay ---- */

/* ---- Light: audio, focus mode, wallpaper, comfort ---- */

/* ---- pages and start ---- */
