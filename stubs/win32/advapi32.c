/* Stand-in for advapi32.dll: the process token and its privileges (used before the standby purge). */
#include "stub.h"

typedef struct { uint32_t LowPart; int32_t HighPart; } LUID;
typedef struct { LUID Luid; DWORD Attributes; } LUID_AND_ATTRIBUTES;
typedef struct { DWORD PrivilegeCount; LUID_AND_ATTRIBUTES Privileges[1]; } TOKEN_PRIVILEGES;
_Static_assert(sizeof(TOKEN_PRIVILEGES) == 16, "token privileges");
#define STUB_TOKEN ((HANDLE)(intptr_t)0x7001)
#define SE_PROFILE_SINGLE_PROCESS 13u

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    *token = STUB_TOKEN;
    stub_log("OpenProcessToken %p access=0x%x", process, access);
    return 1;
}

/* CharSet.Unicode: the W entry point, the name in UTF-16. Only the privilege the program asks for is known. */
BOOL LookupPrivilegeValueW(const uint16_t *sys, const uint16_t *name, LUID *luid)
{
    static const char want[] = "SeProfileSingleProcessPrivilege";
    int i = 0;
    for (; want[i] && name[i] == (uint16_t)want[i]; i++) ;
    if (want[i] || name[i]) return 0;
    luid->LowPart = SE_PROFILE_SINGLE_PROCESS; luid->HighPart = 0;
    return 1;
}

BOOL AdjustTokenPrivileges(HANDLE token, BOOL disableAll, TOKEN_PRIVILEGES *state, DWORD len, void *prev, DWORD *retLen)
{
    if (token != STUB_TOKEN) return 0;
    for (DWORD i = 0; state && i < state->PrivilegeCount; i++) {
        const LUID_AND_ATTRIBUTES *p = &state->Privileges[i];
        stub_log("AdjustTokenPrivileges %s attr=0x%x disableAll=%d",
                 p->Luid.LowPart == SE_PROFILE_SINGLE_PROCESS && p->Luid.HighPart == 0 ? "SeProfileSingleProcessPrivilege" : "?",
                 p->Attributes, disableAll);
    }
    return 1;
}
