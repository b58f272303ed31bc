/* Stand-in for shell32.dll: the shell notification the icon refresh sends after a new version. */
#include "stub.h"

/* ---- licence: IconRefresh ---- */
void SHChangeNotify(int32_t eventId, uint32_t flags, void *item1, void *item2)
{
    stub_log("SHChangeNotify 0x%08x %u", (unsigned)eventId, (unsigned)flags);
}
