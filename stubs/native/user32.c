/* Stand-in for user32.dll (Windows): the window, message, hotkey, key-state, menu and clipboard functions
   that Hud.Core and Hud.Ui (User32Lite) import. Windows keep their window procedure, styles and size;
   the message queue is fed from the input script named by HUD_EINGABE, one line at a time, as the program
   waits for messages (MsgWaitForMultipleObjects). Script lines: warte MS, maus X Y, klick X Y, druecke X Y,
   lasse X Y, rad X Y N, taste VK [MOD], halte VK MS, text ..., menue ID, ordner PFAD, ende.
   Input goes to the foreground window (SetForegroundWindow), else to the newest open window. One stderr line per window opened or closed.
   A program started by one that plays the script (the HUD started by the setup) inherits it open and does not play it. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <limits.h>
#include <time.h>
#include <unistd.h>
#include <sys/stat.h>
#include "win32.h"

#define WM_DESTROY 0x0002
#define WM_CLOSE 0x0010
#define WM_QUIT 0x0012
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define WM_CHAR 0x0102
#define WM_HOTKEY 0x0312
#define WM_MOUSEMOVE 0x0200
#define WM_LBUTTONDOWN 0x0201
#define WM_LBUTTONUP 0x0202
#define WM_RBUTTONUP 0x0205
#define WM_MOUSEWHEEL 0x020A

typedef intptr_t (*WNDPROC)(intptr_t hwnd, uint32_t msg, uintptr_t w, intptr_t l);
typedef struct { uint32_t cbSize, style; WNDPROC proc; int32_t clsExtra, wndExtra;
                 void *inst, *icon, *cursor, *brush; const WCHAR *menu, *name; void *iconSm; } WNDCLASSEXW;
typedef struct { intptr_t hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; int32_t x, y; uint32_t priv; } MSG;
typedef struct { int32_t x, y; } POINT;

static struct { WCHAR name[64]; WNDPROC proc; } K[32];
static int nK;
static struct { int offen; WNDPROC proc; intptr_t style, ex; int x, y, w, h; char titel[200]; } F[65];
static int nF;
static struct { intptr_t h; int id; uint32_t mod, vk; } HK[128];
static int nHK;

#define QN 4096
static MSG Q[QN];
static unsigned qa, qe;
static int quit, quitCode;

static FILE *skript;
static int skriptGeprueft;
static long long wartenBis, taste[256];
static char ordner[4096];
static int menueAntwort;
static intptr_t trayH, vorne;
static uint32_t trayId, trayMsg;
static void *clip;

static long long jetzt(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

static int gueltig(intptr_t h) { return h > 0 && h <= nF && F[h].offen; }

static void post(intptr_t h, uint32_t m, uintptr_t w, intptr_t l)
{
    if (qe - qa >= QN) return;
    MSG *q = &Q[qe++ % QN];
    memset(q, 0, sizeof *q);
    q->hwnd = h; q->message = m; q->wParam = w; q->lParam = l; q->time = (uint32_t)jetzt();
}

static intptr_t neuestes(void)
{
    for (int i = nF; i > 0; i--) if (F[i].offen) return i;
    return 0;
}

/* ── the input script ── */
static void zeile(char *z)
{
    char cmd[16] = "";
    int a = 0, b = 0, c = 0, n = 0;
    if (sscanf(z, "%15s %n", cmd, &n) < 1) return;
    char *rest = z + n;
    sscanf(rest, "%d %d %d", &a, &b, &c);
    intptr_t h = gueltig(vorne) ? vorne : neuestes();
    intptr_t xy = (intptr_t)((uint32_t)(uint16_t)b << 16 | (uint16_t)a);
    if (!strcmp(cmd, "warte")) wartenBis = jetzt() + a;
    else if (!strcmp(cmd, "maus")) post(h, WM_MOUSEMOVE, 0, xy);
    else if (!strcmp(cmd, "klick") || !strcmp(cmd, "druecke") || !strcmp(cmd, "lasse"))
    {
        post(h, WM_MOUSEMOVE, 0, xy);
        if (cmd[0] != 'l') { post(h, WM_LBUTTONDOWN, 1, xy); taste[1] = LLONG_MAX; }
        if (cmd[0] != 'd') { post(h, WM_LBUTTONUP, 0, xy); taste[1] = 0; }
    }
    else if (!strcmp(cmd, "rad"))
        post(h, WM_MOUSEWHEEL, (uintptr_t)(uint32_t)(c * 120) << 16,
             (intptr_t)((uint32_t)(uint16_t)(F[h].y + b) << 16 | (uint16_t)(F[h].x + a)));
    else if (!strcmp(cmd, "taste"))
    {
        int i = 0;
        while (i < nHK && !(HK[i].vk == (uint32_t)a && HK[i].mod == (uint32_t)b)) i++;
        if (i < nHK) post(HK[i].h, WM_HOTKEY, (uintptr_t)HK[i].id, (intptr_t)a << 16 | b);
        else { post(h, WM_KEYDOWN, (uintptr_t)a, 1); post(h, WM_KEYUP, (uintptr_t)a, (intptr_t)0xC0000001); }
    }
    else if (!strcmp(cmd, "halte")) taste[a & 255] = jetzt() + b;
    else if (!strcmp(cmd, "text"))
        for (const unsigned char *p = (const unsigned char *)rest; *p;) post(h, WM_CHAR, u8_zeichen(&p), 1);
    else if (!strcmp(cmd, "menue")) { menueAntwort = a; if (gueltig(trayH)) post(trayH, trayMsg, trayId, WM_RBUTTONUP); }
    else if (!strcmp(cmd, "ordner")) snprintf(ordner, sizeof ordner, "%s", rest);
    else if (!strcmp(cmd, "ende"))
        for (int i = nF; i > 0; i--) if (F[i].offen) post(i, WM_CLOSE, 0, 0);
}

/* 1 when this process inherited the script open from the program that started it (the setup starting the HUD):
   that program plays the script, this one leaves it alone */
static int geerbt(int eigen)
{
    struct stat s, t;
    if (fstat(eigen, &s)) return 0;
    for (int fd = 3; fd < 1024; fd++)
        if (fd != eigen && !fstat(fd, &t) && t.st_dev == s.st_dev && t.st_ino == s.st_ino) return 1;
    return 0;
}

/* reads and runs the next script line; 0 when there is none (yet) */
static int skriptSchritt(void)
{
    char z[4096];
    if (!skriptGeprueft)
    {
        skriptGeprueft = 1;
        const char *p = getenv("HUD_EINGABE");
        if (p && *p && !(skript = fopen(p, "r"))) fprintf(stderr, "[user32] HUD_EINGABE nicht lesbar: %s\n", p);
        if (skript && geerbt(fileno(skript))) { fclose(skript); skript = NULL; }
    }
    if (!skript) return 0;
    clearerr(skript);
    if (!fgets(z, sizeof z, skript)) return 0;
    z[strcspn(z, "\r\n")] = 0;
    zeile(z);
    return 1;
}

/* called by the shell32 stand-in */
void HudTray(intptr_t h, uint32_t id, uint32_t msg) { trayH = h; trayId = id; trayMsg = msg; }
int HudOrdner(char *ziel, int n)
{
    int l = (int)strlen(ordner);
    snprintf(ziel, (size_t)n, "%s", ordner);
    ordner[0] = 0;
    return l;
}

/* ── windows ── */
static int gleich16(const WCHAR *a, const WCHAR *b)
{
    while (*a && *a == *b) { a++; b++; }
    return *a == *b;
}

static int klasse(const WCHAR *name)
{
    if ((uintptr_t)name < 0x10000) return (int)((uintptr_t)name - 0xC000);   /* an atom */
    for (int i = 0; i < nK; i++) if (gleich16(K[i].name, name)) return i;
    return -1;
}

uint16_t RegisterClassExW(const WNDCLASSEXW *c)
{
    int i = klasse(c->name);
    if (i < 0 && nK < 32) i = nK++;
    if (i < 0) return 0;
    memset(K[i].name, 0, sizeof K[i].name);
    for (int j = 0; j < 63 && c->name[j]; j++) K[i].name[j] = c->name[j];
    K[i].proc = c->proc;
    return (uint16_t)(0xC000 + i);
}

intptr_t CreateWindowExW(uint32_t ex, const WCHAR *cls, const WCHAR *titel, uint32_t style, int x, int y, int w, int h,
                         intptr_t parent, intptr_t menu, void *inst, void *param)
{
    int k = klasse(cls);
    if (k < 0 || k >= nK || nF == 64) return 0;
    intptr_t f = ++nF;
    F[f].offen = 1; F[f].proc = K[k].proc; F[f].style = style; F[f].ex = ex;
    F[f].x = x; F[f].y = y; F[f].w = w; F[f].h = h;
    u16_zu_u8(titel, F[f].titel, sizeof F[f].titel);
    fprintf(stderr, "[user32] Fenster offen #%d \"%s\" %dx%d\n", (int)f, F[f].titel, w, h);
    return f;
}

int DestroyWindow(intptr_t h)
{
    if (!gueltig(h)) return 0;
    F[h].offen = 0;
    for (int i = 0; i < nHK; i++) if (HK[i].h == h) HK[i--] = HK[--nHK];
    fprintf(stderr, "[user32] Fenster zu #%d \"%s\"\n", (int)h, F[h].titel);
    F[h].proc(h, WM_DESTROY, 0, 0);
    return 1;
}

intptr_t DefWindowProcW(intptr_t h, uint32_t m, uintptr_t w, intptr_t l)
{
    if (m == WM_CLOSE) DestroyWindow(h);
    return 0;
}

intptr_t SendMessageW(intptr_t h, uint32_t m, uintptr_t w, intptr_t l) { return gueltig(h) ? F[h].proc(h, m, w, l) : 0; }
int PostMessageW(intptr_t h, uint32_t m, uintptr_t w, intptr_t l)
{
    if (!gueltig(h)) return 0;
    post(h, m, w, l);
    return 1;
}
void PostQuitMessage(int code) { quit = 1; quitCode = code; }

intptr_t GetWindowLongPtrW(intptr_t h, int i) { return !gueltig(h) ? 0 : i == -16 ? F[h].style : i == -20 ? F[h].ex : 0; }
intptr_t SetWindowLongPtrW(intptr_t h, int i, intptr_t v)
{
    intptr_t alt = GetWindowLongPtrW(h, i);
    if (gueltig(h) && i == -16) F[h].style = v;
    if (gueltig(h) && i == -20) F[h].ex = v;
    return alt;
}

int GetSystemMetrics(int i) { return i == 0 ? 1920 : i == 1 ? 1080 : 0; }
uint32_t GetDpiForSystem(void) { return 96; }
int ScreenToClient(intptr_t h, POINT *p) { p->x -= F[gueltig(h) ? h : 0].x; p->y -= F[gueltig(h) ? h : 0].y; return gueltig(h); }
int GetCursorPos(POINT *p) { p->x = p->y = 0; return 1; }
int ReleaseCapture(void) { return 1; }
int SetForegroundWindow(intptr_t h) { if (gueltig(h)) vorne = h; return gueltig(h); }
intptr_t GetForegroundWindow(void) { return vorne; }
intptr_t LoadIconW(void *inst, const WCHAR *name) { return 1; }
int SetLayeredWindowAttributes(intptr_t h, uint32_t key, uint8_t alpha, uint32_t flags) { return gueltig(h) && (F[h].ex & 0x80000); }

/* ── messages ── */
uint32_t MsgWaitForMultipleObjects(uint32_t n, void *handles, int alle, uint32_t ms, uint32_t maske)
{
    long long ende = jetzt() + ms;
    for (;;)
    {
        if (qe != qa || quit) return 0;
        long long t = jetzt();
        if (t >= wartenBis && skriptSchritt()) continue;
        if (t >= ende) return 258;   /* WAIT_TIMEOUT */
        long long bis = wartenBis > t && wartenBis < ende ? wartenBis : ende;
        usleep((useconds_t)(bis - t) * 1000);
    }
}

int PeekMessageW(MSG *m, intptr_t h, uint32_t von, uint32_t bis, uint32_t entfernen)
{
    if (qe == qa)
    {
        if (!quit) return 0;
        memset(m, 0, sizeof *m);
        m->message = WM_QUIT; m->wParam = (uintptr_t)quitCode;
        if (entfernen & 1) quit = 0;
        return 1;
    }
    *m = Q[qa % QN];
    if (entfernen & 1) qa++;
    return 1;
}

int TranslateMessage(const MSG *m) { return 0; }
intptr_t DispatchMessageW(const MSG *m) { return gueltig(m->hwnd) ? F[m->hwnd].proc(m->hwnd, m->message, m->wParam, m->lParam) : 0; }

/* ── hotkeys and key state ── */
int RegisterHotKey(intptr_t h, int id, uint32_t mod, uint32_t vk)
{
    mod &= 0xF;   /* without MOD_NOREPEAT */
    for (int i = 0; i < nHK; i++) if (HK[i].vk == vk && HK[i].mod == mod) return 0;   /* already registered */
    if (nHK == 128) return 0;
    HK[nHK].h = h; HK[nHK].id = id; HK[nHK].mod = mod; HK[nHK++].vk = vk;
    return 1;
}

int UnregisterHotKey(intptr_t h, int id)
{
    for (int i = 0; i < nHK; i++)
        if (HK[i].h == h && HK[i].id == id) { HK[i] = HK[--nHK]; return 1; }
    return 0;
}

int16_t GetAsyncKeyState(int vk) { return taste[vk & 255] > jetzt() ? (int16_t)0x8000 : 0; }

/* ── tray menu ── */
intptr_t CreatePopupMenu(void) { return 1; }
int AppendMenuW(intptr_t menu, uint32_t flags, uintptr_t id, const WCHAR *text) { return 1; }
int DestroyMenu(intptr_t menu) { return 1; }
int TrackPopupMenu(intptr_t menu, uint32_t flags, int x, int y, int r, intptr_t h, void *rect)
{
    int a = menueAntwort;   /* the entry the script's `menue ID` chose */
    menueAntwort = 0;
    return a;
}

/* ── clipboard (text held in this process) ── */
int OpenClipboard(intptr_t h) { return 1; }
int CloseClipboard(void) { return 1; }
int EmptyClipboard(void) { free(clip); clip = NULL; return 1; }
void *SetClipboardData(uint32_t format, void *daten) { if (format == 13) clip = daten; return format == 13 ? daten : NULL; }
void *GetClipboardData(uint32_t format) { return format == 13 ? clip : NULL; }
