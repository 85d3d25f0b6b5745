/* Stand-in for ole32.dll CoCreateInstance of the Core Audio MMDeviceEnumerator: default render
   endpoint -> IAudioSessionManager2 -> session enumerator -> IAudioSessionControl2 /
   ISimpleAudioVolume, laid out in the real interfaces' method order. The sessions are the
   calling process's child processes; a session's mute state lives in
   ${TMPDIR:-/tmp}/seltebex-audio-<pid>.txt ("1" muted, "0" not), which the engine stand-in reads. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int HRESULT;
typedef struct { unsigned char b[16]; } GUID;
#define G(a, b, c, d0, d1, d2, d3, d4, d5, d6, d7) {{ (a) & 255, (a) >> 8 & 255, (a) >> 16 & 255, (unsigned)(a) >> 24, \
    (b) & 255, (b) >> 8, (c) & 255, (c) >> 8, d0, d1, d2, d3, d4, d5, d6, d7 }}
static const GUID CLSID_Enumerator = G(0xBCDE0395, 0xE52F, 0x467C, 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E),
    IID_Unknown = G(0x00000000, 0x0000, 0x0000, 0xC0, 0, 0, 0, 0, 0, 0, 0x46),
    IID_Enumerator = G(0xA95664D2, 0x9614, 0x4F35, 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6),
    IID_Device = G(0xD666063F, 0x1587, 0x4E43, 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F),
    IID_Manager = G(0xBFA971F1, 0x4D5E, 0x40BB, 0x93, 0x5E, 0x96, 0x70, 0x39, 0xBF, 0xBE, 0xE8),
    IID_Manager2 = G(0x77AA99A0, 0x1BD6, 0x484F, 0x8B, 0xC7, 0x2C, 0x65, 0x4C, 0x9A, 0x9B, 0x6F),
    IID_Sessions = G(0xE2F5BB11, 0x0570, 0x40CA, 0xAC, 0xDD, 0x3A, 0xA0, 0x12, 0x77, 0xDE, 0xE8),
    IID_Control = G(0xF4B1A599, 0x7266, 0x4319, 0xA8, 0xCA, 0xE7, 0x0A, 0xCB, 0x11, 0xE8, 0xCD),
    IID_Control2 = G(0xBFB7FF88, 0x7239, 0x4FC9, 0x8F, 0xA2, 0x07, 0xC9, 0x50, 0xBE, 0x9C, 0x6D),
    IID_Volume = G(0x87CE5498, 0x68D6, 0x44E5, 0x92, 0x15, 0x6D, 0xA4, 0x7E, 0xF8, 0x83, 0xD8);
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

/* One object per COM object; vol is a second interface (ISimpleAudioVolume) on sessions. */
typedef struct obj { void **vt, **vol; long refs; const GUID *ids[2]; int pid, count, pids[]; } obj;
static void *volume_vt[];
static obj *self(void *p) { return *(void ***)p == volume_vt ? (obj *)((void **)p - 1) : p; }
static int same(const GUID *a, const GUID *b) { return !memcmp(a, b, 16); }
static long add_ref(void *p) { return __sync_add_and_fetch(&self(p)->refs, 1); }
static long release(void *p)
{
    obj *o = self(p);
    long n = __sync_sub_and_fetch(&o->refs, 1);
    if (!n) free(o);
    return n;
}
static HRESULT query(void *p, const GUID *iid, void **out)
{
    obj *o = self(p);
    if (!out) return E_POINTER;
    *out = same(iid, &IID_Unknown) || (o->ids[0] && same(iid, o->ids[0])) || (o->ids[1] && same(iid, o->ids[1])) ? (void *)o
        : o->vol && same(iid, &IID_Volume) ? (void *)&o->vol : NULL;
    if (!*out) return E_NOINTERFACE;
    add_ref(p);
    return 0;
}
static HRESULT not_impl() { return E_NOTIMPL; }
static obj *make(void **vt, const GUID *a, const GUID *b, int extra)
{
    obj *o = calloc(1, sizeof(obj) + extra * sizeof(int));
    o->vt = vt; o->refs = 1; o->ids[0] = a; o->ids[1] = b;
    return o;
}

static void mute_path(char *path, int pid)
{
    const char *tmp = getenv("TMPDIR");
    snprintf(path, 4096, "%s/seltebex-audio-%d.txt", tmp && *tmp ? tmp : "/tmp", pid);
}
/* ISimpleAudioVolume */
static HRESULT set_mute(void *p, int muted, const GUID *context)
{
    char path[4096];
    mute_path(path, self(p)->pid);
    FILE *f = fopen(path, "w");
    if (!f) return E_INVALIDARG;
    fputs(muted ? "1" : "0", f);
    return fclose(f) ? E_INVALIDARG : 0;
}
static HRESULT get_mute(void *p, int *muted)
{
    char path[4096], c = '0';
    mute_path(path, self(p)->pid);
    FILE *f = fopen(path, "r");
    if (f) { c = fgetc(f); fclose(f); }
    *muted = c == '1';
    return 0;
}
static void *volume_vt[] = { query, add_ref, release, not_impl, not_impl, set_mute, get_mute };

/* IAudioSessionControl2 */
static HRESULT get_process_id(void *p, unsigned *pid) { *pid = self(p)->pid; return 0; }
static void *control_vt[] = { query, add_ref, release,
    not_impl, not_impl, not_impl, not_impl, not_impl, not_impl, not_impl, not_impl, not_impl, /* IAudioSessionControl */
    not_impl, not_impl, get_process_id, not_impl, not_impl };

/* IAudioSessionEnumerator */
static HRESULT get_count(void *p, int *count) { *count = self(p)->count; return 0; }
static HRESULT get_session(void *p, int index, void **out)
{
    obj *o = self(p);
    if (index < 0 || index >= o->count) return E_INVALIDARG;
    obj *s = make(control_vt, &IID_Control, &IID_Control2, 0);
    s->vol = volume_vt; s->pid = o->pids[index];
    *out = s;
    return 0;
}
static void *sessions_vt[] = { query, add_ref, release, get_count, get_session };

/* IAudioSessionManager2: one session per child process of the caller. */
static HRESULT get_session_enumerator(void *p, void **out)
{
    obj *o = make(sessions_vt, &IID_Sessions, NULL, 4096);
    DIR *dir = opendir("/proc");
    struct dirent *e;
    while (dir && (e = readdir(dir)) && o->count < 4096) {
        char path[300], line[1024];
        int pid = atoi(e->d_name), parent = 0;
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/stat", pid);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        char *end = fgets(line, sizeof line, f) ? strrchr(line, ')') : NULL;
        fclose(f);
        if (end && sscanf(end + 1, " %*c %d", &parent) == 1 && parent == getpid()) o->pids[o->count++] = pid;
    }
    if (dir) closedir(dir);
    *out = o;
    return 0;
}
static void *manager_vt[] = { query, add_ref, release, not_impl, not_impl, get_session_enumerator,
    not_impl, not_impl, not_impl, not_impl };

/* IMMDevice */
static HRESULT activate(void *p, const GUID *iid, unsigned context, void *params, void **out)
{
    if (!same(iid, &IID_Manager2) && !same(iid, &IID_Manager)) return E_NOINTERFACE;
    *out = make(manager_vt, &IID_Manager, &IID_Manager2, 0);
    return 0;
}
static void *device_vt[] = { query, add_ref, release, activate, not_impl, not_impl, not_impl };

/* IMMDeviceEnumerator: the only endpoint is the default render (playback) device. */
static HRESULT get_default_endpoint(void *p, int flow, int role, void **out)
{
    if (flow != 0) return E_NOTFOUND;
    *out = make(device_vt, &IID_Device, NULL, 0);
    return 0;
}
static void *enumerator_vt[] = { query, add_ref, release, not_impl, get_default_endpoint, not_impl, not_impl, not_impl };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, unsigned context, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same(clsid, &CLSID_Enumerator)) return REGDB_E_CLASSNOTREG;
    obj *o = make(enumerator_vt, &IID_Enumerator, NULL, 0);
    HRESULT hr = query(o, iid, out);
    release(o);
    return hr;
}
