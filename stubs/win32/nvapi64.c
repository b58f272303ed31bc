/* Stand-in for nvapi64.dll (NVIDIA driver API): nvapi_QueryInterface hands out the functions the
   program asks for by id. One GPU and one display: digital vibrance level 0..63 (kept), GPU
   temperature 55 °C and GPU load 37 %. */
#include "stub.h"

typedef struct { uint32_t version; int32_t current, min, max; } DVC_INFO;
typedef struct { uint32_t version, count; int32_t sensors[15]; } THERMAL;
typedef struct { uint32_t version, flags; uint32_t usage[16]; } PSTATES;

#define GPU ((void *)0x6770)
#define DISPLAY ((void *)0x6469)
static int dvc_level;

static int32_t Initialize(void) { return 0; }
static int32_t EnumNvidiaDisplayHandle(int32_t index, void **display)
{
    if (index != 0) return -7;   /* NVAPI_END_ENUMERATION */
    *display = DISPLAY;
    return 0;
}
static int32_t GetDVCInfo(void *display, int32_t output, DVC_INFO *info)
{
    (void)output;
    if (display != DISPLAY) return -5;
    info->current = dvc_level; info->min = 0; info->max = 63;
    return 0;
}
static int32_t SetDVCLevel(void *display, int32_t output, int32_t level)
{
    if (display != DISPLAY) return -5;
    dvc_level = level;
    stub_log("NvAPI_SetDVCLevel %d %d", output, level);
    return 0;
}
static int32_t EnumPhysicalGPUs(void **gpus, int32_t *count) { gpus[0] = GPU; *count = 1; return 0; }
static int32_t GetThermalSettings(void *gpu, int32_t sensor, THERMAL *t)
{
    (void)sensor;
    if (gpu != GPU) return -5;
    t->count = 1;
    memset(t->sensors, 0, sizeof t->sensors);
    t->sensors[0] = 1; t->sensors[2] = 127; t->sensors[3] = 55; t->sensors[4] = 1;
    return 0;
}
static int32_t GetDynamicPstatesInfoEx(void *gpu, PSTATES *p)
{
    if (gpu != GPU) return -5;
    p->flags = 1;
    memset(p->usage, 0, sizeof p->usage);
    p->usage[0] = 1; p->usage[1] = 37;
    return 0;
}

void *nvapi_QueryInterface(uint32_t id)
{
    switch (id) {
    case 0x0150E828: return (void *)Initialize;
    case 0x9ABDD40D: return (void *)EnumNvidiaDisplayHandle;
    case 0x4085DE45: return (void *)GetDVCInfo;
    case 0x172409B4: return (void *)SetDVCLevel;
    case 0xE5AC921F: return (void *)EnumPhysicalGPUs;
    case 0xE3640A56: return (void *)GetThermalSettings;
    case 0x60DED2ED: return (void *)GetDynamicPstatesInfoEx;
    }
    return NULL;
}
