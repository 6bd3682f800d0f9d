/*
 * Keeps a list of notes in memory, loaded lazily from a JSON file chosen by the current Steam ID,
 * and writes the whole list back after each change. Lade caches the list per file path and reloads
 * when the ID, and so the path, changes. Notiere adds a note with a category guessed by
 * RateKategorie and trims the oldest beyond MaxNotes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Hud.Api;

/// <summary>
/// Lokales Postfach für Benachrichtigungen: jede Notiz mit Zeitstempel und
/// Kategorie, als gelesen markierbar, höchstens MaxNotes Einträge.
/// Persistiert je Steam-ID als JSON-Datei.
/// </summary>
public sealed class Postfach
{
    public sealed class Note
    {
        public string Id { get; set; } = "";
        public long Ts { get; set; }
        public string Cat { get; set; } = "system";
        public string Text { get; set; } = "";
        public bool Read { get; set; }
    }

    public const int MaxNotes = 200;

    private readonly string _dir;
    private readonly Func<string> _steamId;
    private List<Note>? _items;
    private string? _geladenAus;
    /// <summary>
    /// Per-instance counter appended to the Id so two notes in the same millisecond still differ.
    /// </summary>
    private int _naechsteId = 1;

    public Postfach(Func<string> steamId)
    {
        _dir = Speicher.Ordner;
        Directory.CreateDirectory(_dir);
        _steamId = steamId;
    }

    private string Datei()
    {
        var id = _steamId();
        // An empty Steam ID maps to a shared "anon" file.
        return Path.Combine(_dir, "postfach-" + (id.Length > 0 ? id : "anon") + ".json");
    }

    public IReadOnlyList<Note> Items => Lade();

    private List<Note> Lade()
    {
        var datei = Datei();
        // The cache is reused only for the same file path; a changed Steam ID loads a different
        // file.
        if (_items != null && datei == _geladenAus) return _items;
        _geladenAus = datei;
        try
        {
            var all = File.Exists(datei)
                ? JsonSerializer.Deserialize<List<Note>>(File.ReadAllText(datei), BfClient.Json)
                : null;
            // Entries with empty text or a non-positive timestamp are dropped, and only the newest
            // 200 are kept.
            _items = (all ?? new List<Note>())
                .Where(n => n.Text.Length > 0 && n.Ts > 0)
                .TakeLast(MaxNotes)
                .ToList();
        }
        catch
        {
            // An unreadable or invalid file yields an empty list, which the next save writes over
            // that file.
            _items = new List<Note>();
        }
        return _items;
    }

    /// <summary>
    /// Version-Zähler: steigt bei jedem Speichern.
    /// </summary>
    public int Version { get; private set; }

    private void Speichere()
    {
        // Version rises even if the write below fails.
        Version++;
        try
        {
            File.WriteAllText(_geladenAus ?? Datei(), JsonSerializer.Serialize(_items, BfClient.Json));
        }
        catch { /* Postfach bleibt im Speicher */ }
    }

    /// <summary>Kategorie aus dem Toast-Text ableiten.</summary>
    public static string RateKategorie(string text)
    {
        // Checks run in order and the first match wins: "quest-belohnung gutgeschrieben" returns
        // "quest" before the reward pattern is tried.
        var t = text.ToLowerInvariant();
        if (Regex.IsMatch(t, "ticket|support|antwort|geantwortet")) return "support";
        if (t.Contains("quest")) return "quest";
        if (Regex.IsMatch(t, "event|turnier|giveaway")) return "event";
        if (Regex.IsMatch(t, "perk|abo|rang|feather|flame|phoenix|obsidian|bernstein|knochen")) return "perk";
        if (Regex.IsMatch(t, "^\\+|punkte|token|belohnung|gutgeschrieben|lootbox|^🎁")) return "reward";
        return "system";
    }

    /// <summary>Eine sichtbare Benachrichtigung aufnehmen (Kategorie aus dem Text).</summary>
    public void Notiere(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var list = Lade();
        list.Add(new Note
        {
            Id = $"n{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{_naechsteId++}",
            Cat = RateKategorie(text),
            Text = text,
            Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        // Removes the oldest notes from the front so at most 200 remain.
        if (list.Count > MaxNotes) list.RemoveRange(0, list.Count - MaxNotes);
        Speichere();
    }

    public int Ungelesen => Lade().Count(n => !n.Read);

    public void AlleGelesen()
    {
        foreach (var n in Lade()) n.Read = true;
        Speichere();
    }

    public void Leeren()
    {
        Lade().Clear();
        Speichere();
    }
}
