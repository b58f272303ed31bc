/* Stand-in for ntdll.dll: NtSetSystemInformation (the memory-list command that purges the standby list). */
#include "stub.h"

int32_t NtSetSystemInformation(int32_t infoClass, const void *info, uint32_t length)
{
    if (length == 4) stub_log("NtSetSystemInformation class=%d command=%d", infoClass, *(const int32_t *)info);
    else stub_log("NtSetSystemInformation class=%d length=%u", infoClass, length);
    return 0; /* STATUS_SUCCESS */
}
