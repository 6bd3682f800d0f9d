/*
 * Declares the native entry points, callback signatures and blittable structs used to talk to
 * ts3client.dll. The four delegate types match the signatures of four slots in ClientUIFunctions,
 * and that struct is handed by reference to ts3client_initClientLib.
 * ts3client_spawnNewServerConnectionHandler yields the ulong handler that most later calls take
 * first. Each import returns a uint error code that ErrorText turns into readable text. Strings
 * the library hands back as out IntPtr are read first and then released with ts3client_freeMemory,
 * as ErrorText shows.
 */
using System.Runtime.InteropServices;

namespace Hud.Voice;

/// <summary>
/// P/Invoke-Anbindung der TeamSpeak-3-Client-Bibliothek (nur die Funktionen, die der
/// <see cref="TsVoiceClient"/> braucht). Zeichenketten sind UTF-8, Flags size_t, Rückgabe
/// ist immer ein Fehlercode (0 = ok); von der Lib gelieferter Speicher geht an freeMemory.
/// </summary>
public static partial class TsNative
{
    /// <summary>
    /// Every LibraryImport in the class names this constant, so the runtime's native loader
    /// resolves one file for all calls, at the first call made.
    /// </summary>
    private const string Lib = "ts3client.dll";

    /// <summary>
    /// Cdecl must match the native calling convention of the function pointer made from the
    /// delegate. The delegate instance has to stay referenced for as long as the library can call
    /// the pointer, or the garbage collector may reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ConnectStatusChange(ulong handler, int newStatus, uint error);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void TalkStatusChange(ulong handler, int status, int isReceivedWhisper, ushort clientId);
    /// <summary>
    /// Text arguments arrive as raw IntPtr, so no string is marshalled per callback; a handler that
    /// needs the text reads it with Marshal.PtrToStringUTF8.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ClientMove(ulong handler, ushort clientId, ulong oldChannelId, ulong newChannelId,
        int visibility, IntPtr moveMessage);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ServerError(ulong handler, IntPtr errorMessage, uint error, IntPtr returnCode, IntPtr extraMessage);

    /// <summary>Callback-Tabelle der Lib (50 Funktionszeiger); nicht benutzte Einträge bleiben null.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ClientUIFunctions
    {
        /// <summary>
        /// With sequential layout and only IntPtr fields, slot n sits at offset (n-1)·IntPtr.Size.
        /// For example onTalkStatusChangeEvent, slot 23, is at 22·8 = 176 bytes on 64-bit. Adding
        /// or removing a padding field shifts every later slot.
        /// </summary>
        public IntPtr onConnectStatusChangeEvent;                           // 1
        /// <summary>
        /// The padding fields are private and never assigned, so in a default struct they stay
        /// IntPtr.Zero.
        /// </summary>
        private IntPtr _2, _3, _4, _5, _6, _7, _8, _9;
        public IntPtr onClientMoveEvent;                                    // 10
        private IntPtr _11, _12, _13, _14, _15, _16, _17, _18, _19;
        public IntPtr onServerErrorEvent;                                   // 20
        private IntPtr _21, _22;
        public IntPtr onTalkStatusChangeEvent;                              // 23
        /// <summary>
        /// This line and the fields above must add up to exactly 50 pointers so that the struct
        /// size matches.
        /// </summary>
        private IntPtr _24, _25, _26, _27, _28, _29, _30, _31, _32, _33, _34, _35, _36, _37,
            _38, _39, _40, _41, _42, _43, _44, _45, _46, _47, _48, _49, _50;
    }

    /// <summary>
    /// Three sequential floats, 12 bytes in all. The struct is blittable, so a ref parameter passes
    /// a plain pointer to X, Y, Z.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Ts3Vector
    {
        public float X, Y, Z;
    }

    /// <summary>
    /// These values go to the library as the nuint flag argument, so each number must stay exactly
    /// as written; they are not consecutive and must not be renumbered.
    /// </summary>
    public enum ClientProperties
    {
        CLIENT_NICKNAME = 1,
        CLIENT_INPUT_MUTED = 5,
        CLIENT_OUTPUT_MUTED = 6,
        CLIENT_INPUT_DEACTIVATED = 10,
        CLIENT_META_DATA = 15,
        CLIENT_IS_MUTED = 16,
    }

    public enum ConnectionProperties
    {
        /// <summary>
        /// Read through ts3client_getConnectionVariableAsUInt64, the only connection-variable
        /// import.
        /// </summary>
        CONNECTION_PING = 0,
    }

    /// <summary>Fehlertext der Lib zu einem Fehlercode.</summary>
    public static string ErrorText(uint fehler)
    {
        // Falls back to the bare code when the lookup fails or yields no pointer. For example
        // fehler = 513 becomes "Fehler 0x0201" through the x4 format.
        if (ts3client_getErrorMessage(fehler, out var p) != 0 || p == IntPtr.Zero)
            return $"Fehler 0x{fehler:x4}";
        // The text has to be copied into a managed string before ts3client_freeMemory runs;
        // freeing first would read released memory.
        var text = Marshal.PtrToStringUTF8(p) ?? "";
        ts3client_freeMemory(p);
        return $"{text} (0x{fehler:x4})";
    }

    /// <summary>
    /// Kept private so that fetching and freeing the message stay paired inside ErrorText.
    /// </summary>
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    private static partial uint ts3client_getErrorMessage(uint errorCode, out IntPtr error);

    // --- Bibliothek, Modi, Geräte ---
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_initClientLib(ref ClientUIFunctions functionPointers, IntPtr functionRarePointers,
        int usedLogTypes, string logFileFolder, string? resourcesFolder);
    [LibraryImport(Lib)]
    public static partial uint ts3client_destroyClientLib();
    [LibraryImport(Lib)]
    public static partial uint ts3client_freeMemory(IntPtr pointer);
    /// <summary>
    /// The mode string belongs to the library and goes to ts3client_freeMemory once it has been
    /// read.
    /// </summary>
    [LibraryImport(Lib)]
    public static partial uint ts3client_getDefaultCaptureMode(out IntPtr result);
    [LibraryImport(Lib)]
    public static partial uint ts3client_getDefaultPlayBackMode(out IntPtr result);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_getCaptureDeviceList(string modeID, out IntPtr result);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_getPlaybackDeviceList(string modeID, out IntPtr result);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_openCaptureDevice(ulong handler, string modeID, string captureDevice);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_openPlaybackDevice(ulong handler, string modeID, string playbackDevice);
    [LibraryImport(Lib)]
    public static partial uint ts3client_closeCaptureDevice(ulong handler);
    [LibraryImport(Lib)]
    public static partial uint ts3client_closePlaybackDevice(ulong handler);

    // --- Verbindung ---
    [LibraryImport(Lib)]
    public static partial uint ts3client_spawnNewServerConnectionHandler(int port, out ulong result);
    [LibraryImport(Lib)]
    public static partial uint ts3client_destroyServerConnectionHandler(ulong handler);
    [LibraryImport(Lib)]
    public static partial uint ts3client_createIdentity(out IntPtr result);
    /// <summary>
    /// defaultChannelArray is an IntPtr, not a string array, so the marshaller converts nothing and
    /// the caller supplies the native pointer itself, IntPtr.Zero included.
    /// </summary>
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_startConnection(ulong handler, string identity, string ip, uint port,
        string nickname, IntPtr defaultChannelArray, string defaultChannelPassword, string serverPassword);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_stopConnection(ulong handler, string quitMessage);
    [LibraryImport(Lib)]
    public static partial uint ts3client_getClientID(ulong handler, out ushort result);

    // --- Clients und Variablen ---
    [LibraryImport(Lib)]
    public static partial uint ts3client_getClientList(ulong handler, out IntPtr result);
    /// <summary>
    /// nuint matches the native size_t flag; ClientProperties values are cast to it at the call
    /// site.
    /// </summary>
    [LibraryImport(Lib)]
    public static partial uint ts3client_getClientVariableAsString(ulong handler, ushort clientId, nuint flag, out IntPtr result);
    [LibraryImport(Lib)]
    public static partial uint ts3client_getClientVariableAsInt(ulong handler, ushort clientId, nuint flag, out int result);
    [LibraryImport(Lib)]
    public static partial uint ts3client_getConnectionVariableAsUInt64(ulong handler, ushort clientId, nuint flag, out ulong result);
    [LibraryImport(Lib)]
    public static partial uint ts3client_setClientSelfVariableAsInt(ulong handler, nuint flag, int value);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_setClientSelfVariableAsString(ulong handler, nuint flag, string value);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_flushClientSelfUpdates(ulong handler, string? returnCode);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_requestClientVariables(ulong handler, ushort clientId, string? returnCode);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_requestMuteClients(ulong handler, ushort[] clientIds, string? returnCode);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_requestUnmuteClients(ulong handler, ushort[] clientIds, string? returnCode);

    // --- Lautstärke, Vorverarbeitung, 3D ---
    [LibraryImport(Lib)]
    public static partial uint ts3client_setClientVolumeModifier(ulong handler, ushort clientId, float value);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_setPlaybackConfigValue(ulong handler, string ident, string value);
    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ts3client_setPreProcessorConfigValue(ulong handler, string ident, string value);
    [LibraryImport(Lib)]
    public static partial uint ts3client_systemset3DSettings(ulong handler, float distanceFactor, float rolloffScale);
    /// <summary>
    /// All three vectors go by ref because the native side takes pointers; Ts3Vector is blittable,
    /// so no conversion step is involved.
    /// </summary>
    [LibraryImport(Lib)]
    public static partial uint ts3client_systemset3DListenerAttributes(ulong handler, ref Ts3Vector position,
        ref Ts3Vector forward, ref Ts3Vector up);
    /// <summary>
    /// Sets a 3D position for a single client id on the given handler.
    /// </summary>
    [LibraryImport(Lib)]
    public static partial uint ts3client_channelset3DAttributes(ulong handler, ushort clientId, ref Ts3Vector position);
}
