/*
 * Stand-in for the device's native DLLs: Coredll.dll (also spelled coredll.dll), toolhelp.dll and
 * PAC_Private.dll. One library, loaded under each name (libCoredll.so and its links). It does the
 * work on this machine where it can: processes from /proc, memory from /proc/meminfo, named events
 * and mappings in shared memory (so they work between processes), the fixed version block of a real
 * file, and an EEPROM image file. There are no windows, and the NDIS rebind is only acknowledged.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <linux/futex.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE_MS 0xFFFFFFFF

/* ---- handles: small positive numbers, so callers that declare them as int work too ---- */

enum { H_FREE, H_EVENT, H_MAPPING, H_SNAPSHOT, H_PROCESS, H_NDIS, H_SERVICE };

typedef struct {
    int magic;
    int manual;
    int signaled;
} event_t;

typedef struct {
    int pid, ppid, threads;
    char name[260];
} proc_t;

typedef struct {
    int type;
    event_t *ev;
    char name[300];
    size_t size;
    proc_t *procs;
    int nprocs, cursor, pid;
} handle_t;

#define MAXH 1024
static handle_t handles[MAXH];
static pthread_mutex_t hlock = PTHREAD_MUTEX_INITIALIZER;

static intptr_t new_handle(int type)
{
    pthread_mutex_lock(&hlock);
    for (int i = 0; i < MAXH; i++) {
        if (handles[i].type == H_FREE) {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].type = type;
            pthread_mutex_unlock(&hlock);
            return i + 1;
        }
    }
    pthread_mutex_unlock(&hlock);
    return 0;
}

static handle_t *get(intptr_t h, int type)
{
    uint32_t i = (uint32_t)h;
    if (i < 1 || i > MAXH || handles[i - 1].type != type) return NULL;
    return &handles[i - 1];
}

static void shm_name(char *out, size_t n, const char *prefix, const char *name)
{
    snprintf(out, n, "/%s%s", prefix, name);
    for (char *p = out + 1; *p; p++)
        if (*p == '/' || *p == '\\') *p = '_';
}

/* The device's paths use '\'; this machine's use '/'. */
static void unix_path(char *out, size_t n, const char *path)
{
    snprintf(out, n, "%s", path);
    for (char *p = out; *p; p++)
        if (*p == '\\') *p = '/';
}

int CloseHandle(intptr_t h)
{
    uint32_t i = (uint32_t)h;
    if (i < 1 || i > MAXH) return 0;
    handle_t *e = &handles[i - 1];
    if (e->type == H_FREE) return 0;
    if (e->type == H_EVENT) munmap(e->ev, sizeof(event_t));
    if (e->type == H_SNAPSHOT) free(e->procs);
    e->type = H_FREE;
    return 1;
}

/* ---- memory ---- */

typedef struct {
    uint32_t dwLength, dwMemoryLoad, dwTotalPhys, dwAvailPhys;
    uint32_t dwTotalPageFile, dwAvailPageFile, dwTotalVirtual, dwAvailVirtual;
} MEMORYSTATUS;

static uint64_t meminfo(const char *key)
{
    FILE *f = fopen("/proc/meminfo", "r");
    char line[256];
    uint64_t v = 0;
    size_t n = strlen(key);
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, n) == 0 && line[n] == ':') { v = strtoull(line + n + 1, NULL, 10) * 1024; break; }
    fclose(f);
    return v;
}

static uint32_t clamp32(uint64_t v) { return v > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)v; }

/* The fields are 32 bits wide. Past 4 GiB the total saturates, as on the device's OS, and the
 * available figure is taken from it so that the used memory stays the real one. */
void GlobalMemoryStatus(MEMORYSTATUS *ms)
{
    uint64_t total = meminfo("MemTotal"), avail = meminfo("MemAvailable");
    uint64_t used = total - avail;
    uint64_t swapTotal = meminfo("SwapTotal"), swapFree = meminfo("SwapFree");
    ms->dwLength = sizeof *ms;
    ms->dwMemoryLoad = total ? (uint32_t)(used * 100 / total) : 0;
    ms->dwTotalPhys = clamp32(total);
    ms->dwAvailPhys = ms->dwTotalPhys - clamp32(used < ms->dwTotalPhys ? used : ms->dwTotalPhys);
    ms->dwTotalPageFile = clamp32(swapTotal);
    ms->dwAvailPageFile = clamp32(swapFree);
    ms->dwTotalVirtual = 0xFFFFFFFFu;
    ms->dwAvailVirtual = 0xFFFFFFFFu;
}

/* ---- processes (toolhelp) ---- */

static void proc_name(int pid, char *out, size_t n)
{
    char path[64], buf[4096];
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    int fd = open(path, O_RDONLY);
    ssize_t len = fd >= 0 ? read(fd, buf, sizeof buf - 1) : -1;
    if (fd >= 0) close(fd);
    out[0] = 0;
    if (len > 0) {
        buf[len] = 0;
        const char *arg0 = buf, *base = strrchr(arg0, '/');
        base = base ? base + 1 : arg0;
        snprintf(out, n, "%s", base);
        /* A managed program runs as "mono [options] program.exe": it is listed by its exe. */
        if (strncmp(base, "mono", 4) == 0) {
            for (const char *a = buf + strlen(buf) + 1; a < buf + len; a += strlen(a) + 1) {
                if (a[0] == '-') continue;
                const char *b = strrchr(a, '/');
                snprintf(out, n, "%s", b ? b + 1 : a);
                break;
            }
        }
    }
    if (!out[0]) {
        snprintf(path, sizeof path, "/proc/%d/comm", pid);
        FILE *f = fopen(path, "r");
        if (f) { if (fgets(out, (int)n, f)) out[strcspn(out, "\n")] = 0; fclose(f); }
    }
}

static int proc_stat(int pid, int *ppid, int *threads)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t len = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[len] = 0;
    char *p = strrchr(buf, ')');
    if (!p) return 0;
    /* after ")": state ppid ... with num_threads the 18th field */
    char *tok = strtok(p + 2, " ");
    for (int field = 3; tok; field++, tok = strtok(NULL, " ")) {
        if (field == 4) *ppid = atoi(tok);
        if (field == 20) { *threads = atoi(tok); return 1; }
    }
    return 0;
}

intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)flags; (void)pid;
    DIR *d = opendir("/proc");
    if (!d) return -1;
    intptr_t h = new_handle(H_SNAPSHOT);
    handle_t *s = get(h, H_SNAPSHOT);
    if (!s) { closedir(d); return -1; }
    int cap = 256;
    s->procs = calloc(cap, sizeof(proc_t));
    struct dirent *de;
    while ((de = readdir(d))) {
        if (!isdigit((unsigned char)de->d_name[0])) continue;
        proc_t p = { atoi(de->d_name), 0, 0, "" };
        if (!proc_stat(p.pid, &p.ppid, &p.threads)) continue;
        proc_name(p.pid, p.name, sizeof p.name);
        if (s->nprocs == cap) s->procs = realloc(s->procs, (cap *= 2) * sizeof(proc_t));
        s->procs[s->nprocs++] = p;
    }
    closedir(d);
    return h;
}

int CloseToolhelp32Snapshot(intptr_t h) { return CloseHandle(h); }

/* Fills the 564-byte PROCESSENTRY32: pid at 8, threads at 20, parent at 24, UTF-16 name at 36. */
static int fill_entry(intptr_t h, uint8_t *pe)
{
    handle_t *s = get(h, H_SNAPSHOT);
    if (!s || s->cursor >= s->nprocs) return 0;
    proc_t *p = &s->procs[s->cursor++];
    uint32_t size;
    memcpy(&size, pe, 4);
    memset(pe + 4, 0, 564 - 4);
    uint32_t v = (uint32_t)p->pid;
    memcpy(pe + 8, &v, 4);
    v = (uint32_t)p->threads;
    memcpy(pe + 20, &v, 4);
    v = (uint32_t)p->ppid;
    memcpy(pe + 24, &v, 4);
    for (int i = 0; p->name[i] && i < 259; i++) {
        pe[36 + i * 2] = (uint8_t)p->name[i];
        pe[36 + i * 2 + 1] = 0;
    }
    return 1;
}

int Process32First(intptr_t h, uint8_t *pe)
{
    handle_t *s = get(h, H_SNAPSHOT);
    if (!s) return 0;
    s->cursor = 0;
    return fill_entry(h, pe);
}

int Process32Next(intptr_t h, uint8_t *pe) { return fill_entry(h, pe); }

intptr_t OpenProcess(int flags, int inherit, int pid)
{
    (void)flags; (void)inherit;
    if (kill(pid, 0) != 0 && errno == ESRCH) return 0;
    intptr_t h = new_handle(H_PROCESS);
    handle_t *p = get(h, H_PROCESS);
    if (p) p->pid = pid;
    return h;
}

int TerminateProcess(intptr_t h, uint32_t code)
{
    (void)code;
    handle_t *p = get(h, H_PROCESS);
    return p && kill(p->pid, SIGKILL) == 0;
}

/* ---- windows: this machine has none of the device's windows ---- */

intptr_t FindWindow(intptr_t cls, const char *title) { (void)cls; (void)title; return 0; }
int SendMessage(intptr_t hwnd, uint32_t msg, int wp, int lp) { (void)hwnd; (void)msg; (void)wp; (void)lp; return 0; }

/* ---- named events, in shared memory so that they work between processes; waiters sleep on a
 * futex, which keeps no state of theirs, so a process that dies while waiting leaves nothing behind ---- */

#define EV_MAGIC 0x45564e54

static void init_event(event_t *e, int manual, int initial)
{
    e->manual = manual;
    e->signaled = initial;
    __atomic_store_n(&e->magic, EV_MAGIC, __ATOMIC_RELEASE);
}

/* An existing event of that name is opened as it is; its initial state is not changed. */
intptr_t CreateEvent(intptr_t attrs, int manual, int initial, const char *name)
{
    (void)attrs;
    event_t *e;
    if (name && *name) {
        char nm[300];
        shm_name(nm, sizeof nm, "ceevent_", name);
        int fd = shm_open(nm, O_RDWR | O_CREAT | O_EXCL, 0666), created = fd >= 0;
        if (!created) fd = shm_open(nm, O_RDWR, 0666);
        if (fd < 0) return 0;
        if (created && ftruncate(fd, sizeof(event_t)) != 0) { close(fd); return 0; }
        e = mmap(NULL, sizeof(event_t), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
        close(fd);
        if (e == MAP_FAILED) return 0;
        if (created) init_event(e, manual, initial);
        else
            for (int i = 0; i < 1000 && __atomic_load_n(&e->magic, __ATOMIC_ACQUIRE) != EV_MAGIC; i++) usleep(1000);
    } else {
        e = mmap(NULL, sizeof(event_t), PROT_READ | PROT_WRITE, MAP_SHARED | MAP_ANONYMOUS, -1, 0);
        if (e == MAP_FAILED) return 0;
        init_event(e, manual, initial);
    }
    intptr_t h = new_handle(H_EVENT);
    handle_t *he = get(h, H_EVENT);
    if (!he) { munmap(e, sizeof(event_t)); return 0; }
    he->ev = e;
    return h;
}

/* func: 1 pulse, 2 reset, 3 set */
int EventModify(intptr_t h, int func)
{
    handle_t *he = get(h, H_EVENT);
    if (!he) return 0;
    event_t *e = he->ev;
    if (func == 3 || func == 1) {
        __atomic_store_n(&e->signaled, 1, __ATOMIC_SEQ_CST);
        syscall(SYS_futex, &e->signaled, FUTEX_WAKE, INT32_MAX, NULL, NULL, 0);
    }
    if (func == 2 || func == 1) __atomic_store_n(&e->signaled, 0, __ATOMIC_SEQ_CST);
    return 1;
}

uint32_t WaitForSingleObject(intptr_t h, uint32_t ms)
{
    handle_t *he = get(h, H_EVENT);
    if (!he) return WAIT_FAILED;
    event_t *e = he->ev;
    struct timespec now, until;
    clock_gettime(CLOCK_MONOTONIC, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    for (;;) {
        int one = 1;
        if (e->manual ? __atomic_load_n(&e->signaled, __ATOMIC_SEQ_CST) == 1
                      : __atomic_compare_exchange_n(&e->signaled, &one, 0, 0, __ATOMIC_SEQ_CST, __ATOMIC_SEQ_CST))
            return WAIT_OBJECT_0;
        struct timespec left, *timeout = NULL;
        if (ms != INFINITE_MS) {
            clock_gettime(CLOCK_MONOTONIC, &now);
            left.tv_sec = until.tv_sec - now.tv_sec;
            left.tv_nsec = until.tv_nsec - now.tv_nsec;
            if (left.tv_nsec < 0) { left.tv_sec--; left.tv_nsec += 1000000000L; }
            if (left.tv_sec < 0) return WAIT_TIMEOUT;
            timeout = &left;
        }
        syscall(SYS_futex, &e->signaled, FUTEX_WAIT, 0, timeout, NULL, 0);
    }
}

/* ---- named memory mappings ---- */

typedef struct { void *addr; size_t size; } view_t;
static view_t views[64];

intptr_t CreateFileMapping(intptr_t file, intptr_t attrs, int protect, int sizeHigh, int sizeLow, const char *name)
{
    (void)file; (void)attrs; (void)protect; (void)sizeHigh;
    if (!name || !*name) return 0;
    char nm[300];
    shm_name(nm, sizeof nm, "cemap_", name);
    int fd = shm_open(nm, O_RDWR | O_CREAT, 0666);
    if (fd < 0) return 0;
    struct stat st;
    if (fstat(fd, &st) == 0 && st.st_size < sizeLow && ftruncate(fd, sizeLow) != 0) { close(fd); return 0; }
    close(fd);
    intptr_t h = new_handle(H_MAPPING);
    handle_t *m = get(h, H_MAPPING);
    if (!m) return 0;
    snprintf(m->name, sizeof m->name, "%s", nm);
    m->size = (size_t)sizeLow;
    return h;
}

void *MapViewOfFile(intptr_t h, int access, int offHigh, int offLow, int bytes)
{
    (void)access; (void)offHigh;
    handle_t *m = get(h, H_MAPPING);
    if (!m) return NULL;
    size_t size = bytes > 0 ? (size_t)bytes : m->size;
    int fd = shm_open(m->name, O_RDWR, 0666);
    if (fd < 0) return NULL;
    void *p = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED, fd, offLow);
    close(fd);
    if (p == MAP_FAILED) return NULL;
    pthread_mutex_lock(&hlock);
    for (int i = 0; i < 64; i++)
        if (!views[i].addr) { views[i].addr = p; views[i].size = size; break; }
    pthread_mutex_unlock(&hlock);
    return p;
}

int UnmapViewOfFile(void *addr)
{
    int ok = 0;
    pthread_mutex_lock(&hlock);
    for (int i = 0; i < 64; i++)
        if (views[i].addr == addr) { ok = munmap(addr, views[i].size) == 0; views[i].addr = NULL; break; }
    pthread_mutex_unlock(&hlock);
    return ok;
}

/* ---- files and device I/O: only the NDIS driver "NDS0:" is a device here ---- */

int CreateFile(const char *name, uint32_t access, int share, int sec, int disp, int flags, int tmpl)
{
    (void)access; (void)share; (void)sec; (void)disp; (void)flags; (void)tmpl;
    if (name && strcmp(name, "NDS0:") == 0) return (int)new_handle(H_NDIS);
    return -1;
}

#define IOCTL_NDIS_REBIND_ADAPTER 0x17002E

/* The rebind of a named adapter is acknowledged; this machine's network is left alone. */
int DeviceIoControl(int h, int code, void *in, int inSize, void *out, int outSize, int *returned, void *overlapped)
{
    (void)out; (void)outSize; (void)overlapped;
    if (!get(h, H_NDIS) || code != IOCTL_NDIS_REBIND_ADAPTER || !in || inSize < 2) return 0;
    if (returned) *returned = 0;
    return 1;
}

/* ---- services: kept per process ---- */

int ActivateService(const char *prefix, int info)
{
    (void)info;
    intptr_t h = new_handle(H_SERVICE);
    handle_t *s = get(h, H_SERVICE);
    if (s) snprintf(s->name, sizeof s->name, "%s", prefix ? prefix : "");
    return (int)h;
}

int GetServiceHandle(const char *prefix, const char *dll, int buf)
{
    (void)dll; (void)buf;
    for (int i = 0; i < MAXH; i++)
        if (handles[i].type == H_SERVICE && prefix && strcmp(handles[i].name, prefix) == 0) return i + 1;
    return 0;
}

int DeregisterService(int h) { return get(h, H_SERVICE) ? CloseHandle(h) : 0; }

/* ---- file version: the fixed block (VS_FIXEDFILEINFO, 52 bytes) found in the file ---- */

#define FIXED_SIG 0xFEEF04BDu
#define FIXED_SIZE 52

static int find_fixed(const char *filename, uint8_t *out)
{
    char path[4096];
    unix_path(path, sizeof path, filename);
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *data = len > 0 ? malloc((size_t)len) : NULL;
    int found = 0;
    if (data && fread(data, 1, (size_t)len, f) == (size_t)len) {
        for (long i = 0; i + FIXED_SIZE <= len; i += 4) {
            uint32_t sig;
            memcpy(&sig, data + i, 4);
            if (sig == FIXED_SIG) { if (out) memcpy(out, data + i, FIXED_SIZE); found = 1; break; }
        }
    }
    free(data);
    fclose(f);
    return found;
}

int GetFileVersionInfoSize(const char *filename, intptr_t *handle)
{
    if (handle) *handle = 0;
    return find_fixed(filename, NULL) ? FIXED_SIZE : 0;
}

int GetFileVersionInfo(const char *filename, intptr_t handle, int len, void *buffer)
{
    (void)handle;
    return len >= FIXED_SIZE && find_fixed(filename, buffer);
}

int VerQueryValue(void *block, const char *sub, void **buffer, int *len)
{
    if (!sub || strcmp(sub, "\\") != 0) return 0;
    *buffer = block;
    *len = FIXED_SIZE;
    return 1;
}

/* ---- EEPROM (PAC_Private.dll): an image file, blank is zeros; writes need the enable ---- */

static int eeprom_enabled = 0;

static const char *eeprom_path(void)
{
    const char *p = getenv("PAC_EEPROM_IMAGE");
    return p && *p ? p : "/WindowsCE/EEPROM.bin";
}

int pac_read_memory(uint32_t address, uint8_t *val, uint32_t size, int chk)
{
    (void)chk;
    memset(val, 0, size);
    FILE *f = fopen(eeprom_path(), "rb");
    if (!f) return 1;
    if (fseek(f, (long)address, SEEK_SET) == 0 && fread(val, 1, size, f)) {}
    fclose(f);
    return 1;
}

int pac_write_memory(uint32_t address, const uint8_t *val, uint32_t size, int chk)
{
    (void)chk;
    if (!eeprom_enabled) return 0;
    int fd = open(eeprom_path(), O_RDWR | O_CREAT, 0644);
    if (fd < 0) return 0;
    ssize_t n = pwrite(fd, val, size, (off_t)address);
    close(fd);
    return n == (ssize_t)size;
}

void pac_enable_EEPROM(int enable) { eeprom_enabled = enable != 0; }
