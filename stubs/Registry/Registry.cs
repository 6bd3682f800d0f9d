// Stand-in for Microsoft.Win32.Registry (HKEY_CURRENT_USER only), which throws off Windows.
// Keys and values are kept in one JSON file in the user's folder (~/.hud-registry.json, or $HUD_REGISTRY).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Win32;

public enum RegistryValueKind { Unknown = 0, String = 1, DWord = 4 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
}

public sealed class RegistryKey : IDisposable
{
    static readonly object Sperre = new();
    static string Datei => Environment.GetEnvironmentVariable("HUD_REGISTRY")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hud-registry.json");

    readonly string _pfad;
    internal RegistryKey(string pfad) => _pfad = pfad;

    public RegistryKey CreateSubKey(string name)
    {
        var k = new RegistryKey(_pfad + "\\" + name);
        Aendern(alle => alle[k._pfad] ??= new JsonObject());
        return k;
    }

    public void SetValue(string? name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

    /// <summary>
    /// The kind argument is ignored in this stub: an int is stored as a JSON number and any other
    /// value as its ToString text, whereas Microsoft.Win32 stores the given or inferred kind, such
    /// as binary data for a byte array.
    /// </summary>
    public void SetValue(string? name, object value, RegistryValueKind kind) =>
        Aendern(alle => ((JsonObject)(alle[_pfad] ??= new JsonObject()))[name ?? ""] = value is int i ? JsonValue.Create(i) : JsonValue.Create(value.ToString()));

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        var wurzel = _pfad + "\\" + name;
        Aendern(alle =>
        {
            var weg = alle.Select(p => p.Key).Where(k => k.Equals(wurzel, StringComparison.OrdinalIgnoreCase)
                || k.StartsWith(wurzel + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
            if (weg.Count == 0 && throwOnMissingSubKey) throw new ArgumentException("Schlüssel fehlt: " + wurzel);
            foreach (var k in weg) alle.Remove(k);
        });
    }

    static void Aendern(Action<JsonObject> was)
    {
        lock (Sperre)
        {
            var alle = File.Exists(Datei) ? JsonNode.Parse(File.ReadAllText(Datei)) as JsonObject ?? new() : new JsonObject();
            was(alle);
            File.WriteAllText(Datei, alle.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public void Dispose() { }
}
