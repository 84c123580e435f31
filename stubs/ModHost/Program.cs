// Stand-in for Reloaded-II, the program that loads this mod into the game: it does Reloaded-II's
// part for this mod and no more. It reads the mod's ModConfig.json, loads the dll it names,
// creates the mod's IMod class and calls StartEx with a loader that hands out the logger, the
// mod's folders and the controllers of the mods it depends on (here their stand-ins). Then the
// keyboard is typed from standard input: each word of a line is a key press, such as F1, Enter
// or Shift+/ (see Keyboard), until "quit" or the end of the input.
//     ModHost [mod folder] [--config folder]
// The mod folder is this program's own by default (the build puts the mod there); the config
// folder is <mod folder>/config.
using Reloaded.Mod.Interfaces.Internal;

namespace ModHost;

public static class Program
{
    public static int Main(string[] args)
    {
        string? modFolder = null, configFolder = null;
        for (var i = 0; i < args.Length; i++)
            if (args[i] == "--config" && i + 1 < args.Length) configFolder = args[++i];
            else modFolder = args[i];
        modFolder = Path.GetFullPath(modFolder ?? AppContext.BaseDirectory);
        var loader = new ModLoader(modFolder, Path.GetFullPath(configFolder ?? Path.Combine(modFolder, "config")));
        IModV1 mod;
        try { mod = loader.Start(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[host] the mod did not start: {ex}");
            return 1;
        }
        Console.WriteLine($"[host] {loader.Config.ModName} started. Type keys (F1, Enter, Shift+/ ...), several to a line, or quit.");
        for (string? line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
            foreach (var chord in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (!Keyboard.Press(chord)) Console.WriteLine($"[host] no such key: {chord}");
        GC.KeepAlive(mod);
        return 0;
    }
}
