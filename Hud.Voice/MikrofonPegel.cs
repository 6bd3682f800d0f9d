/*
 * Sets the capture volume in steps that each need the result of the one before: ask the wave
 * mapper for the preferred wave-in device, open that device's mixer, look up its wave-in
 * destination line, find the line's volume control and its range, then write one scaled value. Any
 * nonzero winmm result ends with false. Once the mixer is open, the finally block closes it on
 * every path.
 */
using System.Runtime.InteropServices;

namespace Hud.Voice;

/// <summary>
/// Windows-Mikrofonpegel über die winmm-Mixer-API: Lautstärkeregler der Aufnahme-Zeile
/// (WAVEIN-Ziel) des bevorzugten Aufnahmegeräts.
/// </summary>
public static unsafe class MikrofonPegel
{
    private const uint DRVM_MAPPER_PREFERRED_GET = 0x2015;
    private const uint MIXER_OBJECTF_WAVEIN = 0x20000000;
    private const uint MIXER_OBJECTF_HMIXER = 0x80000000;
    private const uint MIXER_GETLINEINFOF_COMPONENTTYPE = 3;
    private const uint MIXER_GETLINECONTROLSF_ONEBYTYPE = 2;
    private const uint MIXER_SETCONTROLDETAILSF_VALUE = 0;
    private const uint MIXERLINE_COMPONENTTYPE_DST_WAVEIN = 7;
    private const uint MIXERCONTROL_CONTROLTYPE_VOLUME = 0x50030001;
    private static readonly IntPtr WAVE_MAPPER = new(0xFFFFFFFFL);

    /// <summary>
    /// The structs are packed with Pack = 1, and each call gets cbStruct set to the sizeof of its
    /// own struct, so field order and sizes must stay exactly as written.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct MIXERLINE
    {
        public uint cbStruct, dwDestination, dwSource, dwLineID, fdwLine;
        public IntPtr dwUser;
        public uint dwComponentType, cChannels, cConnections, cControls;
        /// <summary>
        /// The fixed char buffers hold the UTF-16 names inline, which matches the W variants of the
        /// functions.
        /// </summary>
        public fixed char szShortName[16];
        public fixed char szName[64];
        public uint dwType, dwDeviceID;
        public ushort wMid, wPid;
        public uint vDriverVersion;
        public fixed char szPname[32];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct MIXERCONTROL
    {
        public uint cbStruct, dwControlID, dwControlType, fdwControl, cMultipleItems;
        public fixed char szShortName[16];
        public fixed char szName[64];
        public int lMinimum, lMaximum;
        public fixed uint dwReserved[4];
        public fixed uint Metrics[6];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct MIXERLINECONTROLS
    {
        public uint cbStruct, dwLineID, dwControlType, cControls, cbmxctrl;
        public MIXERCONTROL* pamxctrl;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct MIXERCONTROLDETAILS
    {
        public uint cbStruct, dwControlID, cChannels;
        /// <summary>
        /// This field is pointer-sized, so the struct layout follows the bitness of the process.
        /// </summary>
        public IntPtr cMultipleItems;
        public uint cbDetails;
        public void* paDetails;
    }

    [DllImport("winmm.dll")] private static extern uint waveInMessage(IntPtr hwi, uint uMsg, IntPtr dw1, IntPtr dw2);
    [DllImport("winmm.dll")] private static extern uint mixerOpen(out IntPtr phmx, uint uMxId, IntPtr dwCallback, IntPtr dwInstance, uint fdwOpen);
    [DllImport("winmm.dll")] private static extern uint mixerClose(IntPtr hmx);
    [DllImport("winmm.dll")] private static extern uint mixerGetLineInfoW(IntPtr hmxobj, MIXERLINE* pmxl, uint fdwInfo);
    [DllImport("winmm.dll")] private static extern uint mixerGetLineControlsW(IntPtr hmxobj, MIXERLINECONTROLS* pmxlc, uint fdwControls);
    [DllImport("winmm.dll")] private static extern uint mixerSetControlDetails(IntPtr hmxobj, MIXERCONTROLDETAILS* pmxcd, uint fdwDetails);

    /// <summary>Setzt den Pegel (0..1) des Windows-Mikrofons; false, wenn das nicht geht.</summary>
    public static bool Setzen(float pegel)
    {
        uint geraet = 0, flags = 0;
        // Writes the preferred device index into geraet and its flags into flags through the two
        // pointers.
        if (waveInMessage(WAVE_MAPPER, DRVM_MAPPER_PREFERRED_GET, (IntPtr)(&geraet), (IntPtr)(&flags)) != 0)
            return false;
        // MIXER_OBJECTF_WAVEIN makes geraet count as a wave-in device id. A failure here returns
        // before the try, so there is no handle to close.
        if (mixerOpen(out var mixer, geraet, IntPtr.Zero, IntPtr.Zero, MIXER_OBJECTF_WAVEIN) != 0)
            return false;
        try
        {
            // Only the component type is set for the lookup. The call fills in dwLineID, which the
            // control query needs next.
            var zeile = new MIXERLINE { cbStruct = (uint)sizeof(MIXERLINE), dwComponentType = MIXERLINE_COMPONENTTYPE_DST_WAVEIN };
            if (mixerGetLineInfoW(mixer, &zeile, MIXER_OBJECTF_HMIXER | MIXER_GETLINEINFOF_COMPONENTTYPE) != 0)
                return false;
            var regler = new MIXERCONTROL { cbStruct = (uint)sizeof(MIXERCONTROL) };
            var abfrage = new MIXERLINECONTROLS
            {
                cbStruct = (uint)sizeof(MIXERLINECONTROLS), dwLineID = zeile.dwLineID,
                dwControlType = MIXERCONTROL_CONTROLTYPE_VOLUME, cControls = 1,
                cbmxctrl = (uint)sizeof(MIXERCONTROL), pamxctrl = &regler
            };
            // ONEBYTYPE with cControls = 1 writes the line's volume control into regler, which
            // supplies its dwControlID and its lMinimum..lMaximum range.
            if (mixerGetLineControlsW(mixer, &abfrage, MIXER_OBJECTF_HMIXER | MIXER_GETLINECONTROLSF_ONEBYTYPE) != 0)
                return false;
            // Maps the clamped level linearly onto the control's range, with the span computed in
            // long. For a range of 0..65535 and a level of 0.5, the float 32767.5 truncates to
            // 32767.
            var wert = (uint)(regler.lMinimum + Math.Clamp(pegel, 0f, 1f) * ((long)regler.lMaximum - regler.lMinimum));
            // Sets one channel with one uint value. paDetails points at the local wert, which only
            // has to stay alive for the duration of the call.
            var details = new MIXERCONTROLDETAILS
            {
                cbStruct = (uint)sizeof(MIXERCONTROLDETAILS), dwControlID = regler.dwControlID,
                cChannels = 1, cbDetails = sizeof(uint), paDetails = &wert
            };
            return mixerSetControlDetails(mixer, &details, MIXER_OBJECTF_HMIXER | MIXER_SETCONTROLDETAILSF_VALUE) == 0;
        }
        finally
        {
            mixerClose(mixer);
        }
    }
}
