/* Stand-in for gdi32.dll: exactly the functions the program declares, with one plain device state.
   Each group of callers has its own section below. */
#include "stub.h"

/* ---- first commit: Program, MainForm, InputBox, Ddc ---- */

/* ---- UI kit: Osd, SplashForm, overlays ---- */

/* ---- display: colours, stats, foreground window, play time ---- */

/* ---- boost: tweaks, game mode, refresh rate, taskbar, crosshair overlay ---- */

/* ---- Light: audio, focus mode, wallpaper, comfort ---- */

/* ---- pages and start ---- */
