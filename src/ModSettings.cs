using System.Text.Json;
using System.Text.Json.Nodes;

namespace p5r.accessibility;

/// <summary>
/// The player's settings, kept as JSON in settings.json in the mod's folder. Each getter takes
/// the default its caller gives; a key that was never set, or holds another type, reads as that
/// default. Every change is written to the file at once.
/// </summary>
internal static class ModSettings
{
    private static readonly object _lock = new();
    private static JsonObject _values = new();

    private static string FilePath => Path.Combine(Utils.ModDir, "settings.json");

    internal static void Load()
    {
        lock (_lock)
        {
            try
            {
                _values = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new() : new();
            }
            catch (Exception ex)
            {
                // A damaged file starts the settings over from their defaults.
                Utils.LogError($"[Settings] {FilePath} could not be read: {ex.Message}");
                _values = new();
            }
        }
    }

    internal static bool GetBool(string key, bool fallback = false) => Get(key, fallback);

    internal static void SetBool(string key, bool value) => Set(key, JsonValue.Create(value));

    internal static int GetInt(string key, int fallback) => Get(key, fallback);

    internal static void SetInt(string key, int value) => Set(key, JsonValue.Create(value));

    internal static IEnumerable<string> GetStrings(string key)
    {
        lock (_lock)
            return _values[key] is JsonArray list
                ? list.Select(v => v is JsonValue s && s.TryGetValue<string>(out var t) ? t : null).OfType<string>().ToList()
                : [];
    }

    internal static void SetStrings(string key, IEnumerable<string> values)
        => Set(key, new JsonArray(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()));

    private static T Get<T>(string key, T fallback)
    {
        lock (_lock)
            return _values[key] is JsonValue v && v.TryGetValue<T>(out var value) ? value : fallback;
    }

    private static void Set(string key, JsonNode value)
    {
        lock (_lock)
        {
            _values[key] = value;
            try { File.WriteAllText(FilePath, _values.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { Utils.LogError($"[Settings] {FilePath} could not be written: {ex.Message}"); }
        }
    }
}
