/*
 * Stand-in for kernel32.dll (Windows) together with the Jaldaren driver device \\.\JaldarenV2.
 * Built by tests/Jaldaren.Tests as libkernel32.dll.so, which the project's DllImport("kernel32.dll")
 * resolves to on Linux.
 *
 * - CreateFileW opens \\.\JaldarenV2 (any other path fails with ERROR_FILE_NOT_FOUND). The handle is a
 *   real file descriptor (one end of a socket pair), since .NET's SafeFileHandle closes it with close();
 *   the device notices the close like a driver's cleanup and revokes that handle's ring.
 * - DeviceIoControl serves the driver's five IOCTLs (Jaldaren.Core.Driver.JaldarenProtocol): a ring
 *   registered in this process (header + data, positions that only grow), whose capture side drains
 *   ReadPos at 48 kHz stereo float (3840 bytes every 10 ms) on its own thread and keeps what it consumed,
 *   and diagnostics counters that count (fills, underruns, bytes copied, ring resets, pin transitions).
 * - ReadProcessMemory/WriteProcessMemory on the own process (an unmapped address fails as on Windows),
 *   GetCurrentProcess, CloseHandle, OutputDebugStringW (appended to $JALDAREN_DEBUGSTRING_LOG if set),
 *   and the priority calls of PriorityPolicy (the state is kept and read back).
 * Errors go to errno, which .NET reads as the last error for SetLastError=true on Unix.
 *
 * Extra exports for tests: JaldarenStub_SetCapture (the capture pin runs from the start),
 * JaldarenStub_Captured, JaldarenStub_ResetCaptured, JaldarenStub_LagMultiplier, JaldarenStub_SetPresent.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/uio.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_BUSY 170
#define ERROR_PARTIAL_COPY 299

#define IOCTL(fn) ((0x22u << 16) | ((fn) << 2))
#define IOCTL_REGISTER_RING IOCTL(0x800)
#define IOCTL_UNREGISTER_RING IOCTL(0x801)
#define IOCTL_RESET_BUFFER IOCTL(0x802)
#define IOCTL_SET_LAG_MULTIPLIER IOCTL(0x803)
#define IOCTL_JALDAREN_GET_DIAG IOCTL(0x804)

#define PERIOD_NS 10000000L  /* one fill every 10 ms ... */
#define FILL_BYTES 3840u     /* ... of 48000 Hz * 2 channels * 4 bytes / 100 */
#define MAX_OPENS 8
#define MAX_KEPT (64u << 20)
#define CURRENT_PROCESS ((intptr_t)-1)

typedef struct { uint32_t WritePos, ReadPos, Gen, Size, Mask; } RingHeader;
typedef struct { uint64_t UserHeaderPtr; uint32_t Size, Mask; } RegisterRingOut;
typedef struct { uint32_t SizeVersion; uint64_t FillUnderruns, FillCount, BytesCopied, RingResets, PinTransitions; } DiagOut;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static int present = 1, running = 1, started;
static int opens[MAX_OPENS], peers[MAX_OPENS], used_slot[MAX_OPENS];
static RingHeader *ring;
static size_t ring_bytes;
static int ring_owner = -1;
static uint32_t gen, lag;
static DiagOut diag;
static uint8_t *kept;
static size_t kept_len, kept_cap;
static uint64_t captured_total;

static int fail(int err) { errno = err; return 0; }

static void revoke_ring(void)
{
    if (!ring) return;
    munmap(ring, ring_bytes);
    ring = NULL;
    ring_owner = -1;
}

static void close_slot(int i)
{
    if (ring_owner == i) revoke_ring();
    close(peers[i]);
    used_slot[i] = 0;
}

/* A slot whose caller side was closed is cleaned up, as a driver's IRP_MJ_CLEANUP would. */
static int slot_alive(int i)
{
    struct pollfd p = { peers[i], POLLRDHUP, 0 };
    if (poll(&p, 1, 0) > 0 && (p.revents & (POLLRDHUP | POLLHUP))) { close_slot(i); return 0; }
    return 1;
}

static int find_slot(intptr_t h)
{
    int found = -1;
    for (int i = 0; i < MAX_OPENS; i++)
        if (used_slot[i] && slot_alive(i) && opens[i] == h) found = i;
    return found;
}

static void keep(const uint8_t *src, uint32_t n)
{
    captured_total += n;
    if (kept_len + n > MAX_KEPT) return;
    if (kept_len + n > kept_cap) {
        size_t cap = kept_cap ? kept_cap * 2 : 1u << 20;
        while (cap < kept_len + n) cap *= 2;
        uint8_t *grown = realloc(kept, cap);
        if (!grown) return;
        kept = grown;
        kept_cap = cap;
    }
    memcpy(kept + kept_len, src, n);
    kept_len += n;
}

/* One capture period: take up to FILL_BYTES whole frames from ReadPos; a short ring is an underrun. */
static void fill(void)
{
    diag.FillCount++;
    if (!ring) { diag.FillUnderruns++; return; }
    uint32_t w = __atomic_load_n(&ring->WritePos, __ATOMIC_ACQUIRE), r = ring->ReadPos, mask = ring->Mask;
    uint32_t avail = (w - r) & mask, n = (avail < FILL_BYTES ? avail : FILL_BYTES) & ~7u;
    if (avail < FILL_BYTES) diag.FillUnderruns++;
    uint8_t *data = (uint8_t *)(ring + 1);
    uint32_t off = r & mask, first = n < mask + 1 - off ? n : mask + 1 - off;
    keep(data + off, first);
    keep(data, n - first);
    diag.BytesCopied += n;
    __atomic_store_n(&ring->ReadPos, r + n, __ATOMIC_RELEASE);
}

static void *capture_thread(void *arg)
{
    (void)arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (;;) {
        next.tv_nsec += PERIOD_NS;
        if (next.tv_nsec >= 1000000000L) { next.tv_nsec -= 1000000000L; next.tv_sec++; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        pthread_mutex_lock(&mu);
        for (int i = 0; i < MAX_OPENS; i++)
            if (used_slot[i]) slot_alive(i);
        if (running) fill();
        pthread_mutex_unlock(&mu);
    }
    return NULL;
}

static int is_device_path(const uint16_t *p)
{
    static const char dev[] = "\\\\.\\jaldarenv2";
    for (int i = 0;; i++) {
        uint16_t c = p[i];
        if (c >= 'A' && c <= 'Z') c += 'a' - 'A';
        if (c != (uint8_t)dev[i]) return 0;
        if (!c) return 1;
    }
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sa, uint32_t disposition,
                     uint32_t flags, intptr_t template_file)
{
    (void)access; (void)share; (void)sa; (void)disposition; (void)flags; (void)template_file;
    int fds[2], err = 0, slot = -1;
    pthread_mutex_lock(&mu);
    if (!started) {
        pthread_t t;
        started = pthread_create(&t, NULL, capture_thread, NULL) == 0;
    }
    for (int i = 0; i < MAX_OPENS; i++)
        if (!used_slot[i] || !slot_alive(i)) { slot = i; break; }
    if (!name || !present || !is_device_path(name)) err = ERROR_FILE_NOT_FOUND;
    else if (slot < 0 || socketpair(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0, fds) != 0) err = ERROR_BUSY;
    else { opens[slot] = fds[0]; peers[slot] = fds[1]; used_slot[slot] = 1; }
    pthread_mutex_unlock(&mu);
    errno = err;
    return err ? -1 : fds[0];
}

int CloseHandle(intptr_t h)
{
    pthread_mutex_lock(&mu);
    int slot = find_slot(h);
    if (slot >= 0) close_slot(slot);
    pthread_mutex_unlock(&mu);
    return close((int)h) == 0 ? 1 : fail(ERROR_INVALID_HANDLE);
}

static int register_ring(int slot, const void *in, uint32_t in_size, void *out, uint32_t out_size, uint32_t *ret)
{
    if (!in || in_size < sizeof(uint32_t)) return ERROR_INVALID_PARAMETER;
    if (!out || out_size < sizeof(RegisterRingOut)) return ERROR_INSUFFICIENT_BUFFER;
    uint32_t size;
    memcpy(&size, in, sizeof size);
    if (size < 4096 || size > (1u << 20) || (size & (size - 1))) return ERROR_INVALID_PARAMETER;
    if (ring) return ERROR_BUSY;
    size_t bytes = sizeof(RingHeader) + size;
    void *p = mmap(NULL, bytes, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (p == MAP_FAILED) return ERROR_INSUFFICIENT_BUFFER;
    ring = p;
    ring_bytes = bytes;
    ring_owner = slot;
    if (++gen == 0) gen = 1;
    *ring = (RingHeader){ 0, 0, gen, size, size - 1 };
    RegisterRingOut o = { (uint64_t)(uintptr_t)ring, size, size - 1 };
    memcpy(out, &o, sizeof o);
    *ret = sizeof o;
    return 0;
}

int DeviceIoControl(intptr_t h, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
                    uint32_t *returned, void *overlapped)
{
    (void)overlapped;
    uint32_t ret = 0;
    int err = 0;
    pthread_mutex_lock(&mu);
    int slot = find_slot(h);
    if (slot < 0) err = ERROR_INVALID_HANDLE;
    else switch (code) {
    case IOCTL_REGISTER_RING:
        err = register_ring(slot, in, in_size, out, out_size, &ret);
        break;
    case IOCTL_UNREGISTER_RING:
    case IOCTL_RESET_BUFFER: /* both revoke the mapping; a reset drops the buffered audio with it */
        if (ring && ring_owner != slot) { err = ERROR_BUSY; break; }
        revoke_ring();
        if (code == IOCTL_RESET_BUFFER) diag.RingResets++;
        break;
    case IOCTL_SET_LAG_MULTIPLIER:
        if (!in || in_size != sizeof lag) { err = ERROR_INVALID_PARAMETER; break; }
        memcpy(&lag, in, sizeof lag);
        break;
    case IOCTL_JALDAREN_GET_DIAG:
        if (!out || out_size < sizeof diag) { err = ERROR_INSUFFICIENT_BUFFER; break; }
        diag.SizeVersion = sizeof diag;
        memcpy(out, &diag, sizeof diag);
        ret = sizeof diag;
        break;
    default:
        err = ERROR_INVALID_FUNCTION;
    }
    pthread_mutex_unlock(&mu);
    if (returned) *returned = ret;
    errno = err;
    return err == 0;
}

/* Own-process copy; process_vm_* turns an unmapped address into a failure instead of a fault. */
static int copy_memory(intptr_t process, void *dst, const void *src, size_t n, size_t *done, int write)
{
    if (done) *done = 0;
    if (process != CURRENT_PROCESS) return fail(ERROR_INVALID_HANDLE);
    struct iovec local = { write ? (void *)src : dst, n }, remote = { write ? dst : (void *)src, n };
    ssize_t got = write ? process_vm_writev(getpid(), &local, 1, &remote, 1, 0)
                        : process_vm_readv(getpid(), &local, 1, &remote, 1, 0);
    if (got < 0 && (errno == ENOSYS || errno == EPERM)) { memcpy(dst, src, n); got = (ssize_t)n; }
    if (got < 0) return fail(ERROR_PARTIAL_COPY);
    if (done) *done = (size_t)got;
    return (size_t)got == n ? 1 : fail(ERROR_PARTIAL_COPY);
}

int ReadProcessMemory(intptr_t process, const void *base, void *buffer, size_t n, size_t *read)
{
    return copy_memory(process, buffer, base, n, read, 0);
}

int WriteProcessMemory(intptr_t process, void *base, const void *buffer, size_t n, size_t *written)
{
    return copy_memory(process, base, buffer, n, written, 1);
}

intptr_t GetCurrentProcess(void) { return CURRENT_PROCESS; }

void OutputDebugStringW(const uint16_t *s)
{
    const char *path = getenv("JALDAREN_DEBUGSTRING_LOG");
    FILE *f = path && s ? fopen(path, "a") : NULL;
    if (!f) return;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c <= 0xDBFF && s[1] >= 0xDC00 && s[1] <= 0xDFFF) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) fputc((int)c, f);
        else if (c < 0x800) fprintf(f, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(f, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(f, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    fclose(f);
}

void OutputDebugString(const uint16_t *s) { OutputDebugStringW(s); }

/* ---- Priority calls made by PriorityPolicy ---- */

static uint32_t priority_class = 0x20; /* NORMAL_PRIORITY_CLASS */
static uint32_t throttling[3] = { 1, 0, 0 }; /* PROCESS_POWER_THROTTLING_STATE: Version, ControlMask, StateMask */

int SetPriorityClass(intptr_t process, uint32_t cls)
{
    if (process != CURRENT_PROCESS) return fail(ERROR_INVALID_HANDLE);
    switch (cls) {
    case 0x40: case 0x4000: case 0x20: case 0x8000: case 0x80: case 0x100:
        priority_class = cls;
        return 1;
    }
    return fail(ERROR_INVALID_PARAMETER);
}

uint32_t GetPriorityClass(intptr_t process)
{
    return process == CURRENT_PROCESS ? priority_class : (uint32_t)fail(ERROR_INVALID_HANDLE);
}

/* Only ProcessPowerThrottling (4) with the 12-byte version-1 state; valid flags are 0x1 and 0x4. */
static int throttling_args(intptr_t process, int cls, const uint32_t *state, uint32_t size)
{
    if (process != CURRENT_PROCESS) return fail(ERROR_INVALID_HANDLE);
    if (cls != 4 || size != sizeof throttling || !state || state[0] != 1) return fail(ERROR_INVALID_PARAMETER);
    return 1;
}

int SetProcessInformation(intptr_t process, int cls, const uint32_t *state, uint32_t size)
{
    if (!throttling_args(process, cls, state, size)) return 0;
    if ((state[1] | state[2]) & ~5u || state[2] & ~state[1]) return fail(ERROR_INVALID_PARAMETER);
    throttling[1] |= state[1];
    throttling[2] = (throttling[2] & ~state[1]) | state[2];
    return 1;
}

int GetProcessInformation(intptr_t process, int cls, uint32_t *state, uint32_t size)
{
    if (!throttling_args(process, cls, state, size)) return 0;
    memcpy(state, throttling, sizeof throttling);
    return 1;
}

/* ---- Test exports ---- */

/* Starts or stops the capture pin (an audio app opening or closing the microphone). */
void JaldarenStub_SetCapture(int run)
{
    pthread_mutex_lock(&mu);
    if (!run != !running) diag.PinTransitions++;
    running = run != 0;
    pthread_mutex_unlock(&mu);
}

/* Copies up to max consumed bytes (oldest first) and returns how many were consumed in all. */
uint64_t JaldarenStub_Captured(uint8_t *dst, uint64_t max)
{
    pthread_mutex_lock(&mu);
    uint64_t total = captured_total;
    if (dst) memcpy(dst, kept, max < kept_len ? max : kept_len);
    pthread_mutex_unlock(&mu);
    return total;
}

void JaldarenStub_ResetCaptured(void)
{
    pthread_mutex_lock(&mu);
    kept_len = 0;
    captured_total = 0;
    pthread_mutex_unlock(&mu);
}

uint32_t JaldarenStub_LagMultiplier(void) { return lag; }

/* Removes (0) or re-adds the device: removal revokes the ring and invalidates every open handle. */
void JaldarenStub_SetPresent(int on)
{
    pthread_mutex_lock(&mu);
    present = on != 0;
    for (int i = 0; i < MAX_OPENS && !present; i++)
        if (used_slot[i]) close_slot(i);
    pthread_mutex_unlock(&mu);
}
