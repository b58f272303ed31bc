/* Stand-in for Magnification.dll (Windows Magnification API): the full-screen colour effect.
   Keeps the last 5x5 matrix and logs every change. */
#include "stub.h"

static float matrix[25] = { 1,0,0,0,0, 0,1,0,0,0, 0,0,1,0,0, 0,0,0,1,0, 0,0,0,0,1 };
static int ready;

BOOL MagInitialize(void) { ready = 1; stub_log("MagInitialize"); return 1; }
BOOL MagUninitialize(void) { ready = 0; stub_log("MagUninitialize"); return 1; }

BOOL MagSetFullscreenColorEffect(const float *m)
{
    char line[25 * 16 + 64];
    int n = 0;
    if (!ready) return 0;
    memcpy(matrix, m, sizeof matrix);
    n += snprintf(line + n, sizeof line - n, "MagSetFullscreenColorEffect");
    for (int i = 0; i < 25; i++) n += snprintf(line + n, sizeof line - n, " %.4f", matrix[i]);
    stub_log("%s", line);
    return 1;
}
