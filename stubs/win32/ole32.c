/* Stand-in for ole32.dll and the Core Audio COM objects behind it: CoCreateInstance hands back
   the device enumerator (MMDeviceEnumerator) and the policy config (PolicyConfigClient) as C objects
   with the vtables of exactly the interfaces the program calls. One plain device state: two render
   devices and one capture device (id, name, mute, volume), the default render device, and the
   audio sessions of two apps (this process and its parent) with their volumes.
   Unused vtable slots answer E_NOTIMPL; reference counts are not kept (the objects are static). */
#include "stub.h"
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct Obj { void **vt; struct Obj *unk; int i; } Obj;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define CLASS_E_NOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_MMDeviceEnumerator = {0xBCDE0395, 0xE52F, 0x467C, {0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E}};
static const GUID CLSID_PolicyConfigClient = {0x870AF99C, 0x171D, 0x4F9E, {0xAF, 0x0D, 0xE6, 0x3D, 0xF4, 0x0C, 0x2B, 0xC9}};
static const GUID IID_IMMDeviceEnumerator = {0xA95664D2, 0x9614, 0x4F35, {0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6}};
static const GUID IID_IMMDeviceCollection = {0x0BD7A1BE, 0x7A1A, 0x44DB, {0x83, 0x97, 0xCC, 0x53, 0x92, 0x38, 0x7B, 0x5E}};
static const GUID IID_IMMDevice = {0xD666063F, 0x1587, 0x4E43, {0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F}};
static const GUID IID_IPropertyStore = {0x886D8EEB, 0x8CF2, 0x4446, {0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBC, 0xF9, 0x9F}};
static const GUID IID_IAudioEndpointVolume = {0x5CDF2C82, 0x841E, 0x4546, {0x97, 0x22, 0x0C, 0xF7, 0x40, 0x78, 0x22, 0x9A}};
static const GUID IID_IAudioSessionManager2 = {0x77AA99A0, 0x1BD6, 0x484F, {0x8B, 0xC7, 0x2C, 0x65, 0x4C, 0x9A, 0x9B, 0x6F}};
static const GUID IID_IAudioSessionEnumerator = {0xE2F5BB11, 0x0570, 0x40CA, {0xAC, 0xDD, 0x3A, 0xA0, 0x12, 0x77, 0xDE, 0xE8}};
static const GUID IID_IAudioSessionControl = {0xF4B1A599, 0x7266, 0x4319, {0xA8, 0xCA, 0xE7, 0x0A, 0xCB, 0x11, 0xE8, 0xCD}};
static const GUID IID_IAudioSessionControl2 = {0xBFB7FF88, 0x7239, 0x4FC9, {0x8F, 0xA2, 0x07, 0xC9, 0x50, 0xBE, 0x9C, 0x6D}};
static const GUID IID_ISimpleAudioVolume = {0x87CE5498, 0x68D6, 0x44E5, {0x92, 0x15, 0x6D, 0xA4, 0x7E, 0xF8, 0x83, 0xD8}};
static const GUID IID_IPolicyConfig = {0xF8679F50, 0x850A, 0x41CF, {0x9C, 0x72, 0x43, 0x0F, 0x29, 0x02, 0x90, 0xC8}};

static int eq(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/* ---- device state: 0 and 1 render, 2 capture ---- */
static const char *dev_id[3] = {"{0.0.0.00000000}.{stub-render-speakers}", "{0.0.0.00000000}.{stub-render-headset}", "{0.0.1.00000000}.{stub-capture-mic}"};
static const char *dev_name[3] = {"Lautsprecher (Stub Audio)", "Headset (Stub USB Audio)", "Mikrofon (Stub USB Audio)"};
static int dev_mute[3];
static int default_render;
static float sess_vol[2] = {1.0f, 0.5f};

static WCHAR *wdup(const char *s)
{
    size_t n = strlen(s);
    WCHAR *w = malloc((n + 1) * sizeof(WCHAR));
    for (size_t i = 0; i <= n; i++) w[i] = (unsigned char)s[i];
    return w;
}

static int wis(const WCHAR *w, const char *s)
{
    if (!w) return 0;
    for (; *s; s++, w++) if (*w != (unsigned char)*s) return 0;
    return *w == 0;
}

static void wlog(char *buf, const WCHAR *w)
{
    int i = 0;
    for (; w && w[i] && i < 127; i++) buf[i] = (char)w[i];
    buf[i] = 0;
}

static HRESULT notimpl(void) { return E_NOTIMPL; }
static uint32_t addref(Obj *o) { return 1; }

/* ---- objects (filled in below, once their vtables exist) ---- */
static Obj enumerator, policy, coll[2], dev[3], store[3], epv[3], manager, sessions, sess[2], simple[2];

static HRESULT qi(Obj *o, const GUID *iid, void **ppv)
{
    const GUID *own[2] = {0, 0};
    if (o == &enumerator) own[0] = &IID_IMMDeviceEnumerator;
    else if (o == &policy) own[0] = &IID_IPolicyConfig;
    else if (o == &coll[0] || o == &coll[1]) own[0] = &IID_IMMDeviceCollection;
    else if (o >= dev && o < dev + 3) own[0] = &IID_IMMDevice;
    else if (o >= store && o < store + 3) own[0] = &IID_IPropertyStore;
    else if (o >= epv && o < epv + 3) own[0] = &IID_IAudioEndpointVolume;
    else if (o == &manager) own[0] = &IID_IAudioSessionManager2;
    else if (o == &sessions) own[0] = &IID_IAudioSessionEnumerator;
    else if (o >= simple && o < simple + 2) own[0] = &IID_ISimpleAudioVolume;
    else if (o >= sess && o < sess + 2) {
        own[0] = &IID_IAudioSessionControl; own[1] = &IID_IAudioSessionControl2;
        if (eq(iid, &IID_ISimpleAudioVolume)) { *ppv = &simple[o->i]; return S_OK; }
    }
    if (eq(iid, &IID_IUnknown)) { *ppv = o->unk; return S_OK; }
    if ((own[0] && eq(iid, own[0])) || (own[1] && eq(iid, own[1]))) { *ppv = o; return S_OK; }
    *ppv = 0;
    return E_NOINTERFACE;
}

/* IMMDeviceEnumerator */
static HRESULT en_EnumAudioEndpoints(Obj *o, int flow, DWORD mask, Obj **out)
{
    if (flow != 0 && flow != 1) return E_INVALIDARG;
    *out = &coll[flow];
    return S_OK;
}
static HRESULT en_GetDefaultAudioEndpoint(Obj *o, int flow, int role, Obj **out)
{
    if (flow != 0 && flow != 1) { *out = 0; return E_NOTFOUND; }
    *out = &dev[flow == 0 ? default_render : 2];
    return S_OK;
}

/* IMMDeviceCollection: render holds devices 0 and 1, capture device 2 */
static HRESULT co_GetCount(Obj *o, uint32_t *n) { *n = o->i == 0 ? 2 : 1; return S_OK; }
static HRESULT co_Item(Obj *o, uint32_t i, Obj **out)
{
    uint32_t n; co_GetCount(o, &n);
    if (i >= n) { *out = 0; return E_INVALIDARG; }
    *out = &dev[o->i == 0 ? i : 2];
    return S_OK;
}

/* IMMDevice */
static HRESULT de_Activate(Obj *o, const GUID *iid, DWORD ctx, void *params, void **out)
{
    if (eq(iid, &IID_IAudioEndpointVolume)) { *out = &epv[o->i]; return S_OK; }
    if (eq(iid, &IID_IAudioSessionManager2) && o->i < 2) { *out = &manager; return S_OK; }
    *out = 0;
    return E_NOINTERFACE;
}
static HRESULT de_OpenPropertyStore(Obj *o, DWORD access, Obj **out) { *out = &store[o->i]; return S_OK; }
static HRESULT de_GetId(Obj *o, WCHAR **out) { *out = wdup(dev_id[o->i]); return S_OK; }

/* IPropertyStore: every key answers with the friendly name (VT_LPWSTR) */
typedef struct { uint16_t vt, r1, r2, r3; void *p; void *p2; } PROPVARIANT;
static HRESULT ps_GetValue(Obj *o, const void *key, PROPVARIANT *pv)
{
    memset(pv, 0, sizeof *pv);
    pv->vt = 31;
    pv->p = wdup(dev_name[o->i]);
    return S_OK;
}

/* IAudioEndpointVolume */
static HRESULT ev_SetMute(Obj *o, BOOL mute, const GUID *ctx)
{
    stub_log("IAudioEndpointVolume.SetMute %s %d", dev_id[o->i], mute ? 1 : 0);
    dev_mute[o->i] = mute ? 1 : 0;
    return S_OK;
}
static HRESULT ev_GetMute(Obj *o, BOOL *mute) { *mute = dev_mute[o->i]; return S_OK; }

/* IAudioSessionManager2 / IAudioSessionEnumerator */
static HRESULT sm_GetSessionEnumerator(Obj *o, Obj **out) { *out = &sessions; return S_OK; }
static HRESULT se_GetCount(Obj *o, int *n) { *n = 2; return S_OK; }
static HRESULT se_GetSession(Obj *o, int i, Obj **out)
{
    if (i < 0 || i >= 2) { *out = 0; return E_INVALIDARG; }
    *out = &sess[i];
    return S_OK;
}

/* IAudioSessionControl2: session 0 belongs to this process, session 1 to its parent */
static HRESULT sc_GetProcessId(Obj *o, DWORD *pid) { *pid = o->i == 0 ? (DWORD)getpid() : (DWORD)getppid(); return S_OK; }
static HRESULT sc_IsSystemSoundsSession(Obj *o) { return S_FALSE; }

/* ISimpleAudioVolume */
static HRESULT sv_SetMasterVolume(Obj *o, float v, const GUID *ctx)
{
    stub_log("ISimpleAudioVolume.SetMasterVolume %d %.2f", o->i == 0 ? (int)getpid() : (int)getppid(), v);
    sess_vol[o->i] = v;
    return S_OK;
}
static HRESULT sv_GetMasterVolume(Obj *o, float *v) { *v = sess_vol[o->i]; return S_OK; }

/* IPolicyConfig */
static HRESULT pc_SetDefaultEndpoint(Obj *o, const WCHAR *id, int role)
{
    char buf[128];
    wlog(buf, id);
    for (int i = 0; i < 2; i++)
        if (wis(id, dev_id[i])) {
            stub_log("IPolicyConfig.SetDefaultEndpoint %s %d", buf, role);
            default_render = i;
            return S_OK;
        }
    return E_NOTFOUND;
}

#define UNK (void *)qi, (void *)addref, (void *)addref
#define N (void *)notimpl
/* slot numbers as in the Windows headers; 0-2 are IUnknown, the rest not listed answer E_NOTIMPL */
static void *vt_enum[8] = {UNK, [3 ... 7] = N, [3] = (void *)en_EnumAudioEndpoints, [4] = (void *)en_GetDefaultAudioEndpoint};
static void *vt_coll[5] = {UNK, [3] = (void *)co_GetCount, [4] = (void *)co_Item};
static void *vt_dev[7] = {UNK, [3 ... 6] = N, [3] = (void *)de_Activate, [4] = (void *)de_OpenPropertyStore, [5] = (void *)de_GetId};
static void *vt_store[8] = {UNK, [3 ... 7] = N, [5] = (void *)ps_GetValue};
static void *vt_epv[19] = {UNK, [3 ... 18] = N, [14] = (void *)ev_SetMute, [15] = (void *)ev_GetMute};
static void *vt_manager[10] = {UNK, [3 ... 9] = N, [5] = (void *)sm_GetSessionEnumerator};
static void *vt_sessions[5] = {UNK, [3] = (void *)se_GetCount, [4] = (void *)se_GetSession};
static void *vt_sess[17] = {UNK, [3 ... 16] = N, [14] = (void *)sc_GetProcessId, [15] = (void *)sc_IsSystemSoundsSession};
static void *vt_simple[7] = {UNK, [3 ... 6] = N, [3] = (void *)sv_SetMasterVolume, [4] = (void *)sv_GetMasterVolume};
static void *vt_policy[15] = {UNK, [3 ... 14] = N, [13] = (void *)pc_SetDefaultEndpoint};

static Obj enumerator = {vt_enum, &enumerator, 0};
static Obj policy = {vt_policy, &policy, 0};
static Obj coll[2] = {{vt_coll, &coll[0], 0}, {vt_coll, &coll[1], 1}};
static Obj dev[3] = {{vt_dev, &dev[0], 0}, {vt_dev, &dev[1], 1}, {vt_dev, &dev[2], 2}};
static Obj store[3] = {{vt_store, &store[0], 0}, {vt_store, &store[1], 1}, {vt_store, &store[2], 2}};
static Obj epv[3] = {{vt_epv, &epv[0], 0}, {vt_epv, &epv[1], 1}, {vt_epv, &epv[2], 2}};
static Obj manager = {vt_manager, &manager, 0};
static Obj sessions = {vt_sessions, &sessions, 0};
static Obj sess[2] = {{vt_sess, &sess[0], 0}, {vt_sess, &sess[1], 1}};
static Obj simple[2] = {{vt_simple, &sess[0], 0}, {vt_simple, &sess[1], 1}};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, DWORD ctx, const GUID *iid, void **ppv)
{
    if (eq(clsid, &CLSID_MMDeviceEnumerator)) return qi(&enumerator, iid, ppv);
    if (eq(clsid, &CLSID_PolicyConfigClient)) return qi(&policy, iid, ppv);
    *ppv = 0;
    return CLASS_E_NOTREG;
}

HRESULT PropVariantClear(PROPVARIANT *pv)
{
    if (pv->vt == 31) free(pv->p);
    memset(pv, 0, sizeof *pv);
    return S_OK;
}
