// Stand-in for Windows' winmm.dll (built as libwinmm.so for Mono). Joystick calls report the
// pads of pad.h. waveOut takes buffers at the pace of real playback on a thread of its own,
// marks each WHDR_DONE when its time has passed (no callback: the caller polls the flag) and
// appends the sound to the WAV file named by AWL_WAV_OUT, whose header is kept valid after
// every buffer, so the file can be played even if the program is killed.
#include <pthread.h>
#include <stdint.h>
#include <time.h>
#include "pad.h"

typedef struct { uint32_t dwSize, dwFlags, x, y, z, r, u, v, buttons, buttonNumber, pov, res1, res2; } JOYINFOEX;
typedef struct {
    uint16_t wMid, wPid, szPname[32];
    uint32_t xmin, xmax, ymin, ymax, zmin, zmax, numButtons, periodMin, periodMax;
    uint32_t rmin, rmax, umin, umax, vmin, vmax, caps, maxAxes, numAxes, maxButtons;
    uint16_t szRegKey[32], szOEMVxD[260];
} JOYCAPSW;
typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSec; uint16_t align, bits, cbSize; } WAVEFORMATEX;
typedef struct wavehdr { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct wavehdr *next; uintptr_t reserved; } WAVEHDR;
enum { JOYERR_UNPLUGGED = 167, WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16 };

int32_t joyGetNumDevs(void) { return 16; }

int32_t joyGetPosEx(int32_t id, JOYINFOEX *j)
{
    Pad p;
    if (!read_pad(id, &p)) return JOYERR_UNPLUGGED;
    j->x = p.axis[0]; j->y = p.axis[1]; j->z = p.axis[2]; j->r = p.axis[3]; j->u = p.axis[4]; j->v = p.axis[5];
    j->buttons = p.buttons; j->pov = p.pov; j->buttonNumber = 0;
    for (int b = p.buttons; b; b &= b - 1) j->buttonNumber++;
    return 0;
}

int32_t joyGetDevCapsW(int32_t id, JOYCAPSW *c, int32_t size)
{
    Pad p;
    if (!read_pad(id, &p)) return JOYERR_UNPLUGGED;
    memset(c, 0, sizeof *c);
    c->wMid = p.vid; c->wPid = p.pid;
    for (int i = 0; i < 31 && p.name[i]; i++) c->szPname[i] = (uint8_t)p.name[i];
    c->xmax = c->ymax = c->zmax = c->rmax = c->umax = c->vmax = 65535;
    c->numButtons = c->maxButtons = p.nbuttons; c->numAxes = c->maxAxes = p.naxes;
    return 0;
}

// ---- waveOut ----
typedef struct { pthread_t thread; pthread_mutex_t lock; pthread_cond_t wake; WAVEHDR *head, *tail;
                 WAVEFORMATEX fmt; double due; int quit; } Out;
static pthread_mutex_t wavLock = PTHREAD_MUTEX_INITIALIZER;
static FILE *wav;
static uint32_t wavData;

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

static void wav_append(const WAVEFORMATEX *f, const char *data, uint32_t n)
{
    const char *path = getenv("AWL_WAV_OUT");
    if (!path) return;
    pthread_mutex_lock(&wavLock);
    if (!wav && (wav = fopen(path, "wb"))) {
        uint32_t fmtLen = 16;
        fwrite("RIFF\0\0\0\0WAVEfmt ", 1, 16, wav); fwrite(&fmtLen, 4, 1, wav); fwrite(f, 1, 16, wav);
        fwrite("data\0\0\0\0", 1, 8, wav);
    }
    if (wav) {
        fwrite(data, 1, n, wav);
        wavData += n;
        uint32_t riff = 36 + wavData;
        fseek(wav, 4, SEEK_SET); fwrite(&riff, 4, 1, wav);
        fseek(wav, 40, SEEK_SET); fwrite(&wavData, 4, 1, wav);
        fseek(wav, 0, SEEK_END); fflush(wav);
    }
    pthread_mutex_unlock(&wavLock);
}

// Each buffer is held for as long as it would sound, then written out and handed back.
static void *play(void *arg)
{
    Out *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->quit) {
        if (!d->head) { d->due = 0; pthread_cond_wait(&d->wake, &d->lock); continue; }
        WAVEHDR *h = d->head;
        if (d->due == 0) d->due = now();
        double end = d->due + (double)h->length / d->fmt.bytesPerSec;
        if (now() < end) {
            struct timespec t; t.tv_sec = (time_t)end; t.tv_nsec = (long)((end - t.tv_sec) * 1e9);
            pthread_cond_timedwait(&d->wake, &d->lock, &t);
            continue;
        }
        wav_append(&d->fmt, h->data, h->length);
        d->head = h->next;
        h->flags = (h->flags | WHDR_DONE) & ~WHDR_INQUEUE;
        d->due = end;
    }
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int32_t waveOutOpen(void **h, uint32_t dev, const WAVEFORMATEX *fmt, void *cb, void *inst, uint32_t flags)
{
    Out *o = calloc(1, sizeof *o);
    pthread_condattr_t a;
    pthread_condattr_init(&a); pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&o->wake, &a); pthread_mutex_init(&o->lock, 0);
    o->fmt = *fmt;
    pthread_create(&o->thread, 0, play, o);
    *h = o;
    return 0;
}

int32_t waveOutPrepareHeader(Out *o, WAVEHDR *h, int32_t size) { h->flags |= WHDR_PREPARED; return 0; }
int32_t waveOutUnprepareHeader(Out *o, WAVEHDR *h, int32_t size) { h->flags &= ~WHDR_PREPARED; return 0; }

int32_t waveOutWrite(Out *o, WAVEHDR *h, int32_t size)
{
    pthread_mutex_lock(&o->lock);
    h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE; h->next = 0;
    if (o->head) o->tail->next = h; else o->head = h;
    o->tail = h;
    pthread_cond_signal(&o->wake);
    pthread_mutex_unlock(&o->lock);
    return 0;
}

// Every queued buffer comes back at once, unplayed.
int32_t waveOutReset(Out *o)
{
    pthread_mutex_lock(&o->lock);
    for (WAVEHDR *h = o->head; h; h = h->next) h->flags = (h->flags | WHDR_DONE) & ~WHDR_INQUEUE;
    o->head = 0;
    pthread_cond_signal(&o->wake);
    pthread_mutex_unlock(&o->lock);
    return 0;
}

int32_t waveOutClose(Out *o)
{
    waveOutReset(o);
    pthread_mutex_lock(&o->lock); o->quit = 1; pthread_cond_signal(&o->wake); pthread_mutex_unlock(&o->lock);
    pthread_join(o->thread, 0);
    free(o);
    return 0;
}
