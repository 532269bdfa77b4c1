/* Stand-in for the four kernel32 functions the launcher calls, which Mono's own kernel32 mapping
 * lacks: OpenProcess, CloseHandle, K32GetProcessMemoryInfo (read from /proc) and
 * SetThreadExecutionState. belvirel.exe.config maps kernel32.dll to this library. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint32_t Size, PageFaults;
    size_t PeakWorkingSet, WorkingSet, PeakPagedPool, PagedPool, PeakNonPagedPool, NonPagedPool,
        Pagefile, PeakPagefile, Private;
} Counters;

static uint32_t execution_state;

/* A handle is the process id itself; 0 when no such process exists. */
intptr_t OpenProcess(uint32_t rights, int inherit, int id)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", id);
    return id > 0 && access(path, F_OK) == 0 ? id : 0;
}

int CloseHandle(intptr_t handle) { return handle != 0; }

/* The kB figures of the named fields in one /proc file, summed. */
static size_t kilobytes(int id, const char *file, const char *const names[])
{
    char path[64], line[256];
    size_t total = 0, value;
    snprintf(path, sizeof path, "/proc/%d/%s", id, file);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        for (int i = 0; names[i]; i++) {
            size_t n = strlen(names[i]);
            if (strncmp(line, names[i], n) == 0 && line[n] == ':' && sscanf(line + n + 1, "%zu", &value) == 1)
                total += value;
        }
    fclose(f);
    return total * 1024;
}

int K32GetProcessMemoryInfo(intptr_t process, Counters *counters, uint32_t size)
{
    static const char *const peak[] = {"VmHWM", NULL}, *const rss[] = {"VmRSS", NULL},
        *const swap[] = {"VmSwap", NULL}, *const private_[] = {"Private_Clean", "Private_Dirty", "SwapPss", NULL};
    if (process <= 0 || size < sizeof(Counters)) return 0;
    memset(counters, 0, sizeof(Counters));
    counters->Size = sizeof(Counters);
    counters->PeakWorkingSet = kilobytes((int)process, "status", peak);
    counters->WorkingSet = kilobytes((int)process, "status", rss);
    counters->Pagefile = counters->PeakPagefile = kilobytes((int)process, "status", swap);
    counters->Private = kilobytes((int)process, "smaps_rollup", private_);
    return counters->WorkingSet > 0;
}

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    execution_state = flags;
    return previous;
}
