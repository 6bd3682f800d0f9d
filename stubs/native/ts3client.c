/* Stand-in for the TeamSpeak 3 client library (ts3client), for the binding TsNative in Hud.Voice.
   One server connection at a time: startConnection reads the server's other clients from the file
   named by TS_TEILNEHMER (lines "id nick meta [spricht]", meta "-" = none; without the file the
   connection fails), adds the own client, reports the connect states 1..4 and a talk event for each
   client marked "spricht" through the registered callbacks. Keeps client variables (nick, meta
   data, talking), the local mute state and volume modifier per client, the own client's variables,
   playback/pre-processor values and one capture and one playback device. Logs each change of mute,
   volume and own flags to stderr ("ts3: ..."). No audio, no network. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { FEHLER_PARAM = 1, FEHLER_CLIENT = 0x200, FEHLER_HANDLER = 0x300, FEHLER_NICHT_VERBUNDEN = 0x301,
       FEHLER_VERBINDUNG = 0x302, FEHLER_INIT = 0x400, FEHLER_MODUS = 0xA00, FEHLER_GERAET = 0xA01 };
enum { NICKNAME = 1, TALKING = 4, INPUT_MUTED = 5, OUTPUT_MUTED = 6, INPUT_DEACTIVATED = 10, META_DATA = 15,
       IS_MUTED = 16, FLAGS = 32 };

typedef void (*StatusFn)(uint64_t, int, unsigned);
typedef void (*TalkFn)(uint64_t, int, int, uint16_t);
typedef struct { float x, y, z; } Vektor;
typedef struct { uint16_t id; char nick[64], meta[128]; int wert[FLAGS]; float laut; } Client;

static void *funcs[50];
static int init, verbunden, offen[2];
static uint64_t aktiv, naechster = 1;
static Client cl[128];
static int n;
static uint16_t ich;
static char lautstaerke[32] = "0", vad[16] = "false", vadPegel[16] = "0";
static const char *modus = "Windows Audio Session";
static const char *geraetName[2] = { "Mikrofon (Stand-in)", "Lautsprecher (Stand-in)" };
static const char *geraetId[2] = { "{0.0.1.00000000}.{5a1e7c10-0000-4000-8000-00000000c001}",
                                   "{0.0.0.00000000}.{5a1e7c10-0000-4000-8000-00000000a001}" };

static char *kopie(const char *s)
{
    char *p = malloc(strlen(s) + 1);
    strcpy(p, s);
    return p;
}

static Client *finde(uint64_t h, uint16_t id)
{
    if (h != aktiv || !verbunden) return 0;
    for (int i = 0; i < n; i++)
        if (cl[i].id == id) return &cl[i];
    return 0;
}

static unsigned pruefe(uint64_t h) { return h != aktiv ? FEHLER_HANDLER : !verbunden ? FEHLER_NICHT_VERBUNDEN : 0; }

static void status(uint64_t h, int s, unsigned fehler)
{
    if (funcs[0]) ((StatusFn)funcs[0])(h, s, fehler);
}

unsigned ts3client_getErrorMessage(unsigned code, char **r)
{
    const char *t = code == 0 ? "ok" : code == FEHLER_PARAM ? "invalid parameter" : code == FEHLER_CLIENT ? "invalid clientID"
        : code == FEHLER_HANDLER ? "invalid serverconnectionhandlerID" : code == FEHLER_NICHT_VERBUNDEN ? "not connected"
        : code == FEHLER_VERBINDUNG ? "failed connection initialization" : code == FEHLER_INIT ? "library not initialized"
        : code == FEHLER_MODUS ? "invalid sound mode" : code == FEHLER_GERAET ? "could not open device" : 0;
    if (!t) return FEHLER_PARAM;
    *r = kopie(t);
    return 0;
}

unsigned ts3client_initClientLib(void **f, void *rare, int logTypes, const char *logOrdner, const char *res)
{
    memcpy(funcs, f, sizeof funcs);
    init = 1;
    return 0;
}

unsigned ts3client_destroyClientLib(void)
{
    memset(funcs, 0, sizeof funcs);
    init = verbunden = 0;
    aktiv = 0;
    return 0;
}

unsigned ts3client_freeMemory(void *p)
{
    free(p);
    return 0;
}

unsigned ts3client_getDefaultCaptureMode(char **r) { *r = kopie(modus); return 0; }
unsigned ts3client_getDefaultPlayBackMode(char **r) { *r = kopie(modus); return 0; }

static unsigned liste(const char *m, int art, char ****r)
{
    if (strcmp(m, modus)) return FEHLER_MODUS;
    char ***a = calloc(2, sizeof *a);
    a[0] = malloc(2 * sizeof(char *));
    a[0][0] = kopie(geraetName[art]);
    a[0][1] = kopie(geraetId[art]);
    *r = a;
    return 0;
}

unsigned ts3client_getCaptureDeviceList(const char *m, char ****r) { return liste(m, 0, r); }
unsigned ts3client_getPlaybackDeviceList(const char *m, char ****r) { return liste(m, 1, r); }

static unsigned oeffne(uint64_t h, const char *m, const char *id, int art)
{
    if (h != aktiv) return FEHLER_HANDLER;
    if (strcmp(m, modus)) return FEHLER_MODUS;
    if (*id && strcmp(id, geraetId[art])) return FEHLER_GERAET;
    offen[art] = 1;
    return 0;
}

unsigned ts3client_openCaptureDevice(uint64_t h, const char *m, const char *id) { return oeffne(h, m, id, 0); }
unsigned ts3client_openPlaybackDevice(uint64_t h, const char *m, const char *id) { return oeffne(h, m, id, 1); }
unsigned ts3client_closeCaptureDevice(uint64_t h) { if (h != aktiv) return FEHLER_HANDLER; offen[0] = 0; return 0; }
unsigned ts3client_closePlaybackDevice(uint64_t h) { if (h != aktiv) return FEHLER_HANDLER; offen[1] = 0; return 0; }

unsigned ts3client_spawnNewServerConnectionHandler(int port, uint64_t *r)
{
    if (!init) return FEHLER_INIT;
    *r = aktiv = naechster++;
    verbunden = n = 0;
    return 0;
}

unsigned ts3client_destroyServerConnectionHandler(uint64_t h)
{
    if (h != aktiv) return FEHLER_HANDLER;
    aktiv = 0;
    verbunden = n = 0;
    return 0;
}

unsigned ts3client_createIdentity(char **r)
{
    char id[41];
    FILE *f = fopen("/dev/urandom", "rb");
    unsigned char b[20];
    if (!f || fread(b, 1, sizeof b, f) != sizeof b) { if (f) fclose(f); return FEHLER_PARAM; }
    fclose(f);
    for (int i = 0; i < 20; i++) sprintf(id + 2 * i, "%02x", b[i]);
    *r = kopie(id);
    return 0;
}

unsigned ts3client_startConnection(uint64_t h, const char *identitaet, const char *ip, unsigned port, const char *nick,
    const char **kanaele, const char *kanalPw, const char *serverPw)
{
    if (h != aktiv) return FEHLER_HANDLER;
    if (!identitaet || !*identitaet || !nick || !*nick) return FEHLER_PARAM;
    const char *datei = getenv("TS_TEILNEHMER");
    FILE *f = datei ? fopen(datei, "r") : 0;
    status(h, 1, 0);
    if (!f) { status(h, 0, FEHLER_VERBINDUNG); return 0; }
    char zeile[256], spricht[16];
    unsigned id;
    n = ich = 0;
    while (n < 127 && fgets(zeile, sizeof zeile, f))
    {
        Client *c = &cl[n];
        memset(c, 0, sizeof *c);
        spricht[0] = 0;
        if (sscanf(zeile, "%u %63s %127s %15s", &id, c->nick, c->meta, spricht) < 3 || id == 0 || id > 65000) continue;
        c->id = (uint16_t)id;
        if (!strcmp(c->meta, "-")) c->meta[0] = 0;
        c->wert[TALKING] = !strcmp(spricht, "spricht");
        if (c->id > ich) ich = c->id;
        n++;
    }
    fclose(f);
    memset(&cl[n], 0, sizeof cl[n]);
    cl[n].id = ++ich;
    snprintf(cl[n].nick, sizeof cl[n].nick, "%s", nick);
    n++;
    verbunden = 1;
    status(h, 2, 0);
    status(h, 3, 0);
    status(h, 4, 0);
    for (int i = 0; i < n; i++)
        if (cl[i].wert[TALKING] && funcs[22]) ((TalkFn)funcs[22])(h, 1, 0, cl[i].id);
    return 0;
}

unsigned ts3client_stopConnection(uint64_t h, const char *nachricht)
{
    if (h != aktiv) return FEHLER_HANDLER;
    if (!verbunden) return 0;
    verbunden = n = 0;
    status(h, 0, 0);
    return 0;
}

unsigned ts3client_getClientID(uint64_t h, uint16_t *r)
{
    unsigned e = pruefe(h);
    if (!e) *r = ich;
    return e;
}

unsigned ts3client_getClientList(uint64_t h, uint16_t **r)
{
    unsigned e = pruefe(h);
    if (e) return e;
    uint16_t *a = calloc(n + 1, sizeof *a);
    for (int i = 0; i < n; i++) a[i] = cl[i].id;
    *r = a;
    return 0;
}

unsigned ts3client_getClientVariableAsString(uint64_t h, uint16_t id, size_t flag, char **r)
{
    Client *c = finde(h, id);
    if (!c) return pruefe(h) ? pruefe(h) : FEHLER_CLIENT;
    if (flag != NICKNAME && flag != META_DATA) return FEHLER_PARAM;
    *r = kopie(flag == NICKNAME ? c->nick : c->meta);
    return 0;
}

unsigned ts3client_getClientVariableAsInt(uint64_t h, uint16_t id, size_t flag, int *r)
{
    Client *c = finde(h, id);
    if (!c) return pruefe(h) ? pruefe(h) : FEHLER_CLIENT;
    if (flag >= FLAGS || flag == NICKNAME || flag == META_DATA) return FEHLER_PARAM;
    *r = c->wert[flag];
    return 0;
}

unsigned ts3client_getConnectionVariableAsUInt64(uint64_t h, uint16_t id, size_t flag, uint64_t *r)
{
    if (!finde(h, id)) return pruefe(h) ? pruefe(h) : FEHLER_CLIENT;
    if (flag != 0) return FEHLER_PARAM;
    *r = 0; /* ping: the stand-in's server is in this process */
    return 0;
}

unsigned ts3client_setClientSelfVariableAsInt(uint64_t h, size_t flag, int wert)
{
    Client *c = finde(h, ich);
    if (!c) return pruefe(h);
    if (flag != INPUT_MUTED && flag != OUTPUT_MUTED && flag != INPUT_DEACTIVATED) return FEHLER_PARAM;
    if (c->wert[flag] != wert)
        fprintf(stderr, "ts3: self %s %d\n", flag == INPUT_MUTED ? "input_muted" : flag == OUTPUT_MUTED
            ? "output_muted" : "input_deactivated", wert);
    c->wert[flag] = wert;
    return 0;
}

unsigned ts3client_setClientSelfVariableAsString(uint64_t h, size_t flag, const char *wert)
{
    Client *c = finde(h, ich);
    if (!c) return pruefe(h);
    if (flag == NICKNAME) snprintf(c->nick, sizeof c->nick, "%s", wert);
    else if (flag == META_DATA) snprintf(c->meta, sizeof c->meta, "%s", wert);
    else return FEHLER_PARAM;
    return 0;
}

unsigned ts3client_flushClientSelfUpdates(uint64_t h, const char *rc) { return pruefe(h); }

unsigned ts3client_requestClientVariables(uint64_t h, uint16_t id, const char *rc)
{
    return finde(h, id) ? 0 : pruefe(h) ? pruefe(h) : FEHLER_CLIENT;
}

static unsigned stumm(uint64_t h, const uint16_t *ids, int an)
{
    for (; *ids; ids++)
    {
        Client *c = finde(h, *ids);
        if (!c) return pruefe(h) ? pruefe(h) : FEHLER_CLIENT;
        if (c->wert[IS_MUTED] != an) fprintf(stderr, "ts3: %s %u\n", an ? "mute" : "unmute", *ids);
        c->wert[IS_MUTED] = an;
    }
    return 0;
}

unsigned ts3client_requestMuteClients(uint64_t h, const uint16_t *ids, const char *rc) { return stumm(h, ids, 1); }
unsigned ts3client_requestUnmuteClients(uint64_t h, const uint16_t *ids, const char *rc) { return stumm(h, ids, 0); }

unsigned ts3client_setClientVolumeModifier(uint64_t h, uint16_t id, float wert)
{
    Client *c = finde(h, id);
    if (!c) return pruefe(h) ? pruefe(h) : FEHLER_CLIENT;
    if (c->laut != wert) fprintf(stderr, "ts3: volume %u %.1f\n", id, wert);
    c->laut = wert;
    return 0;
}

static unsigned setze(char *ziel, size_t groesse, const char *name, const char *wert)
{
    if (strcmp(ziel, wert)) fprintf(stderr, "ts3: %s %s\n", name, wert);
    snprintf(ziel, groesse, "%s", wert);
    return 0;
}

unsigned ts3client_setPlaybackConfigValue(uint64_t h, const char *ident, const char *wert)
{
    if (h != aktiv) return FEHLER_HANDLER;
    if (strcmp(ident, "volume_modifier")) return FEHLER_PARAM;
    return setze(lautstaerke, sizeof lautstaerke, ident, wert);
}

unsigned ts3client_setPreProcessorConfigValue(uint64_t h, const char *ident, const char *wert)
{
    if (h != aktiv) return FEHLER_HANDLER;
    if (!strcmp(ident, "vad")) return setze(vad, sizeof vad, ident, wert);
    if (!strcmp(ident, "voiceactivation_level")) return setze(vadPegel, sizeof vadPegel, ident, wert);
    return FEHLER_PARAM;
}

unsigned ts3client_systemset3DSettings(uint64_t h, float abstand, float abfall) { return pruefe(h); }

unsigned ts3client_systemset3DListenerAttributes(uint64_t h, const Vektor *pos, const Vektor *vorne, const Vektor *oben)
{
    return pruefe(h);
}

unsigned ts3client_channelset3DAttributes(uint64_t h, uint16_t id, const Vektor *pos)
{
    return finde(h, id) ? 0 : pruefe(h) ? pruefe(h) : FEHLER_CLIENT;
}
