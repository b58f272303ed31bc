/* Stand-in for kernel32.dll: exactly the functions the program declares, with one plain device state.
   Each group of callers has its own section below. */
#include "stub.h"

/* ---- first commit: Program, MainForm, InputBox, Ddc ---- */

/* ---- UI kit: Osd, SplashForm, overlays ---- */

/* ---- display: colours, stats, foreground window, play time ---- */

/* CPU times (100-ns units) that advance at 40 % load on every call; memory 16 GB, 42 % in use. */
BOOL GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    static int64_t calls;
    calls++;
    if (idle) *idle = calls * 600000;
    if (kernel) *kernel = calls * 800000;   /* includes idle */
    if (user) *user = calls * 200000;
    return 1;
}
typedef struct { uint32_t length, load; uint64_t total_phys, avail_phys, total_page, avail_page, total_virt, avail_virt, avail_ext; } STUB_MEMSTATUS;
BOOL GlobalMemoryStatusEx(STUB_MEMSTATUS *m)
{
    m->load = 42;
    m->total_phys = 16ull << 30; m->avail_phys = m->total_phys * 58 / 100;
    m->total_page = 24ull << 30; m->avail_page = 12ull << 30;
    m->total_virt = 128ull << 40; m->avail_virt = 127ull << 40; m->avail_ext = 0;
    return 1;
}

/* ---- boost: tweaks, game mode, refresh rate, taskbar, crosshair overlay ---- */

/* ---- Light: audio, focus mode, wallpaper, comfort ---- */

/* ---- pages and start ---- */
