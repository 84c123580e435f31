// Stand-in for Windows' winmm.dll wave-out, written from what NAudio 2.2.1's WaveOutEvent calls
// (the mod plays through it in Audio/NavAudio.cs): one device that plays each buffer written to it
// in real time, in order, and then marks it done. Each buffer played is appended, as the raw
// samples in the format the device was opened with, to the file named by WINMM_STANDIN_OUT when
// that is set, so a run can measure what was played.
// WaveOutEvent opens the device with CALLBACK_EVENT and a .NET event handle, which C cannot set
// on Linux: the host hands in, through standin_set_event_signal, a function that sets it, and
// each buffer done sets the event as Windows does. Without one, WaveOutEvent still finds its
// buffers done, when its wait on the event times out (after DesiredLatency).
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_FORMAT_QUERY 0x1
#define CALLBACK_TYPEMASK 0x70000
#define CALLBACK_EVENT 0x50000
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10

typedef struct wavehdr
{
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct
{
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct
{
    pthread_mutex_t lock;
    pthread_cond_t wake;
    WAVEHDR *head, *tail; // the queue, chained through lpNext
    uint32_t bytes_per_second;
    uintptr_t event; // set as each buffer is done, when the device was opened with one
    int closing;
    FILE *out;
    pthread_t player;
} device;

static void (*set_event)(uintptr_t event);

/// Called by the host: the function that sets a .NET event handle.
void standin_set_event_signal(void (*set)(uintptr_t event)) { set_event = set; }

static void add_ns(struct timespec *t, long long ns)
{
    ns += t->tv_nsec;
    t->tv_sec += ns / 1000000000;
    t->tv_nsec = ns % 1000000000;
}

/// Takes a buffer off the head of the queue and gives it back to the caller, done. The lock is
/// let go while the event is set, as that runs the host's code.
static void finish_head(device *d)
{
    WAVEHDR *h = d->head;
    if (d->out) { fwrite(h->lpData, 1, h->dwBufferLength, d->out); fflush(d->out); }
    d->head = h->lpNext;
    if (!d->head) d->tail = NULL;
    h->lpNext = NULL;
    __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
    if (!d->event || !set_event) return;
    pthread_mutex_unlock(&d->lock);
    set_event(d->event);
    pthread_mutex_lock(&d->lock);
}

/// Plays the queue: the head buffer is done when its length in time has passed. A buffer that
/// was queued before the last one ended follows on from it without a gap.
static void *play(void *arg)
{
    device *d = arg;
    WAVEHDR *playing = NULL;
    int follows = 0;
    struct timespec due;
    pthread_mutex_lock(&d->lock);
    while (!d->closing)
    {
        if (!d->head) { playing = NULL; follows = 0; pthread_cond_wait(&d->wake, &d->lock); continue; }
        if (d->head != playing)
        {
            if (!follows) clock_gettime(CLOCK_MONOTONIC, &due);
            playing = d->head;
            add_ns(&due, (long long)playing->dwBufferLength * 1000000000 / d->bytes_per_second);
        }
        if (pthread_cond_timedwait(&d->wake, &d->lock, &due) != ETIMEDOUT || d->head != playing) continue;
        finish_head(d);
        playing = NULL;
        follows = d->head != NULL;
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

uint32_t waveOutOpen(device **handle, uintptr_t device_id, const WAVEFORMATEX *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)device_id; (void)instance;
    if (!format || (!handle && !(flags & WAVE_FORMAT_QUERY))) return MMSYSERR_INVALPARAM;
    if (!format->nAvgBytesPerSec || !format->nBlockAlign) return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    pthread_condattr_t monotonic;
    pthread_condattr_init(&monotonic);
    pthread_condattr_setclock(&monotonic, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &monotonic);
    pthread_condattr_destroy(&monotonic);
    pthread_mutex_init(&d->lock, NULL);
    d->bytes_per_second = format->nAvgBytesPerSec;
    if ((flags & CALLBACK_TYPEMASK) == CALLBACK_EVENT) d->event = callback;
    const char *out = getenv("WINMM_STANDIN_OUT");
    if (out && *out && !(d->out = fopen(out, "ab"))) fprintf(stderr, "[winmm stand-in] %s could not be opened\n", out);
    pthread_create(&d->player, NULL, play, d);
    *handle = d;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(device *d, WAVEHDR *h, uint32_t size)
{
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || !h->lpData) return MMSYSERR_INVALPARAM;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/// A buffer still queued stays prepared (WAVERR_STILLPLAYING), but it leaves the queue: its
/// caller may already have let go of its memory, so it is not touched again.
uint32_t waveOutUnprepareHeader(device *d, WAVEHDR *h, uint32_t size)
{
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h) return MMSYSERR_INVALPARAM;
    uint32_t result = MMSYSERR_NOERROR;
    pthread_mutex_lock(&d->lock);
    if (h->dwFlags & WHDR_INQUEUE)
    {
        for (WAVEHDR **p = &d->head, *prev = NULL; *p; prev = *p, p = &(*p)->lpNext)
            if (*p == h) { *p = h->lpNext; if (d->tail == h) d->tail = prev; break; }
        result = WAVERR_STILLPLAYING;
    }
    else h->dwFlags &= ~WHDR_PREPARED;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return result;
}

uint32_t waveOutWrite(device *d, WAVEHDR *h, uint32_t size)
{
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    if (!(h->dwFlags & WHDR_INQUEUE))
    {
        h->lpNext = NULL;
        __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE, __ATOMIC_RELEASE);
        if (d->tail) d->tail->lpNext = h; else d->head = h;
        d->tail = h;
        pthread_cond_signal(&d->wake);
    }
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/// Stops at once: every queued buffer is given back done, unplayed.
uint32_t waveOutReset(device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (WAVEHDR *h = d->head, *next; h; h = next)
    {
        next = h->lpNext;
        h->lpNext = NULL;
        __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
    }
    d->head = d->tail = NULL;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/// Refused while buffers are queued, as on Windows.
uint32_t waveOutClose(device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->player, NULL);
    if (d->out) fclose(d->out);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}
