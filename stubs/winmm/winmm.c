/* Stand-in for the microphone behind winmm.dll, for running the launcher under mono on Linux where
 * no capture device can be had. Not Windows code and not a winmm reimplementation: only the seven
 * waveIn calls VoiceOpenMic makes, with the WAVEFORMATEX/WAVEHDR layouts AS DECLARED in
 * LauncherMain.Downloads.cs on 64-bit (WAVEHDR is 40 bytes here, not Windows x64's 48).
 * Mono resolves [DllImport("winmm.dll")] to this libwinmm.so placed beside the exe.
 * Build: gcc -shared -fPIC -O2 -o <outdir>/libwinmm.so stubs/winmm/winmm.c -lpthread
 * Samples: the 16-bit PCM WAV named by WINMM_STANDIN_WAV; silence when unset, unreadable or ended.
 * Its bytes are passed through as they are: a WAV whose rate or channel count differs from the
 * requested format is not converted (a warning goes to stderr); use 16000 Hz mono 16-bit.
 * Buffers are filled in queue order at real-time pace (nAvgBytesPerSec), written in 10 ms steps.
 * While no buffer is queued the stream pauses (no samples are dropped, unlike a real device).
 * Only CALLBACK_NULL: dwCallback/dwInstance are ignored; the caller polls dwFlags for WHDR_DONE. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { int16_t wFormatTag, nChannels; int32_t nSamplesPerSec, nAvgBytesPerSec;
                 int16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
typedef struct { char *lpData; int32_t dwBufferLength, dwBytesRecorded; void *dwUser;
                 int32_t dwFlags, dwLoops, lpNext, reserved; } WAVEHDR;
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10, QMAX = 256, MAGIC = 0x57494e4d };
enum { MMSYSERR_NOERROR = 0, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7,
       MMSYSERR_INVALPARAM = 11, WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };

typedef struct {
  int magic, running, quit, avg, step, head, count;
  WAVEHDR *q[QMAX];
  FILE *wav; long left;              /* data bytes still to read from the WAV */
  pthread_mutex_t m; pthread_cond_t c; pthread_t th;
} Dev;

static void set_flags(WAVEHDR *h, int f) { __atomic_store_n(&h->dwFlags, f, __ATOMIC_RELEASE); }
static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

static void open_wav(Dev *d, const WAVEFORMATEX *f) {
  const char *p = getenv("WINMM_STANDIN_WAV"); unsigned char b[16]; int fmt_ok = 0;
  if (!p || !*p || !(d->wav = fopen(p, "rb"))) { if (p && *p) fprintf(stderr, "winmm stand-in: cannot open %s\n", p); return; }
  if (fread(b, 1, 12, d->wav) != 12 || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4)) goto bad;
  while (fread(b, 1, 8, d->wav) == 8) {              /* walk the chunks: "fmt " then "data" */
    long size = b[4] | b[5] << 8 | b[6] << 16 | (long)b[7] << 24;
    if (!memcmp(b, "fmt ", 4) && size >= 16 && fread(b, 1, 16, d->wav) == 16) {
      int tag = b[0] | b[1] << 8, ch = b[2] | b[3] << 8, bits = b[14] | b[15] << 8;
      long rate = b[4] | b[5] << 8 | b[6] << 16 | (long)b[7] << 24;
      if ((tag != 1 && tag != 0xFFFE) || bits != 16) goto bad;
      if (ch != f->nChannels || rate != f->nSamplesPerSec)
        fprintf(stderr, "winmm stand-in: %s is %ld Hz %d ch, requested %d Hz %d ch; passed through unconverted\n",
                p, rate, ch, f->nSamplesPerSec, f->nChannels);
      fmt_ok = 1; size -= 16;
    } else if (!memcmp(b, "data", 4)) { if (!fmt_ok) goto bad; d->left = size; return; }
    if (fseek(d->wav, size + (size & 1), SEEK_CUR)) break;
  }
bad:
  fprintf(stderr, "winmm stand-in: %s is not a 16-bit PCM WAV; recording silence\n", p);
  fclose(d->wav); d->wav = NULL;
}

/* Marks every queued buffer DONE as it stands and empties the queue. Caller holds d->m. */
static void flush(Dev *d) {
  for (; d->count; d->count--, d->head = (d->head + 1) % QMAX)
    set_flags(d->q[d->head], (d->q[d->head]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE);
}

static void *worker(void *arg) {
  Dev *d = arg; double due = 0;
  pthread_mutex_lock(&d->m);
  while (!d->quit) {
    if (!d->running || !d->count) { pthread_cond_wait(&d->c, &d->m); due = 0; continue; }
    WAVEHDR *h = d->q[d->head];
    int n = h->dwBufferLength - h->dwBytesRecorded; if (n > d->step) n = d->step;
    if (due == 0) due = now();
    due += (double)n / d->avg;                         /* the moment this step's samples "arrive" */
    struct timespec ts = { (time_t)due, (long)((due - (time_t)due) * 1e9) };
    while (!d->quit && d->running && d->count && d->q[d->head] == h && now() < due)
      pthread_cond_timedwait(&d->c, &d->m, &ts);
    if (d->quit || !d->running || !d->count || d->q[d->head] != h) continue;
    char *dst = h->lpData + h->dwBytesRecorded; int got = 0;
    if (d->wav && d->left > 0) got = (int)fread(dst, 1, n < d->left ? n : d->left, d->wav);
    if (got < n) { if (d->wav) d->left = 0; memset(dst + got, 0, n - got); } else d->left -= got;
    h->dwBytesRecorded += n;
    if (h->dwBytesRecorded >= h->dwBufferLength) {
      set_flags(h, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE);
      d->head = (d->head + 1) % QMAX; d->count--;
    }
  }
  pthread_mutex_unlock(&d->m);
  return NULL;
}

static Dev *dev(void *h) { return h && ((Dev *)h)->magic == MAGIC ? h : NULL; }

int waveInOpen(void **phwi, int id, const WAVEFORMATEX *f, void *cb, void *inst, int flags) {
  (void)cb; (void)inst;
  if (id != -1 && id != 0) return MMSYSERR_BADDEVICEID;
  if (!f || f->wFormatTag != 1 || f->nChannels < 1 || f->nSamplesPerSec <= 0 || f->wBitsPerSample != 16)
    return WAVERR_BADFORMAT;
  if (flags & 1) return MMSYSERR_NOERROR;              /* WAVE_FORMAT_QUERY */
  if (!phwi) return MMSYSERR_INVALPARAM;
  Dev *d = calloc(1, sizeof *d); if (!d) return MMSYSERR_NOMEM;
  int align = f->nBlockAlign > 0 ? f->nBlockAlign : 2 * f->nChannels;
  d->avg = f->nAvgBytesPerSec > 0 ? f->nAvgBytesPerSec : f->nSamplesPerSec * align;
  d->step = (d->avg / 100 / align) * align; if (d->step < align) d->step = align;
  pthread_condattr_t ca; pthread_condattr_init(&ca); pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
  pthread_mutex_init(&d->m, NULL); pthread_cond_init(&d->c, &ca); pthread_condattr_destroy(&ca);
  open_wav(d, f);
  if (pthread_create(&d->th, NULL, worker, d)) {
    if (d->wav) fclose(d->wav);
    pthread_mutex_destroy(&d->m); pthread_cond_destroy(&d->c); free(d); return MMSYSERR_NOMEM;
  }
  d->magic = MAGIC; *phwi = d;
  return MMSYSERR_NOERROR;
}

int waveInPrepareHeader(void *hwi, WAVEHDR *h, int size) {
  if (!dev(hwi)) return MMSYSERR_INVALHANDLE;
  if (!h || size < (int)sizeof *h || !h->lpData) return MMSYSERR_INVALPARAM;
  set_flags(h, h->dwFlags | WHDR_PREPARED); return MMSYSERR_NOERROR;
}

int waveInUnprepareHeader(void *hwi, WAVEHDR *h, int size) {
  Dev *d = dev(hwi); int r = MMSYSERR_NOERROR;
  if (!d) return MMSYSERR_INVALHANDLE;
  if (!h || size < (int)sizeof *h) return MMSYSERR_INVALPARAM;
  pthread_mutex_lock(&d->m);
  if (h->dwFlags & WHDR_INQUEUE) r = WAVERR_STILLPLAYING; else set_flags(h, h->dwFlags & ~WHDR_PREPARED);
  pthread_mutex_unlock(&d->m); return r;
}

int waveInAddBuffer(void *hwi, WAVEHDR *h, int size) {
  Dev *d = dev(hwi); int r = MMSYSERR_NOERROR;
  if (!d) return MMSYSERR_INVALHANDLE;
  if (!h || size < (int)sizeof *h || h->dwBufferLength <= 0) return MMSYSERR_INVALPARAM;
  pthread_mutex_lock(&d->m);
  if (!(h->dwFlags & WHDR_PREPARED)) r = WAVERR_UNPREPARED;
  else if (h->dwFlags & WHDR_INQUEUE) r = WAVERR_STILLPLAYING;
  else if (d->count == QMAX) r = MMSYSERR_NOMEM;
  else {
    h->dwBytesRecorded = 0; set_flags(h, (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE);
    d->q[(d->head + d->count++) % QMAX] = h; pthread_cond_signal(&d->c);
  }
  pthread_mutex_unlock(&d->m); return r;
}

static int set_running(void *hwi, int run, int close) {
  Dev *d = dev(hwi); if (!d) return MMSYSERR_INVALHANDLE;
  pthread_mutex_lock(&d->m);
  d->running = run; d->quit = close; if (!run) flush(d);
  pthread_cond_signal(&d->c); pthread_mutex_unlock(&d->m);
  if (close) {
    pthread_join(d->th, NULL); d->magic = 0;
    if (d->wav) fclose(d->wav);
    pthread_mutex_destroy(&d->m); pthread_cond_destroy(&d->c); free(d);
  }
  return MMSYSERR_NOERROR;
}
int waveInStart(void *hwi) { return set_running(hwi, 1, 0); }
int waveInReset(void *hwi) { return set_running(hwi, 0, 0); }
int waveInClose(void *hwi) { return set_running(hwi, 0, 1); }
