/* Shared helper of the Windows DLL stand-ins: state-changing calls append one line to
   $WIN32_STUB_LOG so that a run or test can see what the program applied. */
#ifndef NORNETO_STUB_H
#define NORNETO_STUB_H
#include <stdio.h>
#include <stdlib.h>
#include <stdarg.h>
#include <string.h>
#include <stdint.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

static void stub_log(const char *fmt, ...)
{
    const char *path = getenv("WIN32_STUB_LOG");
    if (!path || !*path) return;
    FILE *f = fopen(path, "a");
    if (!f) return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}
#endif
