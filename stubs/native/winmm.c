/*
 * Stand-in for winmm.dll (Windows multimedia timer period) on Linux, built as libwinmm.dll.so so
 * DllImport("winmm.dll") resolves to it. timeBeginPeriod / timeEndPeriod keep the real
 * per-period request counts: a period outside 1..1000 ms, or an end without a matching begin,
 * returns TIMERR_NOCANDO like Windows. The Linux timer is not changed (it is already fine-grained).
 */
#include <pthread.h>
#include <stdint.h>

#define TIMERR_NOERROR 0u
#define TIMERR_NOCANDO 97u
#define PERIOD_MIN 1u
#define PERIOD_MAX 1000u

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static uint32_t g_requests[PERIOD_MAX + 1];

uint32_t timeBeginPeriod(uint32_t period)
{
    if (period < PERIOD_MIN || period > PERIOD_MAX) return TIMERR_NOCANDO;
    pthread_mutex_lock(&g_lock);
    g_requests[period]++;
    pthread_mutex_unlock(&g_lock);
    return TIMERR_NOERROR;
}

uint32_t timeEndPeriod(uint32_t period)
{
    uint32_t rc = TIMERR_NOCANDO;
    if (period < PERIOD_MIN || period > PERIOD_MAX) return rc;
    pthread_mutex_lock(&g_lock);
    if (g_requests[period] > 0) {
        g_requests[period]--;
        rc = TIMERR_NOERROR;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}
