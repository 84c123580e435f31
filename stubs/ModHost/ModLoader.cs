// Stand-in for Reloaded-II's side of the mod API (Reloaded.Mod.Interfaces): the loader a mod gets
// in StartEx, the mod's configuration as read from its ModConfig.json, and the console logger.
using System.Runtime.Loader;
using System.Text.Json;
using p5rpc.lib.interfaces;
using Reloaded.Mod.Interfaces;
using Reloaded.Mod.Interfaces.Internal;

namespace ModHost;

/// <summary>A mod's ModConfig.json: what Reloaded-II reads to find and start it.</summary>
public sealed class ModConfig : IModConfig
{
    public string ModId { get; init; } = "";
    public string ModName { get; init; } = "";
    public string ModDll { get; init; } = "";
    public string[] ModDependencies { get; init; } = [];

    public static ModConfig Read(string modFolder)
        => JsonSerializer.Deserialize<ModConfig>(File.ReadAllText(Path.Combine(modFolder, "ModConfig.json")))
           ?? throw new InvalidDataException($"{modFolder}/ModConfig.json is empty");
}

/// <summary>Each line goes to the console, and to Written for whoever listens (a test).</summary>
public sealed class ConsoleLogger : ILogger
{
    public event Action<string>? Written;

    public void WriteLine(string message)
    {
        Console.WriteLine(message);
        Written?.Invoke(message);
    }
}

/// <summary>
/// The loader of one mod. The controllers it hands out are those of the mods the mod depends on,
/// as Reloaded-II publishes them once those mods are loaded: here the stand-ins of p5rpc.lib and
/// of the Reloaded hooks library.
/// </summary>
public sealed class ModLoader : IModLoader
{
    private readonly Dictionary<Type, object> _controllers = [];

    public ModLoader(string modFolder, string configFolder)
    {
        ModFolder = modFolder;
        ConfigFolder = configFolder;
        Config = ModConfig.Read(modFolder);
        foreach (var id in Config.ModDependencies)
        {
            if (id == "p5rpc.lib") _controllers[typeof(IP5RLib)] = P5RLib;
            else if (id == "reloaded.sharedlib.hooks") _controllers[typeof(Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks)] = Hooks;
            else Logger.WriteLine($"[host] dependency {id} is not here");
        }
    }

    public string ModFolder { get; }
    public string ConfigFolder { get; }
    public ModConfig Config { get; }
    public ConsoleLogger Logger { get; } = new();
    public P5RLib P5RLib { get; } = new();
    public Hooks Hooks { get; } = new();

    /// <summary>Loads the dll the config names and starts its IMod class, as Reloaded-II does.</summary>
    public IModV1 Start()
    {
        WaveOutEvents.Connect();
        var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(ModFolder, Config.ModDll));
        var type = assembly.GetExportedTypes().First(t => typeof(IModV1).IsAssignableFrom(t) && !t.IsAbstract);
        var mod = (IModV1)Activator.CreateInstance(type)!;
        mod.StartEx(this, Config);
        return mod;
    }

    public ILoggerV1 GetLogger() => Logger;

    public WeakReference<T>? GetController<T>() where T : class
        => _controllers.TryGetValue(typeof(T), out var c) ? new WeakReference<T>((T)c) : null;

    public string GetDirectoryForModId(string modId) => modId == Config.ModId ? ModFolder : "";

    public string GetModConfigDirectory(string modId) => ConfigFolder;
}
