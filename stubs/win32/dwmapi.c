/* Stand-in for dwmapi.dll: window attributes of the Desktop Window Manager (dark title bar). */
#include "stub.h"

int32_t DwmSetWindowAttribute(HANDLE hwnd, DWORD attr, const void *value, DWORD size)
{
    if (size == 4) stub_log("DwmSetWindowAttribute %u %d", attr, *(const int32_t *)value);
    else stub_log("DwmSetWindowAttribute %u size=%u", attr, size);
    return 0; /* S_OK */
}
