/*
 * Finds the default output device in three steps: the wave mapper reports its preferred waveOut
 * index, the device caps give its name, and two driver messages give first the size and then the
 * text of the endpoint ID. Any nonzero result, or a size under 2, returns null.
 */
using System.Runtime.InteropServices;

namespace Hud.Voice;

/// <summary>
/// Windows-Standardgerät für die Wiedergabe über winmm: bevorzugtes waveOut-Gerät des
/// Wave-Mappers, sein Name und seine Endpunkt-ID (dieselbe ID, die die TS-Lib im WASAPI-Modus nennt).
/// </summary>
public static unsafe class WindowsStandardGeraet
{
    private const uint DRVM_MAPPER_PREFERRED_GET = 0x2015;
    private const uint DRV_QUERYFUNCTIONINSTANCEIDSIZE = 0x0812;
    private const uint DRV_QUERYFUNCTIONINSTANCEID = 0x0811;
    private static readonly IntPtr WAVE_MAPPER = new(0xFFFFFFFFL);

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct WAVEOUTCAPSW
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        public fixed char szPname[32];
        public uint dwFormats;
        public ushort wChannels, wReserved1;
        public uint dwSupport;
    }

    [DllImport("winmm.dll")] private static extern uint waveOutMessage(IntPtr hwo, uint uMsg, IntPtr dw1, IntPtr dw2);
    [DllImport("winmm.dll")] private static extern uint waveOutGetDevCapsW(UIntPtr uDeviceID, WAVEOUTCAPSW* pwoc, uint cbwoc);

    /// <summary>(Endpunkt-ID, Name) des Windows-Standard-Wiedergabegeräts; null, wenn nicht ermittelbar.</summary>
    public static (string Id, string Name)? Wiedergabe()
    {
        uint geraet = 0, flags = 0;
        if (waveOutMessage(WAVE_MAPPER, DRVM_MAPPER_PREFERRED_GET, (IntPtr)(&geraet), (IntPtr)(&flags)) != 0)
            return null;
        WAVEOUTCAPSW caps;
        if (waveOutGetDevCapsW((UIntPtr)geraet, &caps, (uint)sizeof(WAVEOUTCAPSW)) != 0)
            return null;
        // szPname holds up to 32 UTF-16 chars, and new string(char*) reads up to the first NUL.
        var name = new string(caps.szPname);
        uint bytes = 0;
        // The size is in bytes and includes the terminating NUL, so under 2 bytes there is not
        // even one char.
        if (waveOutMessage((IntPtr)geraet, DRV_QUERYFUNCTIONINSTANCEIDSIZE, (IntPtr)(&bytes), IntPtr.Zero) != 0 || bytes < 2)
            return null;
        // Two bytes make one char, so 100 bytes give a 50-char buffer.
        var puffer = new char[bytes / 2];
        fixed (char* p = puffer)
        {
            // The buffer pointer is passed together with its byte count. The fixed block keeps the
            // buffer from moving while the driver writes into it.
            if (waveOutMessage((IntPtr)geraet, DRV_QUERYFUNCTIONINSTANCEID, (IntPtr)p, (IntPtr)bytes) != 0)
                return null;
            return (new string(p), name);
        }
    }
}
