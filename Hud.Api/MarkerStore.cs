/*
 * Keeps the map markers in a JSON file in Speicher.Ordner, loaded on first access and then served
 * from the cached list. Add and Remove change that list in place, rewrite the whole file and bump
 * Version.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Hud.Api;

/// <summary>Die auf der Karte gesteckten Marker – in eigener Datei, gedeckelt.</summary>
public sealed class MarkerStore
{
    public const int Max = 60;
    public sealed class Marker
    {
        public string Id { get; set; } = "";
        public string Icon { get; set; } = "spark";
        public string Label { get; set; } = "";
        public float X { get; set; }
        public float Y { get; set; }
    }
    private readonly string _datei;
    private List<Marker>? _items;
    /// <summary>Wächst bei jeder Änderung.</summary>
    public int Version { get; private set; }
    public MarkerStore()
    {
        var ordner = Speicher.Ordner;
        Directory.CreateDirectory(ordner);
        _datei = Path.Combine(ordner, "map-marker.json");
    }
    public IReadOnlyList<Marker> Items => Lade();
    private List<Marker> Lade()
    {
        // After the first load the file is never read again, and later changes go only through
        // this list.
        if (_items != null) return _items;
        // An unreadable or malformed file gives an empty list, which the next save writes over the
        // file.
        try
        {
            var gelesen = File.Exists(_datei) ? JsonSerializer.Deserialize<List<Marker>>(File.ReadAllText(_datei), BfClient.Json) : null;
            // Entries with an empty Id or non-finite coordinates are dropped and the rest are cut
            // to Max, so a file with 70 valid markers loads as its first 60.
            _items = (gelesen ?? [])
                .Where(m => m.Id.Length > 0 && float.IsFinite(m.X) && float.IsFinite(m.Y))
                .Take(Max).ToList();
        }
        catch { _items = []; }
        return _items;
    }
    private void Speichere()
    {
        // Version rises even when the write fails, since file errors are swallowed.
        Version++;
        try { File.WriteAllText(_datei, JsonSerializer.Serialize(_items, BfClient.Json)); } catch { }
    }
    public bool Add(string icon, string label, float x, float y)
    {
        var l = Lade();
        if (l.Count >= Max) return false;
        l.Add(new Marker { Id = $"m{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", Icon = icon, Label = label, X = x, Y = y });
        Speichere();
        return true;
    }
    public void Remove(string id)
    {
        // Saves and bumps Version even when no marker matched; every marker with that Id is
        // removed.
        Lade().RemoveAll(m => m.Id == id);
        Speichere();
    }
}
