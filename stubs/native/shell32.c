/* Stand-in for shell32.dll (Windows): the folder picker, which answers with the input script's last
   `ordner PFAD` line (cancel when there is none), and the tray icon, whose clicks (`menue ID`) the
   user32 stand-in sends to the icon's window. Both are kept by the user32 stand-in beside this file. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

typedef struct { uint32_t cbSize; intptr_t hwnd; uint32_t uID, uFlags, uCallbackMessage; } NOTIFYICONDATAW;

static void *user32(const char *name)
{
    static void *h;
    if (!h)
    {
        Dl_info i;
        char p[4096];
        dladdr((void *)user32, &i);
        snprintf(p, sizeof p, "%s", i.dli_fname);
        char *s = strrchr(p, '/');
        strcpy(s ? s + 1 : p, "user32.dll");
        h = dlopen(p, RTLD_NOW);
    }
    return h ? dlsym(h, name) : NULL;
}

/* the "pidl" is the chosen path itself, allocated as FreeCoTaskMem (free) expects */
WCHAR *SHBrowseForFolder(void *bi)
{
    char p[4096];
    int (*ordner)(char *, int) = (int (*)(char *, int))user32("HudOrdner");
    if (!ordner || !ordner(p, sizeof p)) return NULL;
    WCHAR *w = malloc(sizeof(WCHAR) * (strlen(p) + 1)), *d = w;
    for (const unsigned char *s = (const unsigned char *)p; *s;) *d++ = (WCHAR)u8_zeichen(&s);
    *d = 0;
    return w;
}

int SHGetPathFromIDListW(const WCHAR *pidl, WCHAR *pfad)
{
    if (!pidl) return 0;
    while ((*pfad++ = *pidl++)) {}
    return 1;
}

int Shell_NotifyIconW(uint32_t was, const NOTIFYICONDATAW *d)
{
    void (*tray)(intptr_t, uint32_t, uint32_t) = (void (*)(intptr_t, uint32_t, uint32_t))user32("HudTray");
    if (tray && was == 0) tray(d->hwnd, d->uID, d->uCallbackMessage);   /* NIM_ADD */
    if (tray && was == 2) tray(0, 0, 0);                                 /* NIM_DELETE */
    return 1;
}
