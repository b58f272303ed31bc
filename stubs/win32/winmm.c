/* Stand-in for winmm.dll: the multimedia timer resolution calls. */
#include "stub.h"

uint32_t timeBeginPeriod(uint32_t ms) { stub_log("timeBeginPeriod %u", ms); return 0; }
uint32_t timeEndPeriod(uint32_t ms) { stub_log("timeEndPeriod %u", ms); return 0; }
