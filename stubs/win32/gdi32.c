/* Stand-in for gdi32.dll: exactly the functions the program declares, with one plain device state.
   Each group of callers has its own section below. */
#include "stub.h"

/* ---- first commit: Program, MainForm, InputBox, Ddc ---- */

/* ---- UI kit: Osd, SplashForm, overlays ---- */

/* ---- display: colours, stats, foreground window, play time ---- */

/* Gamma ramp of the one screen (3 x 256 values), identity at start. */
static uint16_t gamma_ramp[768];
static int gamma_set;
BOOL SetDeviceGammaRamp(void *hdc, const uint16_t *ramp)
{
    char line[768 * 6 + 32];
    int n = snprintf(line, sizeof line, "SetDeviceGammaRamp");
    (void)hdc;
    memcpy(gamma_ramp, ramp, sizeof gamma_ramp);
    gamma_set = 1;
    for (int i = 0; i < 768; i++) n += snprintf(line + n, sizeof line - n, " %u", gamma_ramp[i]);
    stub_log("%s", line);
    return 1;
}
BOOL GetDeviceGammaRamp(void *hdc, uint16_t *ramp)
{
    (void)hdc;
    for (int i = 0; i < 768; i++) ramp[i] = gamma_set ? gamma_ramp[i] : (uint16_t)((i % 256) * 257);
    return 1;
}

/* ---- boost: tweaks, game mode, refresh rate, taskbar, crosshair overlay ---- */

/* ---- Light: audio, focus mode, wallpaper, comfort ---- */

/* ---- pages and start ---- */
