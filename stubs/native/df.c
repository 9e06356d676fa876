/*
 * Stand-in for the DeepFilterNet native library (libdf, its C API as DeepFilterNetNative calls
 * it) on Linux, built as libdf.so. No neural network: each 480-sample frame (10 ms at 48 kHz)
 * gets a real broadband noise reduction. A noise-floor tracker (fast fall, slow rise) gives the
 * frame's SNR; the gain is a power-subtraction gain, shaped by the post-filter beta like
 * DeepFilterNet's post-filter, floored at the attenuation limit (dB) and ramped across the frame.
 * df_process_frame returns the SNR estimate in dB. df_create fails (NULL) like the library when
 * the model archive path does not name a readable file. Log lines queue per state (at or above
 * the level given to df_create) for df_next_log_msg / df_free_log_msg.
 */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define FRAME_LEN 480
#define LOG_QUEUE_MAX 256
#define NOISE_FLOOR_START 1e-5f   /* -50 dBFS power */
#define NOISE_RISE_FAST 1.0233f   /* about +10 dB per second at 100 frames/s, near the floor */
#define NOISE_RISE_SLOW 1.0069f   /* about +3 dB per second under clear signal */
#define NEAR_FLOOR 16.0f          /* within 12 dB of the floor counts as noise-like */
#define NOISE_FALL 0.1f
#define SNR_MIN -15.0f
#define SNR_MAX 35.0f

enum { LVL_ERROR, LVL_WARN, LVL_INFO, LVL_DEBUG, LVL_TRACE };

typedef struct DFState {
    float atten_lim_db;
    float post_filter_beta;
    float noise_power;
    float last_gain;
    int log_level;
    pthread_mutex_t log_lock;
    char *log[LOG_QUEUE_MAX];
    int log_head, log_count;
} DFState;

static int parse_level(const char *s)
{
    if (!s) return -1; /* no level: logging off */
    if (!strcasecmp(s, "error")) return LVL_ERROR;
    if (!strcasecmp(s, "warn") || !strcasecmp(s, "warning")) return LVL_WARN;
    if (!strcasecmp(s, "debug")) return LVL_DEBUG;
    if (!strcasecmp(s, "trace")) return LVL_TRACE;
    return LVL_INFO;
}

static void df_log(DFState *st, int level, const char *fmt, ...)
{
    static const char *const tags[] = { "[ERROR]", "[WARN]", "[INFO]", "[DEBUG]", "[TRACE]" };
    if (level > st->log_level) return;
    char body[256];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(body, sizeof body, fmt, ap);
    va_end(ap);
    size_t n = strlen(tags[level]) + 1 + strlen(body) + 1;
    char *msg = malloc(n);
    if (!msg) return;
    snprintf(msg, n, "%s %s", tags[level], body);

    pthread_mutex_lock(&st->log_lock);
    if (st->log_count == LOG_QUEUE_MAX) { /* full: the oldest line goes */
        free(st->log[st->log_head]);
        st->log_head = (st->log_head + 1) % LOG_QUEUE_MAX;
        st->log_count--;
    }
    st->log[(st->log_head + st->log_count) % LOG_QUEUE_MAX] = msg;
    st->log_count++;
    pthread_mutex_unlock(&st->log_lock);
}

DFState *df_create(const char *path, float atten_lim, const char *log_level)
{
    struct stat sb;
    if (!path || stat(path, &sb) != 0 || !S_ISREG(sb.st_mode)) return NULL;
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fclose(f);

    DFState *st = calloc(1, sizeof *st);
    if (!st) return NULL;
    pthread_mutex_init(&st->log_lock, NULL);
    st->atten_lim_db = atten_lim;
    st->post_filter_beta = 0.0f;
    st->noise_power = NOISE_FLOOR_START;
    st->last_gain = 1.0f;
    st->log_level = parse_level(log_level);
    df_log(st, LVL_INFO, "Loaded model %s (%lld bytes), sample rate 48000, frame length %d, attenuation limit %.1f dB",
        path, (long long)sb.st_size, FRAME_LEN, atten_lim);
    return st;
}

size_t df_get_frame_length(DFState *st)
{
    return st ? FRAME_LEN : 0;
}

void df_set_atten_lim(DFState *st, float lim_db)
{
    if (!st) return;
    st->atten_lim_db = lim_db;
    df_log(st, LVL_DEBUG, "Attenuation limit set to %.1f dB", lim_db);
}

void df_set_post_filter_beta(DFState *st, float beta)
{
    if (!st) return;
    st->post_filter_beta = beta < 0 ? 0 : beta;
    df_log(st, LVL_DEBUG, "Post-filter beta set to %.3f", beta);
}

float df_process_frame(DFState *st, const float *input, float *output)
{
    if (!st || !input || !output) return 0.0f;

    double sum = 0;
    for (int i = 0; i < FRAME_LEN; i++) sum += (double)input[i] * input[i];
    float power = (float)(sum / FRAME_LEN);

    /* Noise floor: follows quiet frames down quickly, creeps up slowly under sustained signal. */
    if (power < st->noise_power)
        st->noise_power += NOISE_FALL * (power - st->noise_power);
    else
        st->noise_power = fminf(st->noise_power
            * (power < NEAR_FLOOR * st->noise_power ? NOISE_RISE_FAST : NOISE_RISE_SLOW), power);
    if (st->noise_power < 1e-12f) st->noise_power = 1e-12f;

    float snr_db = power > 0 ? 10.0f * log10f(power / st->noise_power) : SNR_MIN;
    snr_db = fminf(fmaxf(snr_db, SNR_MIN), SNR_MAX);

    /* Power-subtraction gain, then DeepFilterNet's post-filter shaping:
       g' = (1 + b) g / (1 + b (g / g_sin)^2), g_sin = g sin(pi g / 2). */
    float gain = power > 0 ? sqrtf(fmaxf(0.0f, 1.0f - st->noise_power / power)) : 0.0f;
    float beta = st->post_filter_beta;
    if (beta > 0 && gain > 0) {
        float g_sin = gain * sinf((float)M_PI * gain / 2.0f);
        if (g_sin > 1.0f) g_sin = 1.0f;
        if (g_sin > 0) {
            float r = gain / g_sin;
            gain = (1.0f + beta) * gain / (1.0f + beta * r * r);
        }
    }
    float min_gain = st->atten_lim_db > 0 ? powf(10.0f, -st->atten_lim_db / 20.0f) : 1.0f;
    gain = fminf(fmaxf(gain, min_gain), 1.0f);

    /* Ramp from the previous frame's gain so gain changes do not click. */
    for (int i = 0; i < FRAME_LEN; i++) {
        float g = st->last_gain + (gain - st->last_gain) * (float)(i + 1) / FRAME_LEN;
        output[i] = input[i] * g;
    }
    st->last_gain = gain;
    df_log(st, LVL_TRACE, "frame snr %.1f dB gain %.3f", snr_db, gain);
    return snr_db;
}

char *df_next_log_msg(DFState *st)
{
    if (!st) return NULL;
    char *msg = NULL;
    pthread_mutex_lock(&st->log_lock);
    if (st->log_count > 0) {
        msg = st->log[st->log_head];
        st->log_head = (st->log_head + 1) % LOG_QUEUE_MAX;
        st->log_count--;
    }
    pthread_mutex_unlock(&st->log_lock);
    return msg;
}

void df_free_log_msg(char *msg)
{
    free(msg);
}

void df_free(DFState *st)
{
    if (!st) return;
    while (st->log_count > 0) {
        free(st->log[st->log_head]);
        st->log_head = (st->log_head + 1) % LOG_QUEUE_MAX;
        st->log_count--;
    }
    pthread_mutex_destroy(&st->log_lock);
    free(st);
}
