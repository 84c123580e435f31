using System.Text.Json;
using Reloaded.Mod.Interfaces;

namespace p5r.accessibility.Template.Configuration;

/// <summary>
/// A configuration kept as JSON in a file. Save writes it; when the file changes on disk, a fresh
/// copy is read and handed out through ConfigurationUpdated.
/// </summary>
public class Configurable<TParentType> : IConfigurable where TParentType : Configurable<TParentType>, new()
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private string? _filePath;
    private FileSystemWatcher? _watcher;

    /// <summary>Raised with the new configuration after its file changed.</summary>
    public event Action<IConfigurable>? ConfigurationUpdated;

    /// <summary>Reads the file, or writes the defaults to it when there is none.</summary>
    public static TParentType FromFile(string filePath)
    {
        var config = Read(filePath);
        config._filePath = filePath;
        if (!File.Exists(filePath)) config.Save();
        config.Watch();
        return config;
    }

    public void Save()
    {
        if (_filePath == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize((TParentType)this, Options));
    }

    private static TParentType Read(string filePath)
    {
        if (!File.Exists(filePath)) return new TParentType();
        return JsonSerializer.Deserialize<TParentType>(File.ReadAllText(filePath)) ?? new TParentType();
    }

    private void Watch()
    {
        var folder = Path.GetDirectoryName(_filePath)!;
        if (!Directory.Exists(folder)) return;
        _watcher = new FileSystemWatcher(folder, Path.GetFileName(_filePath!)) { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size };
        _watcher.Changed += (_, _) => Reload();
        _watcher.EnableRaisingEvents = true;
    }

    private void Reload()
    {
        TParentType fresh;
        // A file caught half written is left for the next change.
        try { fresh = Read(_filePath!); }
        catch (Exception) { return; }
        _watcher!.EnableRaisingEvents = false;
        _watcher.Dispose();
        _watcher = null;
        fresh._filePath = _filePath;
        fresh.ConfigurationUpdated = ConfigurationUpdated;
        fresh.Watch();
        ConfigurationUpdated?.Invoke(fresh);
    }
}
