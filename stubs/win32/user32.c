// Stand-in for Windows' user32.dll (built as libuser32.so for Mono): the calls src/ imports,
// answered as a desktop with only this program's window on it. Window and hook calls succeed
// without effect, no key is ever down, and nothing is sent anywhere.
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef struct { int32_t l, t, r, b; } RECT;

intptr_t SendMessage(void *h, int32_t msg, intptr_t w, const void *l) { return 0; }
int32_t FlashWindow(void *h, int32_t invert) { return 0; }
// The front window is always one of ours: this process owns it.
void *GetForegroundWindow(void) { return (void *)1; }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) { if (pid) *pid = getpid(); return getpid(); }
int32_t AttachThreadInput(uint32_t a, uint32_t b, int32_t attach) { return 1; }
int32_t SetForegroundWindow(void *h) { return 1; }
int32_t BringWindowToTop(void *h) { return 1; }
// There is no foreign window to measure, so these fail as they do for a closed window.
int32_t GetClientRect(void *h, RECT *r) { memset(r, 0, sizeof *r); return 0; }
int32_t ClientToScreen(void *h, void *p) { return 1; }
// The hook is accepted but never called: no keys come from here.
void *SetWindowsHookEx(int32_t id, void *fn, void *mod, uint32_t thread) { return (void *)1; }
int32_t UnhookWindowsHookEx(void *h) { return 1; }
intptr_t CallNextHookEx(void *h, int32_t code, intptr_t w, intptr_t l) { return 0; }
int16_t GetAsyncKeyState(int32_t vk) { return 0; }
uint32_t SendInput(uint32_t n, void *inputs, int32_t size) { return n; }
// No icons to turn into cursors, so the caller keeps the default pointer.
int32_t GetIconInfo(void *icon, void *info) { memset(info, 0, 32); return 0; }
void *CreateIconIndirect(void *info) { return 0; }
int32_t DestroyIcon(void *icon) { return 1; }
