/*
 * Stand-in for avrt.dll (Windows Multimedia Class Scheduler Service, MMCSS) on Linux, built as
 * libavrt.dll.so so DllImport("avrt.dll") resolves to it. It keeps real task registrations:
 * AvSetMmThreadCharacteristicsW registers the calling thread with a known MMCSS task and hands
 * out a handle, AvSetMmThreadPriority records the priority on that handle, and
 * AvRevertMmThreadCharacteristics releases it. Failures return NULL / FALSE and set the Win32
 * error code in errno (what .NET reads for SetLastError on Linux). No scheduling is changed.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_TASK_NAME 1550

typedef struct mm_task {
    uint32_t magic;
    uint32_t task_index;
    int priority;
    struct mm_task *next;
} mm_task;

#define TASK_MAGIC 0x4D4D4353u /* "MMCS" */

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static mm_task *g_tasks;
static uint32_t g_next_index = 1;
static long g_registered;

/* The task names MMCSS ships with under HKLM\...\Multimedia\SystemProfile\Tasks. */
static const char *const k_tasks[] = {
    "Audio", "Capture", "Distribution", "Games", "Playback", "Pro Audio", "Window Manager", 0
};

static int equals_utf16_ascii(const uint16_t *w, const char *a)
{
    while (*w && *a) {
        uint16_t c = *w, d = (uint16_t)(unsigned char)*a;
        if (c >= 'A' && c <= 'Z') c += 32;
        if (d >= 'A' && d <= 'Z') d += 32;
        if (c != d) return 0;
        w++; a++;
    }
    return *w == 0 && *a == 0;
}

static mm_task *find_locked(void *handle)
{
    for (mm_task *t = g_tasks; t; t = t->next)
        if (t == handle && t->magic == TASK_MAGIC) return t;
    return 0;
}

void *AvSetMmThreadCharacteristicsW(const uint16_t *task_name, uint32_t *task_index)
{
    int known = 0;
    if (task_name)
        for (int i = 0; k_tasks[i]; i++)
            if (equals_utf16_ascii(task_name, k_tasks[i])) { known = 1; break; }
    if (!known || !task_index) {
        errno = known ? ERROR_INVALID_PARAMETER : ERROR_INVALID_TASK_NAME;
        return 0;
    }

    mm_task *t = calloc(1, sizeof *t);
    if (!t) { errno = ERROR_INVALID_PARAMETER; return 0; }
    pthread_mutex_lock(&g_lock);
    t->magic = TASK_MAGIC;
    t->task_index = g_next_index++;
    t->priority = 0; /* AVRT_PRIORITY_NORMAL */
    t->next = g_tasks;
    g_tasks = t;
    g_registered++;
    pthread_mutex_unlock(&g_lock);
    *task_index = t->task_index;
    return t;
}

int AvSetMmThreadPriority(void *handle, int priority)
{
    pthread_mutex_lock(&g_lock);
    mm_task *t = find_locked(handle);
    int ok = t && priority >= -1 && priority <= 2;
    if (ok) t->priority = priority;
    pthread_mutex_unlock(&g_lock);
    if (!ok) errno = t ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
    return ok;
}

int AvRevertMmThreadCharacteristics(void *handle)
{
    pthread_mutex_lock(&g_lock);
    mm_task **p = &g_tasks;
    while (*p && *p != handle) p = &(*p)->next;
    mm_task *t = *p;
    if (t) {
        *p = t->next;
        t->magic = 0;
        g_registered--;
    }
    pthread_mutex_unlock(&g_lock);
    if (!t) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(t);
    return 1;
}
