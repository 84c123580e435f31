/*
 * Each test gets a fresh temporary root holding a mod folder and a game folder. The constructor
 * makes sure the mod has started, drains what it has said and points Utils.ModDir at the temporary
 * mod folder; Dispose restores ModDir, clears GameDataReady and deletes the root. Archives are
 * written with CpkWriter under game/CPK, and extraction is run either through the private Run,
 * called by reflection, or through GameDataFiles.Extract.
 */
using System.Reflection;
using System.Text.Json;
using p5r.accessibility.Components;
using p5r.accessibility.Native;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.GameData;

/// <summary>
/// The game data extraction, in the started mod. The game folder is the host process's folder; under
/// the test runner that is the dotnet folder, so the extraction body (GameDataSetup.Run) is handed the test's game
/// folder as StartIfMissing hands it the process's.
/// </summary>
public class GameDataSetupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test works under its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("gamedata").FullName;
    /// <summary>
    /// This is kept so that Dispose can put the mod folder back for later tests.
    /// </summary>
    private readonly string _modDir = Utils.ModDir;
    private string Mod => Path.Combine(_root, "mod");
    private string Game => Path.Combine(_root, "game");
    private string Data => Path.Combine(Mod, GameDataFiles.Folder);

    public GameDataSetupTests()
    {
        _ = ModStart.Loader;
        // Reading Spoken here drops earlier lines, so SpokenUntil sees only the lines this test
        // causes.
        ModStart.Spoken();
        Utils.ModDir = Mod;
        Directory.CreateDirectory(Mod);
    }

    public void Dispose()
    {
        (Utils.ModDir, Utils.GameDataReady) = (_modDir, false);
        Directory.Delete(_root, recursive: true);
    }

    private static byte[] B(string s) => System.Text.Encoding.ASCII.GetBytes(s);
    private string Cpk(string name) => Path.Combine(Game, "CPK", name + ".CPK");

    private void Run() => typeof(GameDataSetup).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [Game]);

    // What the screen-reader stand-in was given until a line starting with `last` came.
    private static List<string> SpokenUntil(string last)
    {
        var said = new List<string>();
        // This polls up to 100 times, 50 ms apart, for about five seconds. If the line never
        // comes, it returns everything it collected, so the failing assertion shows what was said.
        for (var i = 0; i < 100 && !said.Any(l => l.StartsWith("[speech] " + last)); i++, Thread.Sleep(50)) said.AddRange(ModStart.Spoken());
        return said;
    }

    /// <summary>
    /// Paths are made relative to GameData with forward slashes and sorted ordinally, so the
    /// expected arrays can be written in a fixed order.
    /// </summary>
    private string[] Extracted() => Directory.GetFiles(Data, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(Data, f).Replace(Path.DirectorySeparatorChar, '/')).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void StartExtractsTheWantedFilesStampsSpeaksAndASecondStartFindsThemReady()
    {
        // Some BASE entries are left out: the .TXT in FIELD/DATA, the .FBN one folder deeper, the
        // INIT file and the EVENT file. The path given as /field/hit/ keeps its lower case,
        // without the outer slashes.
        CpkWriter.Write(Cpk("BASE"),
            ("FIELD/DATA", "F001_001_00.FBN", B("fbn")),
            ("FIELD/DATA", "NOTES.TXT", B("wrong ending")),
            ("FIELD/DATA/SUB", "F002_001_00.FBN", B("subfolder")),
            ("/field/hit/", "F001_001_00.htb", B("htb")),
            ("FIELD/FTD", "ANY.XYZ", B("any ending")),
            ("FIELD/PANEL/ROADMAP", "MAP.DDS", B("dds")),
            ("INIT", "MYPTABLE.BIN", B("EN's only")),
            ("EVENT", "E001.FBN", B("other folder")));
        // From EN only MYPTABLE.BIN and MAP.TBL are taken; OTHER.BIN and the FIELD/DATA file are
        // not.
        CpkWriter.Write(Cpk("EN"),
            ("INIT", "MYPTABLE.BIN", B("myp")),
            ("INIT", "OTHER.BIN", B("other")),
            ("FIELD/PANEL/ROADMAP", "MAP.TBL", B("tbl")),
            ("FIELD/DATA", "F003_001_00.FBN", B("BASE's only")));

        Run();

        Assert.Equal(new[] { "BASE/FIELD/DATA/F001_001_00.FBN", "BASE/FIELD/FTD/ANY.XYZ", "BASE/FIELD/PANEL/ROADMAP/MAP.DDS",
            "BASE/field/hit/F001_001_00.htb", "EN/FIELD/PANEL/ROADMAP/MAP.TBL", "EN/INIT/MYPTABLE.BIN", "extracted.json" }, Extracted());
        Assert.Equal("myp", File.ReadAllText(Path.Combine(Data, "EN", "INIT", "MYPTABLE.BIN")));
        var stamp = JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, GameDataFiles.StampFile))).RootElement;
        Assert.Equal(GameDataFiles.StampOf(Game), stamp.GetProperty("stamp").GetString());
        // The count covers the six data files and leaves out extracted.json itself.
        Assert.Equal(6, stamp.GetProperty("count").GetInt32());
        Assert.True(Utils.GameDataReady);
        Assert.False(Directory.Exists(Data + ".tmp"));
        Assert.Equal(["[speech] Unseen Desire is preparing its game data from your game. This takes a few seconds.",
            "[speech] The game data is ready."], SpokenUntil("The game data is ready."));

        // The next start: the mod finds the data ready, and StartIfMissing leaves the folder alone.
        Assert.True(GameDataFiles.Ready(Mod, Game));
        // This marker file survives only if nothing rewrites the folder.
        File.WriteAllText(Path.Combine(Data, "marker"), "");
        var before = ModStart.Log.Count;
        GameDataSetup.StartIfMissing();
        // This gives any background start time to write its log lines before the check.
        Thread.Sleep(200);
        Assert.DoesNotContain(ModStart.Log.Skip(before), l => l.Contains("[GameData]"));
        Assert.True(File.Exists(Path.Combine(Data, "marker")));
    }

    [Fact]
    public void ReadyOnlyWithTheStampOfTheArchivesAsTheyAreOrALinkedFolder()
    {
        CpkWriter.Write(Cpk("BASE"), ("FIELD/DATA", "A.FBN", B("a")));
        Directory.CreateDirectory(Data);
        var stampFile = Path.Combine(Data, GameDataFiles.StampFile);
        Assert.False(GameDataFiles.Ready(Mod, Game));
        File.WriteAllText(stampFile, "{not json");
        // A stamp file that is not JSON counts as not ready.
        Assert.False(GameDataFiles.Ready(Mod, Game));
        File.WriteAllText(stampFile, JsonSerializer.Serialize(new { stamp = GameDataFiles.StampOf(Game), count = 1 }));
        Assert.True(GameDataFiles.Ready(Mod, Game));
        // The game patched its archive (another size), or EN.CPK came: the stamp is stale.
        CpkWriter.Write(Cpk("BASE"), ("FIELD/DATA", "AB.FBN", B("ab")));
        Assert.False(GameDataFiles.Ready(Mod, Game));
        File.WriteAllText(stampFile, JsonSerializer.Serialize(new { stamp = GameDataFiles.StampOf(Game), count = 1 }));
        CpkWriter.Write(Cpk("EN"));
        Assert.False(GameDataFiles.Ready(Mod, Game));

        // A GameData that links elsewhere needs no stamp, only BASE/FIELD/DATA, and is never written to.
        var elsewhere = Path.Combine(_root, "elsewhere");
        Directory.CreateDirectory(Path.Combine(elsewhere, "BASE", "FIELD", "DATA"));
        Directory.Delete(Data, recursive: true);
        // GameData becomes a symbolic link to a folder holding only BASE/FIELD/DATA.
        Directory.CreateSymbolicLink(Data, elsewhere);
        Assert.True(GameDataFiles.Ready(Mod, Game));
        // Extracting into the linked folder is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => GameDataFiles.Extract(Mod, Game, null!));
    }

    [Fact]
    public void NoArchiveIsLoggedAndACorruptOneIsSpokenAndLeavesTheOldFolder()
    {
        // The mod started in the test runner, whose folder holds no CPK folder.
        Assert.Contains(ModStart.Log, l => l.Contains("[ERROR] [GameData] no CPK folder beside the game"));
        Assert.False(GameDataSetup.Extracting);

        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "old.FBN"), "old");
        Directory.CreateDirectory(Path.GetDirectoryName(Cpk("BASE"))!);
        // Plain text bytes stand where BASE.CPK should be, so it cannot be read as an archive.
        File.WriteAllBytes(Cpk("BASE"), B("not an archive at all, just some bytes"));
        Run();
        Assert.Contains(SpokenUntil("The game data could not be prepared: "), l => l.StartsWith("[speech] The game data could not be prepared: "));
        Assert.False(Utils.GameDataReady);
        // The old folder keeps only old.FBN, and no extracted.json is written.
        Assert.Equal(new[] { "old.FBN" }, Extracted());
    }

    [Fact]
    public void AnEntryStoredCompressedIsRefusedByName()
    {
        // The entry's bytes begin with CRILAYLA, the marker of an entry stored compressed.
        CpkWriter.Write(Cpk("BASE"), ("FIELD/DATA", "PACKED.FBN", B("CRILAYLA and packed bytes")));
        var ex = Assert.Throws<NotSupportedException>(() => GameDataFiles.Extract(Mod, Game, null!));
        Assert.Contains("FIELD/DATA/PACKED.FBN", ex.Message);
        // The refusal comes before any GameData folder is created.
        Assert.False(Directory.Exists(Data));
    }
}
