using System.Text;

namespace Hud.Setup;

/// <summary>
/// Windows-Verknüpfung (.lnk, Shell-Link-Format) auf eine EXE: Pfad, Name und Arbeitsordner —
/// ohne COM geschrieben, so wie der Explorer sie liest.
/// </summary>
internal static class Verknuepfung
{
    public static void Anlegen(string lnk, string ziel, string name)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
        using var w = new BinaryWriter(File.Create(lnk));
        // ShellLinkHeader: HasLinkInfo | HasName | HasWorkingDir | IsUnicode
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x02 | 0x04 | 0x10 | 0x80);
        w.Write(0x20);                  // FILE_ATTRIBUTE_ARCHIVE
        w.Write(new byte[24]);          // Zeiten
        // FileSize is written as a 32-bit value; 0 if the target does not exist yet.
        w.Write(File.Exists(ziel) ? (int)new FileInfo(ziel).Length : 0);
        w.Write(0);                     // IconIndex
        w.Write(1);                     // SW_SHOWNORMAL
        w.Write(new byte[12]);          // HotKey, reserviert

        // LinkInfo: VolumeID (feste Platte, ohne Namen) + lokaler Pfad
        var pfad = Encoding.Latin1.GetBytes(ziel + "\0");
        const int kopf = 0x1C, volume = 0x11;
        // LinkInfoSize covers header, VolumeID, path and the one-byte suffix: "C:\a\b.exe" gives
        // 28 + 17 + 11 + 1 = 57.
        w.Write(kopf + volume + pfad.Length + 1);
        w.Write(kopf);
        w.Write(1);                     // VolumeIDAndLocalBasePath
        w.Write(kopf);
        w.Write(kopf + volume);
        w.Write(0);
        w.Write(kopf + volume + pfad.Length);
        // VolumeID of 17 bytes: size, drive type, serial, label offset 0x10 pointing at the one
        // empty label byte.
        w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);   // DRIVE_FIXED
        w.Write(pfad);
        w.Write((byte)0);               // CommonPathSuffix

        Zeichenkette(w, name);
        Zeichenkette(w, Path.GetDirectoryName(ziel) ?? "");
        w.Write(0);                     // TerminalBlock
    }

    private static void Zeichenkette(BinaryWriter w, string s)
    {
        // With IsUnicode set, the count is in UTF-16 characters, not bytes.
        w.Write((ushort)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    public static void Entfernen(string lnk)
    {
        try { File.Delete(lnk); } catch { }
    }
}
