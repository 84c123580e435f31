using System.Runtime.InteropServices;
using System.Text;
using p5r.accessibility.Configuration;
using Reloaded.Mod.Interfaces;

namespace p5r.accessibility;

/// <summary>
/// Shared plumbing: the log, the mod's folders, the game data state and reads of the game's
/// memory. Memory is read through ReadProcessMemory on this process, so an address that is not
/// mapped fails the read instead of crashing the game.
/// </summary>
internal static class Utils
{
    private static ILogger? _logger;

    internal static Config Config { get; private set; } = new();

    /// <summary>The mod's own folder, where its data files ship.</summary>
    internal static string ModDir { get; set; } = "";

    /// <summary>True when the extracted data folder comes from the configuration.</summary>
    internal static bool GameDataCustom { get; set; }

    /// <summary>True when the extracted game data is there and current.</summary>
    internal static bool GameDataReady { get; set; }

    internal static void Initialise(ILogger logger, Config configuration, IModLoader modLoader)
    {
        _logger = logger;
        Config = configuration;
    }

    internal static void Log(string message) => _logger?.WriteLine("[P5RAccess] " + message);

    internal static void LogError(string message) => _logger?.WriteLine("[P5RAccess] [ERROR] " + message);

    /// <summary>Written only with the configuration's debug mode on.</summary>
    internal static void LogDebug(string message)
    {
        if (Config.DebugEnabled) _logger?.WriteLine("[P5RAccess] [DEBUG] " + message);
    }

    /// <summary>
    /// A data file the mod ships, e.g. DataPath("P5R_EFIGS.tsv", "charsets"). A game table of
    /// "gamedata" that the mod does not ship is taken from the extracted game data, the English
    /// archive's copy first.
    /// </summary>
    internal static string DataPath(string file, string? folder = null)
    {
        var path = folder == null ? Path.Combine(ModDir, file) : Path.Combine(ModDir, folder, file);
        if (folder != "gamedata" || File.Exists(path)) return path;
        foreach (var archive in new[] { "EN", "BASE" })
        {
            var root = Path.Combine(Config.ExtractedDataRoot, archive);
            if (Directory.Exists(root) && Directory.EnumerateFiles(root, file, SearchOption.AllDirectories).FirstOrDefault() is { } found)
                return found;
        }
        return path;
    }

    private static nint _baseAddress;

    /// <summary>Where the game's image is loaded.</summary>
    internal static nint BaseAddress => _baseAddress != 0 ? _baseAddress : (_baseAddress = GetModuleHandle(null));

    internal static unsafe bool TryReadRaw(nint address, void* buffer, int size)
        => size >= 0 && ReadProcessMemory(GetCurrentProcess(), address, buffer, size, out var read) && read == size;

    internal static unsafe bool TryReadRaw<T>(nint address, out T value) where T : unmanaged
    {
        T v = default;
        bool ok = TryReadRaw(address, &v, sizeof(T));
        value = ok ? v : default;
        return ok;
    }

    /// <summary>A NUL-ended single-byte string of at most maxLength bytes; "" when unreadable.</summary>
    internal static unsafe string ReadCStringRpm(nint address, int maxLength)
    {
        var bytes = new byte[maxLength];
        int n = 0;
        fixed (byte* p = bytes)
        {
            // The whole span is tried first; near the end of a mapping it is read byte by byte.
            if (TryReadRaw(address, p, maxLength)) n = maxLength;
            else while (n < maxLength && TryReadRaw(address + n, p + n, 1)) n++;
        }
        int end = Array.IndexOf(bytes, (byte)0, 0, n);
        return Encoding.UTF8.GetString(bytes, 0, end < 0 ? n : end);
    }

    /// <summary>True when the game's window is the one in front.</summary>
    internal static bool GameHasFocus()
    {
        var window = GetForegroundWindow();
        return window != 0 && GetWindowThreadProcessId(window, out var pid) != 0 && pid == (uint)Environment.ProcessId;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern unsafe bool ReadProcessMemory(nint process, nint address, void* buffer, nint size, out nint read);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}
