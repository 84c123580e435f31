using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using ModHost;

namespace p5r.accessibility.Tests.Support;

/// <summary>
/// Starts the mod once for the whole test run, as the host does (stubs/ModHost): its
/// ModConfig.json and dll are read from the tests' output folder, which is the mod's folder here,
/// and StartEx gets the loader stand-in, with the configuration in a fresh temporary folder.
/// The log is kept in Log, and what was said during the start in SpokenAtStart.
/// </summary>
internal static class ModStart
{
    private static readonly Lazy<ModLoader> _loader = new(Start);

    /// <summary>Every line the mod has logged.</summary>
    internal static readonly ConcurrentQueue<string> Log = new();

    internal static string[] SpokenAtStart { get; private set; } = [];

    /// <summary>The started mod's loader: its P5RLib and Hooks are the stand-ins the mod holds.</summary>
    internal static ModLoader Loader => _loader.Value;

    private static ModLoader Start()
    {
        var loader = new ModLoader(AppContext.BaseDirectory, Directory.CreateTempSubdirectory("p5r-config").FullName);
        loader.Logger.Written += Log.Enqueue;
        loader.Start();
        SpokenAtStart = Spoken();
        return loader;
    }

    /// <summary>The lines the screen-reader stand-in was given since the last call, as it printed
    /// them: "[speech] text" or "[braille] text".</summary>
    internal static string[] Spoken()
    {
        var text = new StringBuilder();
        var buffer = new byte[65536];
        for (int n; (n = prism_standin_take(buffer, buffer.Length)) > 0;) text.Append(Encoding.UTF8.GetString(buffer, 0, n));
        return text.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [DllImport("prism.dll")]
    private static extern int prism_standin_take(byte[] buffer, int size);
}
