/*
 * Stand-in for the watchdog service's side of SwUpdate's "-Q=N": the CPU-load responder. It waits
 * on the named event BeginEvent, measures this machine's CPU use from /proc/stat over half a
 * second, writes it as UTF-16 text into the mapping that PMCWatchDog.MemMappedFile reads, then
 * sets EndEvent. It runs until it is ended.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

intptr_t CreateEvent(intptr_t attrs, int manual, int initial, const char *name);
int EventModify(intptr_t h, int func);
uint32_t WaitForSingleObject(intptr_t h, uint32_t ms);
intptr_t CreateFileMapping(intptr_t file, intptr_t attrs, int protect, int sizeHigh, int sizeLow, const char *name);
void *MapViewOfFile(intptr_t h, int access, int offHigh, int offLow, int bytes);

/* The names and size that PMCWatchDog.MemMappedFile and Program.QueryCpuUsage use. */
#define MAPPING_NAME "PMCWatchDog_CpuUsage"
#define MAPPING_SIZE 256

static int cpu_times(unsigned long long *busy, unsigned long long *total)
{
    unsigned long long v[8] = { 0 };
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
    fclose(f);
    if (n < 4) return 0;
    *total = 0;
    for (int i = 0; i < 8; i++) *total += v[i];
    *busy = *total - v[3] - v[4];
    return 1;
}

int main(void)
{
    intptr_t begin = CreateEvent(0, 0, 0, "BeginEvent"), end = CreateEvent(0, 0, 0, "EndEvent");
    intptr_t map = CreateFileMapping(-1, 0, 4, 0, MAPPING_SIZE, MAPPING_NAME);
    uint16_t *view = MapViewOfFile(map, 0xF001F, 0, 0, MAPPING_SIZE);
    if (!begin || !end || !view) { fprintf(stderr, "cpuload: cannot open the events or the mapping\n"); return 1; }
    printf("cpuload: answering BeginEvent\n");
    fflush(stdout);
    for (;;) {
        if (WaitForSingleObject(begin, 0xFFFFFFFF) != 0) continue;
        unsigned long long b0, t0, b1, t1;
        int load = 0;
        if (cpu_times(&b0, &t0)) {
            usleep(500000);
            if (cpu_times(&b1, &t1) && t1 > t0) load = (int)((b1 - b0) * 100 / (t1 - t0));
        }
        char text[16];
        int len = snprintf(text, sizeof text, "%d", load);
        memset(view, 0, MAPPING_SIZE);
        for (int i = 0; i < len; i++) view[i] = (uint16_t)text[i];
        EventModify(end, 3);
    }
}
