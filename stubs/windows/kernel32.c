/*
 * Stand-in for Windows' kernel32.dll, for running the launcher under Mono on Linux.
 * It holds only the calls the launcher makes that Windows alone answers:
 * GlobalMemoryStatusEx (from sysinfo()) and IsProcessorFeaturePresent (AVX2 only).
 * Mono sends kernel32.dll to __Internal, so this library is loaded with LD_PRELOAD.
 */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>
#include <sys/sysinfo.h>

/* MEMORYSTATUSEX, field for field. */
typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* The user part of a 64-bit process's address space on Windows. */
#define USER_SPACE 0x00007FFFFFFE0000ULL

/* Bytes of address space this process has taken, from /proc/self/statm. */
static uint64_t taken(void)
{
    unsigned long pages = 0;
    FILE *f = fopen("/proc/self/statm", "r");
    if (f) {
        if (fscanf(f, "%lu", &pages) != 1) pages = 0;
        fclose(f);
    }
    return (uint64_t)pages * (uint64_t)sysconf(_SC_PAGESIZE);
}

/* RAM as RAM; the page file as the commit limit, RAM plus swap, as Windows reports it. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *s)
{
    struct sysinfo i;
    if (s == NULL || s->dwLength != sizeof(MEMORYSTATUSEX) || sysinfo(&i) != 0) return 0;
    uint64_t unit = i.mem_unit ? i.mem_unit : 1;
    s->ullTotalPhys = (uint64_t)i.totalram * unit;
    s->ullAvailPhys = ((uint64_t)i.freeram + i.bufferram) * unit;
    s->ullTotalPageFile = ((uint64_t)i.totalram + i.totalswap) * unit;
    s->ullAvailPageFile = s->ullAvailPhys + (uint64_t)i.freeswap * unit;
    s->dwMemoryLoad = s->ullTotalPhys ? (uint32_t)(100 - s->ullAvailPhys * 100 / s->ullTotalPhys) : 0;
    s->ullTotalVirtual = USER_SPACE;
    uint64_t used = taken();
    s->ullAvailVirtual = used < USER_SPACE ? USER_SPACE - used : 0;
    s->ullAvailExtendedVirtual = 0;
    return 1;
}

/* PF_AVX2_INSTRUCTIONS_AVAILABLE; every other feature is answered false. */
#define PF_AVX2_INSTRUCTIONS_AVAILABLE 40

int IsProcessorFeaturePresent(uint32_t feature)
{
#if defined(__x86_64__) || defined(__i386__)
    __builtin_cpu_init();
    if (feature == PF_AVX2_INSTRUCTIONS_AVAILABLE) return __builtin_cpu_supports("avx2") ? 1 : 0;
#endif
    (void)feature;
    return 0;
}
