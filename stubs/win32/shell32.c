/* Stand-in for shell32.dll: the shell notification the icon refresh sends after a new version, the
   taskbar's app-bar state (auto-hide) and the user notification state, which reports a busy
   fullscreen app while WIN32_STUB_FOREGROUND names a window in front (the foreground window of the
   user32 stand-in fills the screen). */
#include "stub.h"

/* ---- licence: IconRefresh ---- */
void SHChangeNotify(int32_t eventId, uint32_t flags, void *item1, void *item2)
{
    stub_log("SHChangeNotify 0x%08x %u", (unsigned)eventId, (unsigned)flags);
}

/* ---- Light: focus mode, wallpaper ---- */
typedef struct { DWORD cbSize; HANDLE hWnd; uint32_t uCallbackMessage, uEdge; int32_t rc[4]; intptr_t lParam; } APPBARDATA;
static intptr_t taskbar_state = 2; /* ABS_ALWAYSONTOP */

intptr_t SHAppBarMessage(DWORD msg, APPBARDATA *d)
{
    if (msg == 4) return taskbar_state;                                     /* ABM_GETSTATE */
    if (msg == 10) {                                                        /* ABM_SETSTATE */
        taskbar_state = d->lParam;
        stub_log("SHAppBarMessage ABM_SETSTATE %ld", (long)d->lParam);
        return 1;
    }
    return 0;
}

int32_t SHQueryUserNotificationState(int32_t *state)
{
    const char *fg = getenv("WIN32_STUB_FOREGROUND");
    *state = fg && *fg ? 2 : 5; /* QUNS_BUSY : QUNS_ACCEPTS_NOTIFICATIONS */
    return 0;
}
