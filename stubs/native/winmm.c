/* Stand-in for winmm.dll (Windows multimedia API), for the calls of WindowsStandardGeraet and
   MikrofonPegel (Hud.Voice): one playback device (0) and one capture device (0), both the
   preferred ones of the wave mapper; the playback device's name and endpoint ID (the same ID the
   ts3client stand-in lists); one mixer (0) on the capture device with a volume control whose value
   it keeps. Logs each change of the mic level to stderr ("winmm: ..."). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define WAVE_MAPPER 0xFFFFFFFFu
#define DRVM_MAPPER_PREFERRED_GET 0x2015
#define DRV_QUERYFUNCTIONINSTANCEIDSIZE 0x0812
#define DRV_QUERYFUNCTIONINSTANCEID 0x0811
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALFLAG 10
#define MMSYSERR_INVALPARAM 11
#define MIXERR_INVALLINE 1024
#define MIXERR_INVALCONTROL 1025
#define MIXER_OBJECTF_WAVEIN 0x20000000u
#define MIXER_GETLINEINFOF_COMPONENTTYPE 3
#define MIXER_GETLINECONTROLSF_ONEBYTYPE 2
#define DST_WAVEIN 7
#define CONTROLTYPE_VOLUME 0x50030001u
#define LINE_ID 0xFFFF0000u
#define CONTROL_ID 1
#define HMIXER_WERT 0x4D49u

static const char *ausgabeName = "Lautsprecher (Stand-in)";
static const char *ausgabeId = "{0.0.0.00000000}.{5a1e7c10-0000-4000-8000-00000000a001}";
static uint32_t pegel = 0xFFFF;

#pragma pack(push, 1)
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32];
                 uint32_t dwFormats; uint16_t wChannels, wReserved1; uint32_t dwSupport; } WAVEOUTCAPSW;
typedef struct { uint32_t cbStruct, dwDestination, dwSource, dwLineID, fdwLine; uintptr_t dwUser;
                 uint32_t dwComponentType, cChannels, cConnections, cControls; uint16_t szShortName[16], szName[64];
                 uint32_t dwType, dwDeviceID; uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32]; } MIXERLINEW;
typedef struct { uint32_t cbStruct, dwControlID, dwControlType, fdwControl, cMultipleItems;
                 uint16_t szShortName[16], szName[64]; int32_t lMinimum, lMaximum; uint32_t reserved[4], metrics[6]; } MIXERCONTROLW;
typedef struct { uint32_t cbStruct, dwLineID, dwControlType, cControls, cbmxctrl; MIXERCONTROLW *pamxctrl; } MIXERLINECONTROLSW;
typedef struct { uint32_t cbStruct, dwControlID, cChannels; uintptr_t cMultipleItems; uint32_t cbDetails; void *paDetails; } MIXERCONTROLDETAILS;
#pragma pack(pop)

static void breit(uint16_t *ziel, const char *s, size_t n)
{
    size_t i = 0;
    for (; s[i] && i + 1 < n; i++) ziel[i] = (uint16_t)s[i];
    ziel[i] = 0;
}

static uint32_t bevorzugt(uintptr_t h, uint32_t msg, uintptr_t dw1, uintptr_t dw2)
{
    if ((uint32_t)h != WAVE_MAPPER || msg != DRVM_MAPPER_PREFERRED_GET) return MMSYSERR_NOTSUPPORTED;
    if (!dw1 || !dw2) return MMSYSERR_INVALPARAM;
    *(uint32_t *)dw1 = 0;
    *(uint32_t *)dw2 = 0;
    return 0;
}

uint32_t waveInMessage(uintptr_t hwi, uint32_t msg, uintptr_t dw1, uintptr_t dw2)
{
    return bevorzugt(hwi, msg, dw1, dw2);
}

uint32_t waveOutMessage(uintptr_t hwo, uint32_t msg, uintptr_t dw1, uintptr_t dw2)
{
    if ((uint32_t)hwo == WAVE_MAPPER) return bevorzugt(hwo, msg, dw1, dw2);
    if (hwo != 0) return MMSYSERR_BADDEVICEID;
    size_t bytes = (strlen(ausgabeId) + 1) * 2;
    if (msg == DRV_QUERYFUNCTIONINSTANCEIDSIZE) { *(uint32_t *)dw1 = (uint32_t)bytes; return 0; }
    if (msg != DRV_QUERYFUNCTIONINSTANCEID) return MMSYSERR_NOTSUPPORTED;
    if (dw2 < bytes) return MMSYSERR_INVALPARAM;
    breit((uint16_t *)dw1, ausgabeId, dw2 / 2);
    return 0;
}

uint32_t waveOutGetDevCapsW(uintptr_t id, WAVEOUTCAPSW *caps, uint32_t cb)
{
    if (id != 0) return MMSYSERR_BADDEVICEID;
    if (cb < sizeof *caps) return MMSYSERR_INVALPARAM;
    memset(caps, 0, sizeof *caps);
    breit(caps->szPname, ausgabeName, 32);
    caps->wChannels = 2;
    return 0;
}

uint32_t mixerOpen(uintptr_t *phmx, uint32_t id, uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    if (id != 0) return MMSYSERR_BADDEVICEID;
    if ((flags & 0xF0000000u) != MIXER_OBJECTF_WAVEIN && (flags & 0xF0000000u) != 0) return MMSYSERR_INVALFLAG;
    *phmx = HMIXER_WERT;
    return 0;
}

uint32_t mixerClose(uintptr_t h) { return h == HMIXER_WERT ? 0 : MMSYSERR_INVALHANDLE; }

uint32_t mixerGetLineInfoW(uintptr_t h, MIXERLINEW *z, uint32_t flags)
{
    if (h != HMIXER_WERT) return MMSYSERR_INVALHANDLE;
    if ((flags & 0xF) != MIXER_GETLINEINFOF_COMPONENTTYPE) return MMSYSERR_NOTSUPPORTED;
    if (z->cbStruct < sizeof *z || z->dwComponentType != DST_WAVEIN) return MIXERR_INVALLINE;
    z->dwLineID = LINE_ID;
    z->cChannels = 1;
    z->cControls = 1;
    breit(z->szName, "Aufnahme", 64);
    return 0;
}

uint32_t mixerGetLineControlsW(uintptr_t h, MIXERLINECONTROLSW *a, uint32_t flags)
{
    if (h != HMIXER_WERT) return MMSYSERR_INVALHANDLE;
    if ((flags & 0xF) != MIXER_GETLINECONTROLSF_ONEBYTYPE) return MMSYSERR_NOTSUPPORTED;
    if (a->dwLineID != LINE_ID) return MIXERR_INVALLINE;
    if (a->dwControlType != CONTROLTYPE_VOLUME || a->cbmxctrl < sizeof(MIXERCONTROLW)) return MIXERR_INVALCONTROL;
    MIXERCONTROLW *r = a->pamxctrl;
    memset(r, 0, sizeof *r);
    r->cbStruct = sizeof *r;
    r->dwControlID = CONTROL_ID;
    r->dwControlType = CONTROLTYPE_VOLUME;
    r->lMinimum = 0;
    r->lMaximum = 0xFFFF;
    breit(r->szName, "Mikrofonpegel", 64);
    return 0;
}

uint32_t mixerSetControlDetails(uintptr_t h, MIXERCONTROLDETAILS *d, uint32_t flags)
{
    if (h != HMIXER_WERT) return MMSYSERR_INVALHANDLE;
    if ((flags & 0xF) != 0) return MMSYSERR_NOTSUPPORTED;
    if (d->dwControlID != CONTROL_ID) return MIXERR_INVALCONTROL;
    if (d->cbDetails < 4 || !d->paDetails) return MMSYSERR_INVALPARAM;
    uint32_t wert = *(uint32_t *)d->paDetails;
    if (wert > 0xFFFF) return MMSYSERR_INVALPARAM;
    if (wert != pegel) fprintf(stderr, "winmm: mikrofonpegel %u/65535\n", wert);
    pegel = wert;
    return 0;
}
