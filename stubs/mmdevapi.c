/* Stand-in for the Windows audio engine's process-loopback capture (Mmdevapi.dll) and for the
   user32 and kernel32 calls of DiscypeAudio, for running it under Mono on Linux.
   Its world is the folder $AUDIO_STUB_DIR: <pid>.pcm is the audio that process plays (48 kHz,
   16-bit little-endian, stereo) and "windows" lists the open windows, one "<hwnd> <pid>" a line.
   Capture runs in real time: a packet of 480 frames comes due every 10 ms after Start. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef int HRESULT;
typedef HRESULT (*Method)();
typedef struct { unsigned d1; unsigned short d2, d3; unsigned char d4[8]; } GUID;
typedef struct { Method *vtbl; const GUID *iid; } Object;
typedef struct { unsigned short vt, r1, r2, r3; unsigned cbSize; void *pBlobData; } PropVariantBlob;
typedef struct { int ActivationType; unsigned TargetProcessId; int ProcessLoopbackMode; } ActivationParams;
typedef struct { unsigned short wFormatTag, nChannels; unsigned nSamplesPerSec, nAvgBytesPerSec;
                 unsigned short nBlockAlign, wBitsPerSample, cbSize; } WaveFormatEx;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define AUDCLNT_E_DEVICE_INVALIDATED ((HRESULT)0x88890004)
#define AUDCLNT_E_UNSUPPORTED_FORMAT ((HRESULT)0x88890008)
#define AUDCLNT_E_SERVICE_NOT_RUNNING ((HRESULT)0x88890010)
#define AUDCLNT_STREAMFLAGS_LOOPBACK 0x00020000u
#define AUDCLNT_BUFFERFLAGS_SILENT 0x2u
#define VT_BLOB 65
#define WAIT_TIMEOUT 0x102u
#define FRAMES 480
#define PERIOD_NS 10000000LL

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IAudioClient =
    {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2}};
static const GUID IID_IAudioCaptureClient =
    {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17}};
static const GUID IID_IActivateAudioInterfaceAsyncOperation =
    {0x72A22D78, 0xCDE4, 0x431D, {0xB8, 0xCC, 0x84, 0x3A, 0x71, 0x19, 0x9B, 0x6D}};

/* One capture a process, as the program makes. */
static struct {
    char dir[4096];
    unsigned pid;
    int mode, started;
    HRESULT result;
    void *event;
    long long start;
    unsigned long long pos;
    short packet[FRAMES * 2];
} cap;
static int event;

static long long now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000000000LL + t.tv_nsec;
}

static void sleep_ns(long long ns)
{
    struct timespec t = {ns / 1000000000LL, ns % 1000000000LL};
    nanosleep(&t, NULL);
}

static int is_dir(const char *path)
{
    struct stat st;
    return path && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = self;
    return S_OK;
}

/* The objects are static, so the count is never used to free them. */
static unsigned AddRef(Object *self) { return 1; }
static unsigned Release(Object *self) { return 1; }
static HRESULT NotImpl() { return E_NOTIMPL; }

/* IAudioCaptureClient */
static void add_source(const char *path, int *mix, int *any)
{
    short samples[FRAMES * 2];
    FILE *f = fopen(path, "rb");
    if (!f) return;
    size_t n = fseek(f, (long)(cap.pos * 4), SEEK_SET) ? 0 : fread(samples, 2, FRAMES * 2, f);
    fclose(f);
    for (size_t i = 0; i < n; i++) mix[i] += samples[i];
    if (n) *any = 1;
}

static HRESULT GetBuffer(Object *self, void **data, unsigned *frames, unsigned *flags,
                         unsigned long long *devicePosition, unsigned long long *qpcPosition)
{
    int mix[FRAMES * 2] = {0}, any = 0;
    char path[4200], own[32];
    if (!is_dir(cap.dir)) return AUDCLNT_E_DEVICE_INVALIDATED;
    snprintf(own, sizeof own, "%u.pcm", cap.pid);
    if (cap.mode == 0) {
        snprintf(path, sizeof path, "%s/%s", cap.dir, own);
        add_source(path, mix, &any);
    } else {
        DIR *d = opendir(cap.dir);
        struct dirent *e;
        while (d && (e = readdir(d))) {
            size_t len = strlen(e->d_name);
            if (len < 4 || strcmp(e->d_name + len - 4, ".pcm") || !strcmp(e->d_name, own)) continue;
            snprintf(path, sizeof path, "%s/%s", cap.dir, e->d_name);
            add_source(path, mix, &any);
        }
        if (d) closedir(d);
    }
    for (int i = 0; i < FRAMES * 2; i++)
        cap.packet[i] = mix[i] > 32767 ? 32767 : mix[i] < -32768 ? -32768 : mix[i];
    *data = cap.packet;
    *frames = FRAMES;
    *flags = any ? 0 : AUDCLNT_BUFFERFLAGS_SILENT;
    *devicePosition = cap.pos;
    *qpcPosition = now_ns() / 100;
    return S_OK;
}

static HRESULT ReleaseBuffer(Object *self, unsigned frames)
{
    cap.pos += frames;
    return S_OK;
}

static long long next_due_ns(void)
{
    return cap.start + (long long)(cap.pos / FRAMES + 1) * PERIOD_NS - now_ns();
}

static HRESULT GetNextPacketSize(Object *self, unsigned *frames)
{
    *frames = cap.started && next_due_ns() <= 0 ? FRAMES : 0;
    return S_OK;
}

static Method capture_vtbl[] = {(Method)QueryInterface, (Method)AddRef, (Method)Release,
                                (Method)GetBuffer, (Method)ReleaseBuffer, (Method)GetNextPacketSize};
static Object capture_client = {capture_vtbl, &IID_IAudioCaptureClient};

/* IAudioClient */
static HRESULT Initialize(Object *self, int shareMode, unsigned streamFlags, long long duration,
                          long long periodicity, const WaveFormatEx *format, const GUID *session)
{
    if (shareMode != 0 || !(streamFlags & AUDCLNT_STREAMFLAGS_LOOPBACK)) return E_INVALIDARG;
    if (format->wFormatTag != 1 || format->nChannels != 2 || format->nSamplesPerSec != 48000 ||
        format->wBitsPerSample != 16)
        return AUDCLNT_E_UNSUPPORTED_FORMAT;
    return S_OK;
}

static HRESULT Start(Object *self)
{
    cap.start = now_ns();
    cap.started = 1;
    return S_OK;
}

static HRESULT SetEventHandle(Object *self, void *handle)
{
    cap.event = handle;
    return S_OK;
}

static HRESULT GetService(Object *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IAudioCaptureClient, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = &capture_client;
    return S_OK;
}

/* GetBufferSize to GetDevicePeriod, then Stop and Reset, are not called by the program. */
static Method client_vtbl[] = {(Method)QueryInterface, (Method)AddRef, (Method)Release,
                               (Method)Initialize, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl,
                               NotImpl, (Method)Start, NotImpl, NotImpl, (Method)SetEventHandle,
                               (Method)GetService};
static Object audio_client = {client_vtbl, &IID_IAudioClient};

/* IActivateAudioInterfaceAsyncOperation */
static HRESULT GetActivateResult(Object *self, HRESULT *result, void **activated)
{
    *result = cap.result;
    *activated = cap.result == S_OK ? &audio_client : NULL;
    return S_OK;
}

static Method operation_vtbl[] = {(Method)QueryInterface, (Method)AddRef, (Method)Release,
                                  (Method)GetActivateResult};
static Object operation = {operation_vtbl, &IID_IActivateAudioInterfaceAsyncOperation};

HRESULT ActivateAudioInterfaceAsync(const unsigned short *path, const GUID *iid,
                                    const PropVariantBlob *params, Object *handler, Object **op)
{
    const char *expected = "VAD\\Process_Loopback", *dir = getenv("AUDIO_STUB_DIR");
    const ActivationParams *act = params ? params->pBlobData : NULL;
    size_t i = 0;
    while (expected[i] && path[i] == (unsigned char)expected[i]) i++;
    if (expected[i] || path[i]) return E_INVALIDARG;
    if (memcmp(iid, &IID_IAudioClient, sizeof(GUID))) return E_NOINTERFACE;
    if (!act || params->vt != VT_BLOB || params->cbSize != sizeof(ActivationParams) ||
        act->ActivationType != 1)
        return E_INVALIDARG;
    cap.pid = act->TargetProcessId;
    cap.mode = act->ProcessLoopbackMode;
    cap.result = is_dir(dir) ? S_OK : AUDCLNT_E_SERVICE_NOT_RUNNING;
    if (cap.result == S_OK) snprintf(cap.dir, sizeof cap.dir, "%s", dir);
    *op = &operation;
    handler->vtbl[3](handler, &operation); /* ActivateCompleted, before returning, as Windows may */
    return S_OK;
}

/* user32 */
unsigned GetWindowThreadProcessId(void *hwnd, unsigned *processId)
{
    char path[4200];
    long long window;
    unsigned pid;
    FILE *f;
    *processId = 0;
    snprintf(path, sizeof path, "%s/windows", getenv("AUDIO_STUB_DIR") ? getenv("AUDIO_STUB_DIR") : "");
    if (!(f = fopen(path, "r"))) return 0;
    while (fscanf(f, "%lld %u", &window, &pid) == 2)
        if (window == (long long)(long)hwnd) {
            *processId = pid;
            break;
        }
    fclose(f);
    return *processId ? 1 : 0;
}

/* kernel32 */
void *CreateEvent(void *attrs, int manualReset, int initialState, const char *name)
{
    return &event;
}

unsigned WaitForSingleObject(void *handle, unsigned milliseconds)
{
    long long timeout = milliseconds * 1000000LL;
    if (handle == cap.event && cap.started) {
        long long due = next_due_ns();
        if (due <= timeout) {
            if (due > 0) sleep_ns(due);
            return 0; /* WAIT_OBJECT_0 */
        }
    }
    sleep_ns(timeout);
    return WAIT_TIMEOUT;
}
