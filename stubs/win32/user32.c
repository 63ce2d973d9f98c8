/* Stand-in for the Windows user32 library, which this machine lacks (not Windows itself).
   It lets ずんだコピペ start under Mono: every function gives a plain neutral answer.
   No clipboard notices or key events ever arrive through it. */
#include <stdint.h>
#include <stddef.h>

typedef int BOOL;
typedef void *HANDLE;

#define MAX_FORMATS 256
static uint16_t *names[MAX_FORMATS];
static int count;

static int same(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) { a++; b++; }
    return *a == *b;
}

/* A new format number for each new name; the same name gets the same number again. */
unsigned int RegisterClipboardFormat(const uint16_t *name)
{
    static uint16_t store[MAX_FORMATS][128];
    int i, n;
    if (name == NULL) return 0;
    for (i = 0; i < count; i++) if (same(names[i], name)) return 0xC000 + i;
    if (count == MAX_FORMATS) return 0;
    for (n = 0; name[n] && n < 127; n++) store[count][n] = name[n];
    store[count][n] = 0;
    names[count] = store[count];
    return 0xC000 + count++;
}

BOOL AddClipboardFormatListener(HANDLE hwnd) { return 1; }
BOOL RemoveClipboardFormatListener(HANDLE hwnd) { return 1; }
/* The hook is accepted but never called. */
HANDLE SetWindowsHookEx(int id, void *fn, HANDLE mod, unsigned int thread) { return (HANDLE)1; }
BOOL UnhookWindowsHookEx(HANDLE hook) { return 1; }
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t w, intptr_t l) { return 0; }
unsigned int GetWindowThreadProcessId(HANDLE hwnd, unsigned int *pid) { if (pid) *pid = 0; return 0; }
BOOL IsClipboardFormatAvailable(unsigned int format) { return 0; }
BOOL OpenClipboard(HANDLE owner) { return 0; }
HANDLE GetClipboardData(unsigned int format) { return NULL; }
BOOL CloseClipboard(void) { return 1; }
HANDLE GetClipboardOwner(void) { return NULL; }
HANDLE GetForegroundWindow(void) { return NULL; }
BOOL SetForegroundWindow(HANDLE hwnd) { return 0; }
BOOL BringWindowToTop(HANDLE hwnd) { return 0; }
BOOL ShowWindow(HANDLE hwnd, int cmd) { return 0; }
BOOL IsIconic(HANDLE hwnd) { return 0; }
BOOL AttachThreadInput(unsigned int from, unsigned int to, BOOL attach) { return 0; }
BOOL GetGUIThreadInfo(unsigned int thread, void *info) { return 0; }
BOOL ClientToScreen(HANDLE hwnd, void *point) { return 0; }
void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, uintptr_t extra) { }
