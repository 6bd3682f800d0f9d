/* Stand-in for kernel32.dll (Windows): the global memory the clipboard text travels in, and the module handle
   a window class is registered for. */
#include <stdint.h>
#include <stdlib.h>

void *GlobalAlloc(uint32_t flags, size_t n) { return calloc(1, n ? n : 1); }
void *GlobalLock(void *h) { return h; }
int GlobalUnlock(void *h) { return 0; }
void *GlobalFree(void *h) { free(h); return NULL; }
void *GetModuleHandleW(const uint16_t *name) { return (void *)(intptr_t)0x400000; }
