/* Stand-in for the kernel32.dll functions the player declares: job objects (handles only; the
   player ends the engine itself), GetModuleHandle and GetCurrentThreadId. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <unistd.h>

static long handles;

void *CreateJobObjectW(void *attributes, const unsigned short *name) { return (void *)(0x1000 + 4 * __sync_add_and_fetch(&handles, 1)); }
int SetInformationJobObject(void *job, int type, void *info, unsigned length) { return job != 0; }
int AssignProcessToJobObject(void *job, void *process) { return job != 0 && process != 0; }
int CloseHandle(void *handle) { return handle != 0; }
/* Only the calling program's own module (name NULL) is asked for. */
void *GetModuleHandleW(const unsigned short *name) { return name ? 0 : dlopen(0, RTLD_LAZY); }
unsigned GetCurrentThreadId(void) { return gettid(); }
