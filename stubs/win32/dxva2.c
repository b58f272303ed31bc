/* Stand-in for dxva2.dll: DDC/CI of one physical monitor. Brightness (0x10), contrast (0x12) and
   sharpness (0x87) answer with what was last set, out of a maximum of 100. */
#include "stub.h"

typedef struct { HANDLE hPhysicalMonitor; uint16_t szPhysicalMonitorDescription[128]; } PHYSICAL_MONITOR;
_Static_assert(sizeof(PHYSICAL_MONITOR) == sizeof(void *) + 256, "physical monitor");
#define STUB_HMONITOR ((HANDLE)(intptr_t)0x10001)
#define STUB_PHYSICAL ((HANDLE)(intptr_t)0x20001)
static uint32_t vcp[3] = { 50, 50, 50 };

static uint32_t *vcp_slot(uint8_t code)
{
    return code == 0x10 ? &vcp[0] : code == 0x12 ? &vcp[1] : code == 0x87 ? &vcp[2] : NULL;
}

BOOL GetNumberOfPhysicalMonitorsFromHMONITOR(HANDLE hmon, DWORD *count)
{
    if (hmon != STUB_HMONITOR) return 0;
    *count = 1;
    return 1;
}

BOOL GetPhysicalMonitorsFromHMONITOR(HANDLE hmon, DWORD count, PHYSICAL_MONITOR *mons)
{
    static const char desc[] = "Generic PnP Monitor";
    if (hmon != STUB_HMONITOR || count < 1) return 0;
    memset(mons, 0, sizeof *mons);
    mons->hPhysicalMonitor = STUB_PHYSICAL;
    for (int i = 0; desc[i]; i++) mons->szPhysicalMonitorDescription[i] = (uint16_t)desc[i];
    return 1;
}

BOOL DestroyPhysicalMonitors(DWORD count, PHYSICAL_MONITOR *mons)
{
    stub_log("DestroyPhysicalMonitors %u", count);
    return 1;
}

BOOL GetVCPFeatureAndVCPFeatureReply(HANDLE h, uint8_t code, uint32_t *type, DWORD *cur, DWORD *max)
{
    uint32_t *v = vcp_slot(code);
    if (h != STUB_PHYSICAL || !v) return 0;
    if (type) *type = 0; /* MC_SET_PARAMETER */
    *cur = *v; *max = 100;
    return 1;
}

BOOL SetVCPFeature(HANDLE h, uint8_t code, DWORD value)
{
    uint32_t *v = vcp_slot(code);
    if (h != STUB_PHYSICAL || !v || value > 100) return 0;
    *v = value;
    stub_log("SetVCPFeature 0x%02x %u", code, value);
    return 1;
}
