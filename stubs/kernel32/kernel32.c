/*
 * STAND-IN for kernel32.dll's GlobalMemoryStatusEx under Mono on Linux: fills the caller's
 * MEMORYSTATUSEX from /proc/meminfo. Mapped by the dllmap in stubs/SwiftTune.exe.config.
 */
#include <stdio.h>
#include <string.h>

typedef struct {
    unsigned int dwLength, dwMemoryLoad;
    unsigned long long ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
        ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char key[64];
    unsigned long long kb, total = 0, avail = 0, swap = 0, swapFree = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (f == NULL || m == NULL || m->dwLength != sizeof(MEMORYSTATUSEX)) { if (f) fclose(f); return 0; }
    while (fscanf(f, "%63s %llu kB\n", key, &kb) == 2) {
        if (strcmp(key, "MemTotal:") == 0) total = kb * 1024;
        else if (strcmp(key, "MemAvailable:") == 0) avail = kb * 1024;
        else if (strcmp(key, "SwapTotal:") == 0) swap = kb * 1024;
        else if (strcmp(key, "SwapFree:") == 0) swapFree = kb * 1024;
    }
    fclose(f);
    if (total == 0) return 0;
    m->dwMemoryLoad = (unsigned int)((total - avail) * 100 / total);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->ullTotalPageFile = total + swap;
    m->ullAvailPageFile = avail + swapFree;
    m->ullTotalVirtual = 0x7FFFFFFE0000ULL;
    m->ullAvailVirtual = 0x7FFFFFFE0000ULL;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}
