/*
 * Stand-in for the Windows sound devices of winmm.dll (waveIn / waveOut), built as libwinmm.so,
 * which Mono loads for DllImport("winmm.dll") from LD_LIBRARY_PATH. It offers the functions and
 * struct layouts Silver Shadow's DllImports use and nothing else.
 *
 * Devices: input 0 and output 0 are the radio's USB audio codec, input 1 and output 1 the PC's.
 * waveIn plays the 16-bit PCM WAV file named by SS_WAVEIN_FILE (read when waveInStart runs), looped,
 * at real-time pace, and calls the CALLBACK_FUNCTION with WIM_DATA for each filled buffer; without
 * the file, or when its rate or channels differ from what was opened, it delivers silence.
 * waveOut appends what it plays, at real-time pace, to the WAV file named by SS_WAVEOUT_FILE (read
 * when waveOutOpen runs; nothing is kept without it) and sets WHDR_DONE when a buffer has played.
 * Stop, Reset and Close hand every queued header back done and touch none afterwards.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_MAPPER 0xFFFFFFFFu
#define CALLBACK_TYPEMASK 0x00070000u
#define CALLBACK_FUNCTION 0x00030000u
#define WIM_DATA 0x3C0
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10
#define DEVICES 2
#define MAX_QUEUE 64

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels, wReserved1;
} WAVEINCAPSW;

/* WAVEOUTCAPSW is WAVEINCAPSW with dwSupport after it. */
typedef struct {
    WAVEINCAPSW in;
    uint32_t dwSupport;
} WAVEOUTCAPSW;

typedef void (*WaveInProc)(void *hwi, uint32_t msg, uintptr_t instance, uintptr_t param1, uintptr_t param2);

static const char *input_names[DEVICES] = { "Microphone (USB Audio CODEC)", "Microphone (PC Audio)" };
static const char *output_names[DEVICES] = { "Speakers (USB Audio CODEC)", "Speakers (PC Audio)" };

/* One open device: the queue of headers handed in, and the thread that serves it. */
typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    int has_thread, running, closed;
    WAVEFORMATEX fmt;
    WaveInProc callback;
    uintptr_t instance;
    WAVEHDR *queue[MAX_QUEUE];
    int count;
    unsigned generation;
    FILE *file;         /* waveIn: the source WAV; waveOut: the WAV being written */
    long data_start, data_end;
    uint32_t written;
} Device;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void sleep_until(double t)
{
    double d = t - now_seconds();
    if (d <= 0) return;
    struct timespec ts = { (time_t)d, (long)((d - (time_t)d) * 1e9) };
    nanosleep(&ts, NULL);
}

static void put_name(uint16_t *dst, const char *name)
{
    int i;
    for (i = 0; i < 31 && name[i]; i++) dst[i] = (uint16_t)(unsigned char)name[i];
    for (; i < 32; i++) dst[i] = 0;
}

static int pcm16(const WAVEFORMATEX *f)
{
    return f && f->wFormatTag == 1 && f->wBitsPerSample == 16 && f->nChannels >= 1 && f->nChannels <= 2 &&
           f->nSamplesPerSec >= 8000 && f->nBlockAlign == f->nChannels * 2;
}

static Device *open_device(uint32_t id, const WAVEFORMATEX *fmt)
{
    Device *d;
    if (id != WAVE_MAPPER && id >= DEVICES) return NULL;
    d = calloc(1, sizeof(Device));
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    d->fmt = *fmt;
    d->fmt.nAvgBytesPerSec = fmt->nSamplesPerSec * fmt->nBlockAlign;
    return d;
}

/* Hands every queued header back done. The caller holds the lock. */
static void return_all(Device *d)
{
    int i;
    for (i = 0; i < d->count; i++) {
        d->queue[i]->dwFlags &= ~WHDR_INQUEUE;
        d->queue[i]->dwFlags |= WHDR_DONE;
    }
    d->count = 0;
    d->generation++;
}

static void pop_front(Device *d)
{
    memmove(d->queue, d->queue + 1, (d->count - 1) * sizeof(WAVEHDR *));
    d->count--;
}

static void free_device(Device *d)
{
    if (d->file) fclose(d->file);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
}

/* ---- waveIn ---- */

static uint32_t read_u32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* Opens SS_WAVEIN_FILE when its format is the one the device was opened with. */
static void open_source(Device *d)
{
    const char *path = getenv("SS_WAVEIN_FILE");
    unsigned char h[12], c[8], f[16];
    FILE *file;
    int format_ok = 0;
    if (!path || !*path || !(file = fopen(path, "rb"))) return;
    if (fread(h, 1, 12, file) != 12 || memcmp(h, "RIFF", 4) || memcmp(h + 8, "WAVE", 4)) { fclose(file); return; }
    while (fread(c, 1, 8, file) == 8) {
        uint32_t size = read_u32(c + 4);
        if (!memcmp(c, "fmt ", 4) && size >= 16 && fread(f, 1, 16, file) == 16) {
            format_ok = (f[0] | f[1] << 8) == 1 && (f[2] | f[3] << 8) == d->fmt.nChannels &&
                        read_u32(f + 4) == d->fmt.nSamplesPerSec && (f[14] | f[15] << 8) == 16;
            fseek(file, size - 16 + (size & 1), SEEK_CUR);
        } else if (!memcmp(c, "data", 4)) {
            if (!format_ok || size < d->fmt.nBlockAlign) break;
            d->file = file;
            d->data_start = ftell(file);
            d->data_end = d->data_start + size - size % d->fmt.nBlockAlign;
            return;
        } else {
            fseek(file, size + (size & 1), SEEK_CUR);
        }
    }
    fclose(file);
}

/* Fills the buffer from the source, looping at its end; silence without one. */
static void fill(Device *d, char *data, uint32_t length)
{
    uint32_t done = 0;
    if (!d->file) { memset(data, 0, length); return; }
    while (done < length) {
        long at = ftell(d->file);
        size_t want = length - done, got;
        if (at >= d->data_end) { fseek(d->file, d->data_start, SEEK_SET); at = d->data_start; }
        if ((long)want > d->data_end - at) want = d->data_end - at;
        got = fread(data + done, 1, want, d->file);
        if (got == 0) { memset(data + done, 0, length - done); return; }
        done += got;
    }
}

static void *input_thread(void *arg)
{
    Device *d = arg;
    double clock = now_seconds();
    pthread_mutex_lock(&d->lock);
    while (!d->closed) {
        WAVEHDR *h;
        unsigned generation;
        double end;
        if (!d->running || d->count == 0) {
            pthread_cond_wait(&d->wake, &d->lock);
            clock = now_seconds();
            continue;
        }
        h = d->queue[0];
        generation = d->generation;
        end = clock + (double)h->dwBufferLength / d->fmt.nAvgBytesPerSec;
        pthread_mutex_unlock(&d->lock);
        sleep_until(end);
        pthread_mutex_lock(&d->lock);
        /* A Stop, Reset or Close in the meantime has already handed the header back. */
        if (d->generation != generation || d->count == 0 || d->queue[0] != h) continue;
        clock = end;
        fill(d, h->lpData, h->dwBufferLength);
        h->dwBytesRecorded = h->dwBufferLength;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        pop_front(d);
        if (d->callback) {
            WaveInProc cb = d->callback;
            uintptr_t instance = d->instance;
            /* The program queues the buffer again inside the callback. */
            pthread_mutex_unlock(&d->lock);
            cb(d, WIM_DATA, instance, (uintptr_t)h, 0);
            pthread_mutex_lock(&d->lock);
        }
    }
    pthread_mutex_unlock(&d->lock);
    free_device(d);
    return NULL;
}

uint32_t waveInGetNumDevs(void) { return DEVICES; }

/* Fills the fields input and output capabilities share; need is the caller's struct size. */
static int get_caps(uintptr_t id, WAVEINCAPSW *caps, uint32_t size, uint32_t need, const char **names, int mapper)
{
    if (id >= DEVICES && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!caps || size < need) return MMSYSERR_INVALPARAM;
    memset(caps, 0, need);
    put_name(caps->szPname, names[id == WAVE_MAPPER ? mapper : id]);
    caps->dwFormats = 0xFFF;
    caps->wChannels = 2;
    return MMSYSERR_NOERROR;
}

int waveInGetDevCapsW(uintptr_t id, WAVEINCAPSW *caps, uint32_t size)
{
    return get_caps(id, caps, size, sizeof(WAVEINCAPSW), input_names, 0);
}

int waveInOpen(void **handle, uint32_t id, const WAVEFORMATEX *fmt, WaveInProc callback, uintptr_t instance, uint32_t flags)
{
    Device *d;
    if (!handle) return MMSYSERR_INVALPARAM;
    if (!pcm16(fmt)) return WAVERR_BADFORMAT;
    if (!(d = open_device(id, fmt))) return MMSYSERR_BADDEVICEID;
    if ((flags & CALLBACK_TYPEMASK) == CALLBACK_FUNCTION) { d->callback = callback; d->instance = instance; }
    *handle = d;
    return MMSYSERR_NOERROR;
}

int waveInPrepareHeader(void *h, WAVEHDR *hdr, uint32_t size)
{
    if (!h) return MMSYSERR_INVALHANDLE;
    if (!hdr || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    hdr->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInUnprepareHeader(void *h, WAVEHDR *hdr, uint32_t size)
{
    if (!h) return MMSYSERR_INVALHANDLE;
    if (!hdr || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (hdr->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    hdr->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/* Queues a prepared header for the device's thread: waveInAddBuffer and waveOutWrite. */
static int enqueue(Device *d, WAVEHDR *hdr, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!hdr || size < sizeof(WAVEHDR) || hdr->dwBufferLength == 0) return MMSYSERR_INVALPARAM;
    if (!(hdr->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    if (d->count >= MAX_QUEUE || d->closed) { pthread_mutex_unlock(&d->lock); return MMSYSERR_INVALPARAM; }
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    hdr->dwBytesRecorded = 0;
    d->queue[d->count++] = hdr;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveInAddBuffer(void *h, WAVEHDR *hdr, uint32_t size) { return enqueue(h, hdr, size); }

int waveInStart(void *h)
{
    Device *d = h;
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (!d->file) open_source(d);
    d->running = 1;
    if (!d->has_thread && pthread_create(&d->thread, NULL, input_thread, d) == 0) {
        d->has_thread = 1;
        pthread_detach(d->thread);
    }
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static int stop_input(Device *d, int close)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->running = 0;
    return_all(d);
    if (close) {
        d->closed = 1;
        pthread_cond_signal(&d->wake);
        /* The thread frees the device when it ends; it may still be inside a callback. */
        if (!d->has_thread) { pthread_mutex_unlock(&d->lock); free_device(d); return MMSYSERR_NOERROR; }
    }
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveInStop(void *h) { return stop_input(h, 0); }
int waveInReset(void *h) { return stop_input(h, 0); }
int waveInClose(void *h) { return stop_input(h, 1); }

/* ---- waveOut ---- */

static void put_u32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

/* Opens SS_WAVEOUT_FILE for appending, writing a WAV header when it is new. */
static void open_sink(Device *d)
{
    const char *path = getenv("SS_WAVEOUT_FILE");
    unsigned char h[44];
    long size;
    if (!path || !*path) return;
    if (!(d->file = fopen(path, "r+b")) && !(d->file = fopen(path, "w+b"))) return;
    fseek(d->file, 0, SEEK_END);
    size = ftell(d->file);
    if (size >= 44) { d->written = (uint32_t)(size - 44); return; }
    memcpy(h, "RIFF\0\0\0\0WAVEfmt \x10\0\0\0", 20);
    h[20] = 1; h[21] = 0;
    h[22] = d->fmt.nChannels; h[23] = 0;
    put_u32(h + 24, d->fmt.nSamplesPerSec);
    put_u32(h + 28, d->fmt.nAvgBytesPerSec);
    h[32] = d->fmt.nBlockAlign; h[33] = 0; h[34] = 16; h[35] = 0;
    memcpy(h + 36, "data", 4);
    put_u32(h + 4, 36);
    put_u32(h + 40, 0);
    fseek(d->file, 0, SEEK_SET);
    fwrite(h, 1, 44, d->file);
    d->written = 0;
}

static void append(Device *d, const char *data, uint32_t length)
{
    unsigned char n[4];
    if (!d->file || length == 0) return;
    fseek(d->file, 0, SEEK_END);
    fwrite(data, 1, length, d->file);
    d->written += length;
    put_u32(n, 36 + d->written);
    fseek(d->file, 4, SEEK_SET);
    fwrite(n, 1, 4, d->file);
    put_u32(n, d->written);
    fseek(d->file, 40, SEEK_SET);
    fwrite(n, 1, 4, d->file);
    fflush(d->file);
}

/* Plays the queue in 20 ms steps, so a Reset keeps only what was heard. */
static void *output_thread(void *arg)
{
    Device *d = arg;
    uint32_t offset = 0;
    double clock = now_seconds();
    pthread_mutex_lock(&d->lock);
    while (!d->closed) {
        WAVEHDR *h;
        uint32_t step;
        unsigned generation;
        if (d->count == 0) {
            offset = 0;
            pthread_cond_wait(&d->wake, &d->lock);
            clock = now_seconds();
            continue;
        }
        h = d->queue[0];
        generation = d->generation;
        step = d->fmt.nAvgBytesPerSec / 50;
        step -= step % d->fmt.nBlockAlign;
        if (step > h->dwBufferLength - offset) step = h->dwBufferLength - offset;
        append(d, h->lpData + offset, step);
        clock += (double)step / d->fmt.nAvgBytesPerSec;
        pthread_mutex_unlock(&d->lock);
        sleep_until(clock);
        pthread_mutex_lock(&d->lock);
        if (d->generation != generation || d->count == 0 || d->queue[0] != h) { offset = 0; continue; }
        offset += step;
        if (offset >= h->dwBufferLength) {
            h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
            pop_front(d);
            offset = 0;
        }
    }
    pthread_mutex_unlock(&d->lock);
    free_device(d);
    return NULL;
}

uint32_t waveOutGetNumDevs(void) { return DEVICES; }

int waveOutGetDevCapsW(uintptr_t id, WAVEOUTCAPSW *caps, uint32_t size)
{
    return caps ? get_caps(id, &caps->in, size, sizeof(WAVEOUTCAPSW), output_names, 1) : MMSYSERR_INVALPARAM;
}

int waveOutOpen(void **handle, uint32_t id, const WAVEFORMATEX *fmt, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    Device *d;
    (void)callback; (void)instance; (void)flags;
    if (!handle) return MMSYSERR_INVALPARAM;
    if (!pcm16(fmt)) return WAVERR_BADFORMAT;
    if (!(d = open_device(id, fmt))) return MMSYSERR_BADDEVICEID;
    open_sink(d);
    d->has_thread = pthread_create(&d->thread, NULL, output_thread, d) == 0;
    if (d->has_thread) pthread_detach(d->thread);
    *handle = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(void *h, WAVEHDR *hdr, uint32_t size) { return waveInPrepareHeader(h, hdr, size); }
int waveOutUnprepareHeader(void *h, WAVEHDR *hdr, uint32_t size) { return waveInUnprepareHeader(h, hdr, size); }

int waveOutWrite(void *h, WAVEHDR *hdr, uint32_t size) { return enqueue(h, hdr, size); }

int waveOutReset(void *h)
{
    Device *d = h;
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    return_all(d);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutClose(void *h)
{
    Device *d = h;
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->count > 0) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    d->closed = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    if (!d->has_thread) free_device(d);
    return MMSYSERR_NOERROR;
}
