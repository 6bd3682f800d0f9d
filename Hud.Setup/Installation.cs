/*
 * Installs, inspects and removes the HUD for the current user. Installiere unpacks the embedded
 * HUD executable into the chosen folder, then copies the running setup there as Setup.exe and
 * writes install.json. It also writes a folder marker, optional shortcuts and a per-user uninstall
 * registry entry, logging each step through the callback it is given. Vorhandene and
 * VorhandenerKanal read install.json back so the UI can describe an existing installation.
 * Deinstalliere undoes the shortcuts and registry entry and hands file deletion to a delayed cmd
 * process, because the setup is usually running from that folder. OrdnerWaehlen wraps the shell
 * folder dialog through P/Invoke.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace Hud.Setup;

/// <summary>
/// Was das Setup am Rechner tut: HUD entpacken, Verknüpfungen legen,
/// Uninstall-Eintrag schreiben — und wieder zurücknehmen.
/// </summary>
internal static class Installation
{
    /// <summary>
    /// Used as the default folder name under LocalApplicationData, as the registry display name and
    /// publisher, and as the shortcut description.
    /// </summary>
    public const string AppName = "ValleFen";
    /// <summary>
    /// Opened under HKEY_CURRENT_USER, so the Apps &amp; Features entry belongs to the current
    /// user; Installiere creates it and Deinstalliere deletes the whole tree.
    /// </summary>
    private const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ValleFenHudNative";

    /// <summary>
    /// Set by Program.Main before any install runs; Installiere stores it in install.json as
    /// "kanal".
    /// </summary>
    public static string Kanal { get; set; } = "prod";

    public static string StandardOrdner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);

    /// <summary>Der Kanal, fest in die EXE gebrannt (AssemblyMetadata „AshKanal“).</summary>
    public static string? FesterKanal()
    {
        // Reads the AssemblyMetadata attribute with key "AshKanal"; if several exist, the first
        // wins.
        var m = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "AshKanal")?.Value;
        // Only the exact values "test" and "prod" are accepted. Any other value, or no attribute,
        // yields null so the caller falls back to command-line or file-name detection.
        return m is "test" or "prod" ? m : null;
    }

    /// <summary>
    /// DoNotVerify returns the desktop path even if that folder does not exist yet.
    /// </summary>
    public static string DesktopLnk => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify), "ValleFen.lnk");

    public static string StartMenuLnk => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        @"Microsoft\Windows\Start Menu\Programs", "ValleFen.lnk");

    /// <summary>Der Kanal einer vorhandenen Installation — nur um das Label anzuzeigen.</summary>
    public static string? VorhandenerKanal(string ordner)
    {
        // Any read or parse failure returns null, the same result as no installation.
        try
        {
            var pfad = Path.Combine(ordner, "install.json");
            if (!File.Exists(pfad)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(pfad));
            // A missing "kanal" field, a non-string value, or any string other than "test" is
            // reported as "prod". A file that exists but is not valid JSON lands in the catch and
            // gives null.
            return doc.RootElement.TryGetProperty("kanal", out var k) && k.ValueKind == JsonValueKind.String
                ? (k.GetString() == "test" ? "test" : "prod")
                : "prod";   // fehlt das Feld: die vorhandene war vom Live-Kanal
        }
        catch { return null; }
    }

    /// <summary>Die vorhandene Installation (install.json im gewählten Ordner) — nur UI-Hinweis.</summary>
    public static string? Vorhandene(string ordner)
    {
        try
        {
            var pfad = Path.Combine(ordner, "install.json");
            if (!File.Exists(pfad)) return null;
            // A missing "version" property gives "?", so the caller still sees an installation.
            // Errors, including a missing file, give null.
            return JsonDocument.Parse(File.ReadAllText(pfad)).RootElement
                .TryGetProperty("version", out var v) ? v.GetString() : "?"; }
        catch { return null; }
    }

    /// <summary>Entpackt das HUD, legt Verknüpfungen und den Uninstall-Eintrag an. Wirft bei Fehler.</summary>
    public static void Installiere(string ordner, bool desktop, bool startmenu, string version, Action<string> log)
    {
        // The data subfolder is created up front. Only named files are later replaced or deleted,
        // so existing contents of data survive an update.
        Directory.CreateDirectory(ordner);
        Directory.CreateDirectory(Path.Combine(ordner, "data"));

        log("HUD wird entpackt …");
        var hudExe = Path.Combine(ordner, "ValleFenHud.exe");
        // The payload is an embedded resource. If it is absent, the method throws before touching
        // any existing HUD executable.
        using (var payload = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("payload.ValleFenHud.exe")
               ?? throw new InvalidOperationException(
                   "Payload fehlt — dieses Setup wurde ohne ValleFenHud.exe gebaut (nur die CI baut das echte Setup)."))
        {
            if (File.Exists(hudExe))
            {
                // Das HUD läuft vielleicht noch aus dieser EXE und lässt sich nicht überschreiben:
                // wegrücken und den Platz frei machen.
                var alt = Path.Combine(ordner, "ValleFenHud.old.exe");
                // File.Delete does not throw for a missing file, so the first update works. A
                // leftover .old.exe from an earlier update is cleared before the rename.
                File.Delete(alt);
                File.Move(hudExe, alt);
            }
            // File.Create truncates, and the stream is closed before the Unix mode is copied
            // below.
            using var file = File.Create(hudExe);
            payload.CopyTo(file);
        }
        // On non-Windows platforms, the new file copies the permission bits of the running setup
        // so it is executable.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(hudExe, File.GetUnixFileMode(Environment.ProcessPath!));   // ausführbar wie das Setup

        // Alt-Dateinamen (HudNative.exe) räumen.
        foreach (var n in new[] { "HudNative.exe", "HudNative.old.exe" })
        {
            // Each delete is attempted separately, and failures are ignored so a locked legacy
            // file does not abort the install.
            try { File.Delete(Path.Combine(ordner, n)); } catch { }
        }

        log("Setup wird für die Deinstallation abgelegt …");
        var quelle = Environment.ProcessPath!;
        var setupKopie = Path.Combine(ordner, "Setup.exe");
        // Skipped when the setup already runs as Setup.exe from the target folder, as during a
        // reinstall from there. The path comparison ignores case, as Windows paths do.
        if (!string.Equals(quelle, setupKopie, StringComparison.OrdinalIgnoreCase))
            File.Copy(quelle, setupKopie, overwrite: true);

        // This file is what Vorhandene and VorhandenerKanal read later. The timestamp is local
        // time, formatted to the minute.
        File.WriteAllText(Path.Combine(ordner, "install.json"), JsonSerializer.Serialize(
            new { version, kanal = Kanal, installiert = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm") }));
        // Merker, wo das installierte HUD steckt.
        try
        {
            // The marker lives under roaming AppData, outside the install folder. Failure to write
            // it is ignored.
            var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ValleFenHUD", "install-ordner.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(config)!);
            File.WriteAllText(config, ordner);
        }
        catch { }

        if (desktop)
        {
            log("Desktop-Verknüpfung …");
            Verknuepfung.Anlegen(DesktopLnk, hudExe, AppName);
        }
        if (startmenu)
        {
            log("Startmenü-Eintrag …");
            Verknuepfung.Anlegen(StartMenuLnk, hudExe, AppName);
        }

        log("Windows-Registrierung (Apps & Features) …");
        // CreateSubKey opens the key if it already exists, so an update overwrites the values in
        // place.
        using var reg = Registry.CurrentUser.CreateSubKey(RegKey)!;
        reg.SetValue("DisplayName", AppName);
        reg.SetValue("DisplayVersion", version);
        reg.SetValue("Publisher", AppName);
        reg.SetValue("InstallLocation", ordner);
        reg.SetValue("DisplayIcon", hudExe);
        // Points to the Setup.exe copy made above. Program.Main switches to the uninstall page
        // when it sees --uninstall.
        reg.SetValue("UninstallString", $"\"{setupKopie}\" --uninstall");
        reg.SetValue("NoModify", 1, RegistryValueKind.DWord);
        reg.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Only files directly in the folder are counted, not data\. For example, 52,428,800 bytes
        // gives 51,200 KB.
        long kb = new DirectoryInfo(ordner).EnumerateFiles().Sum(f => f.Length) / 1024;
        reg.SetValue("EstimatedSize", (int)kb, RegistryValueKind.DWord);

        log("Fertig.");
    }

    public static void Deinstalliere(string ordner, bool auchDaten, Action<string> log)
    {
        log("Verknüpfungen entfernen …");
        Verknuepfung.Entfernen(DesktopLnk);
        Verknuepfung.Entfernen(StartMenuLnk);

        log("Registrierung entfernen …");
        // A missing key is not an error, and any other registry failure is ignored so file removal
        // still runs.
        try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, throwOnMissingSubKey: false); } catch { }

        log("Dateien werden nach dem Schließen gelöscht …");
        // The ping sends 4 echoes about a second apart, giving a delay of roughly three seconds so
        // this process can exit and release Setup.exe. With auchDaten the whole folder goes;
        // otherwise only the listed files are deleted and data\ stays. 2> nul hides errors for
        // files that are absent.
        var args = auchDaten
            ? $"/c ping 127.0.0.1 -n 4 > nul & rd /s /q \"{ordner}\""
            : $"/c ping 127.0.0.1 -n 4 > nul" +
              $" & del /f /q \"{Path.Combine(ordner, "ValleFenHud.exe")}\" \"{Path.Combine(ordner, "ValleFenHud.old.exe")}\"" +
              $" \"{Path.Combine(ordner, "HudNative.exe")}\" \"{Path.Combine(ordner, "HudNative.old.exe")}\"" +
              $" \"{Path.Combine(ordner, "Setup.exe")}\" \"{Path.Combine(ordner, "install.json")}\" 2> nul";
        // The method returns right after starting cmd. Deletion happens once the caller closes the
        // window.
        Process.Start(new ProcessStartInfo("cmd.exe", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
        });
    }

    /// <summary>Win32 PickFolder — STA.</summary>
    public static string? OrdnerWaehlen(IntPtr besitzer, string titel)
    {
        // 0x0041 combines BIF_RETURNONLYFSDIRS (0x1) and BIF_NEWDIALOGSTYLE (0x40). The new dialog
        // style requires an STA thread, which Main provides.
        var bi = new BROWSEINFO { hwndOwner = besitzer, lpszTitle = titel, ulFlags = 0x0041 };
        var pidl = SHBrowseForFolder(ref bi);
        // A zero pidl means the user cancelled.
        if (pidl == IntPtr.Zero) return null;
        try
        {
            var sb = new System.Text.StringBuilder(1024);
            // Returns null if the chosen item has no file-system path. The pidl is freed in every
            // case by the finally block.
            return SHGetPathFromIDListW(pidl, sb) ? sb.ToString() : null;
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    /// <summary>
    /// The field order and sequential Unicode layout must match the native BROWSEINFOW structure
    /// that SHBrowseForFolder reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BROWSEINFO
    {
        public IntPtr hwndOwner, pidlRoot, pszDisplayName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszTitle;
        public uint ulFlags;
        public IntPtr lpfn, lParam;
        public int iImage;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO bi);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool SHGetPathFromIDListW(IntPtr pidl, System.Text.StringBuilder path);
}
