/* Stand-in for psapi.dll: emptying a process's working set (RAM trim) only logs the call. */
#include "stub.h"

BOOL EmptyWorkingSet(HANDLE process) { stub_log("EmptyWorkingSet %p", process); return 1; }
