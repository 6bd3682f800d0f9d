/*
 * Keeps the sign-in token in memory and in a file under Speicher.Ordner, encrypted with Windows
 * DPAPI for the current user. A FileSystemWatcher reloads the file whenever it is changed, created
 * or deleted, and raises Adopted if the loaded token differs from the current one. SetToken sets
 * _token before writing or deleting the file, so when the write succeeds the reload finds the same
 * token and Adopted is not raised. LaeuftAb and SteamId read claims from the token's middle,
 * base64url-encoded JSON segment.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Hud.Api;

public sealed class Session : IDisposable
{
    readonly string _file;
    readonly FileSystemWatcher? _watcher;
    string? _token;

    /// Wird ausgelöst, wenn sich der Token in der Session-Datei von außen geändert hat.
    public event Action? Adopted;

    public Session(bool isTest)
    {
        string ordner = Speicher.Ordner;
        Directory.CreateDirectory(ordner);
        // Test and production modes use separate files, so they never share a session.
        _file = Path.Combine(ordner, isTest ? "session-test.bin" : "session-prod.bin");
        _token = Load();

        _watcher = new FileSystemWatcher(ordner, Path.GetFileName(_file))
        {
            EnableRaisingEvents = true,
        };
        // The watcher raises its events on a thread-pool thread, so Adopted subscribers are called
        // there.
        _watcher.Changed += (_, _) => OnFileChanged();
        _watcher.Created += (_, _) => OnFileChanged();
        _watcher.Deleted += (_, _) => OnFileChanged();
    }

    void OnFileChanged()
    {
        Thread.Sleep(150);               // kurz warten, bis die Datei fertig da ist
        string? neuer = Load();
        if (neuer == _token) return;     // hat sich gar nichts geändert
        _token = neuer;
        // A deleted or unreadable file loads as null, so an external sign-out also raises Adopted.
        Adopted?.Invoke();
    }

    public string? Token => _token;
    public bool IsAuthenticated => _token != null;

    public void SetToken(string? token)
    {
        _token = token;
        try
        {
            // A null token means sign-out: the file is deleted, and File.Delete does not throw
            // when the file is already gone.
            if (token == null) { File.Delete(_file); return; }
            var geschuetzt = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_file, geschuetzt);
        }
        catch (Exception ex)
        {
            // Failures are only logged; the in-memory token stays set even when saving fails.
            Console.Error.WriteLine("Session speichern fehlgeschlagen: " + ex.Message);
        }
    }

    string? Load()
    {
        try
        {
            // Any read or decryption failure counts as no token, such as a file encrypted by
            // another Windows user.
            if (!File.Exists(_file)) return null;
            var gelesen = ProtectedData.Unprotect(
                File.ReadAllBytes(_file), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(gelesen);
        }
        catch { return null; }
    }

    // Wann läuft der Token aus (aus den Token-Claims)?
    public DateTimeOffset? LaeuftAb()
    {
        var claims = Claims();
        if (claims is not JsonElement el) return null;
        if (!el.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out long s)) return null;
        // exp is read as seconds since the Unix epoch.
        return DateTimeOffset.FromUnixTimeSeconds(s);
    }

    JsonElement? Claims()
    {
        // Index 1 is the payload part of header.payload.signature; the result is null when there
        // is no token or no dot.
        string? teil = _token?.Split('.').ElementAtOrDefault(1);
        if (teil is null) return null;
        try
        {
            string b64 = teil.Replace('-', '+').Replace('_', '/');
            // Restores stripped padding: a length of 10 gives 10 % 4 = 2, so (4 - 2) % 4 = 2 '='
            // are added, while a length of 12 adds none.
            b64 += new string('=', (4 - b64.Length % 4) % 4);
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            // Clone copies the root out of the document, which is disposed when this scope ends.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    // Welche SteamId steckt im Token?
    public string SteamId()
    {
        if (Claims() is JsonElement el
            && el.TryGetProperty("steamId", out var steam)
            && steam.ValueKind == JsonValueKind.String)
            return steam.GetString()!;
        // Returns an empty string when there is no token or no string steamId claim.
        return "";
    }

    public void Dispose()
    {
        _watcher?.Dispose();
    }
}
