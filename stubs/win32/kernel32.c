/* Stand-in for the Windows kernel32 functions that ずんだコピペ calls, which this machine lacks.
   Plain neutral answers, so the program runs under Mono. */
#include <stdint.h>
#include <stddef.h>
#include <unistd.h>
#include <sys/syscall.h>

void *GetModuleHandle(const uint16_t *name) { return (void *)1; }
void *GlobalLock(void *h) { return NULL; }
int GlobalUnlock(void *h) { return 0; }
unsigned int GetCurrentThreadId(void) { return (unsigned int)syscall(SYS_gettid); }
