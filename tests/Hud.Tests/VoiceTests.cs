using System.Reflection;
using System.Runtime.InteropServices;
using Hud.Voice;
using static Hud.Voice.TsNative.ClientProperties;
using static Hud.Voice.TsVoiceClient;

namespace Hud.Tests;

/// <summary>Voice: TsVoiceClient gegen den Stellvertreter der TeamSpeak-Client-Bibliothek (stubs/native/ts3client.c).</summary>
public class VoiceTests
{
    const string Nah = "76561190000000001", Ich = "76561190000000009";
    const ushort NahId = 5, IchId = 8; // eigene ID: höchste ID der Teilnehmerdatei + 1

    /// <summary>
    /// Writes straight into the native process environment through libc, where the native library
    /// can read it; the third argument 1 replaces any value left by an earlier test.
    /// </summary>
    [DllImport("libc")] static extern int setenv(string name, string wert, int ueberschreiben);

    /// <summary>Verbindet mit einem Server, auf dem diese Clients sind (Zeilen „id nick meta [spricht]“).</summary>
    static TsVoiceClient Verbinde(params string[] teilnehmer)
    {
        // The "N" format gives a fresh 32-hex-digit name per call, so tests never share or
        // overwrite a participant file.
        var datei = Path.Combine(TestUmgebung.Ordner, $"ts-{Guid.NewGuid():N}.txt");
        File.WriteAllLines(datei, teilnehmer);
        setenv("TS_TEILNEHMER", datei, 1); // die Bibliothek liest die Umgebung des Prozesses
        var voice = new TsVoiceClient();
        // A null result means the connection succeeded. Connected is asserted only after Pump has
        // handled the pending events.
        Assert.Null(voice.Connect("127.0.0.1", 9987, Ich, ""));
        voice.Pump();
        Assert.True(voice.Connected);
        return voice;
    }

    /// <summary>Eine Client-Variable, wie die Bibliothek sie hält.</summary>
    static int InLib(TsVoiceClient voice, ushort client, TsNative.ClientProperties flag)
    {
        // Reads the private _handler field by reflection. Renaming that field breaks every test
        // that uses InLib.
        var handler = (ulong)typeof(TsVoiceClient).GetField("_handler", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(voice)!;
        // A nonzero return code fails the test before the value is used.
        Assert.Equal(0u, TsNative.ts3client_getClientVariableAsInt(handler, client, (nuint)flag, out var wert));
        return wert;
    }

    [Fact]
    public void FremdeAusserReichweiteStumm_MitHysterese_NurSteamNicksZaehlen()
    {
        using var voice = Verbinde($"{NahId} {Nah} r=10 spricht", "7 Musikbot - spricht");
        Thread.Sleep(3100); // nach dem Verbinden bleiben 3 s lang alle stumm
        // Reichweite 10 m (Meta r=10): stumm über 13,5 m, hörbar ab 9 m, dazwischen bleibt es; Noclip stummt immer.
        foreach (var (meter, noclip, stumm) in new[] { (5f, false, false), (13f, false, false), (14f, false, true),
                     (10f, false, true), (9f, false, false), (1f, true, true), (1f, false, false) })
        {
            // The player sits meter*200 units along x, so 14 m is 2800. Order matters: 13 m keeps
            // the audible state left by 5 m, and 10 m keeps the muted state left by 14 m.
            voice.Update3D(0, 0, 0, 90, [new SpielerPos(Nah, meter * 200, 0, 0, noclip)]);
            Assert.Equal(stumm ? 1 : 0, InLib(voice, NahId, CLIENT_IS_MUTED));
        }
        Assert.Equal(1, InLib(voice, 7, CLIENT_IS_MUTED)); // ohne Position
        // Musikbot also speaks but is left out of both lists, because only Steam-ID nicks count.
        Assert.Equal([Nah], voice.Teilnehmer());
        Assert.Equal([Nah], voice.Sprecher());
    }

    [Theory]
    [InlineData("76561190000000001", true)]
    [InlineData("76561190000000001002", true)] // Suffix bis 3 Ziffern (doppelter Nick)
    [InlineData("765611900000000010002", false)]
    [InlineData("7656119000000001", false)]
    [InlineData("Musikbot", false)]
    public void NurSteamIdNicksZaehlen(string nick, bool zaehlt) => Assert.Equal(zaehlt, IstSteamNick(nick));

    [Fact]
    public void EigenesMikroImNoclipNichtEinzuschalten()
    {
        using var voice = Verbinde($"{NahId} {Nah} r=10", "7 76561190000000002 r=5");
        voice.SetzeMikroStumm(true);
        Assert.Equal(1, InLib(voice, IchId, CLIENT_INPUT_MUTED));
        voice.SetzeNoclipSperre(true);
        // While the noclip lock holds, unmuting is refused and input is also deactivated.
        voice.SetzeMikroStumm(false);
        Assert.Equal(1, InLib(voice, IchId, CLIENT_INPUT_MUTED));
        Assert.Equal(1, InLib(voice, IchId, CLIENT_INPUT_DEACTIVATED));
        voice.SetzeNoclipSperre(false);
        // Releasing the lock applies the last requested state, which is unmuted.
        Assert.Equal(0, InLib(voice, IchId, CLIENT_INPUT_MUTED));
    }

    [Fact]
    public void TotHoertNiemanden_AuchNachDemVerbinden_UndMitTonAn()
    {
        using var voice = Verbinde($"{NahId} {Nah} r=10", "7 76561190000000002 r=5");
        voice.Disconnect();
        voice.Pump();
        // The death flag is set while no connection exists, so it must be applied again on
        // reconnect.
        voice.SetzeTot(true);                                   // stirbt, während Voice getrennt ist
        Assert.Null(voice.Connect("127.0.0.1", 9987, Ich, ""));
        voice.Pump();
        Assert.Equal(1, InLib(voice, IchId, CLIENT_OUTPUT_MUTED));
        voice.SetzeTonStumm(false);
        // Turning sound back on must not override the death mute.
        Assert.Equal(1, InLib(voice, IchId, CLIENT_OUTPUT_MUTED));
    }

    [Fact]
    public void GeraeteWahlBleibtGespeichert()
    {
        using var vorher = new TsVoiceClient();
        Assert.Null(vorher.EnsureInit());
        var mikro = Assert.Single(vorher.GeraeteListe(capture: true));
        vorher.WaehleGeraet(true, mikro.Id, mikro.Name);
        // A separate instance, so the chosen device must outlive the first object.
        using var nachher = new TsVoiceClient();
        Assert.Null(nachher.EnsureInit());
        Assert.Equal((mikro.Id, mikro.Name), (nachher.GeraetId(true), nachher.CaptureName));
    }
}
