using p5r.accessibility.Configuration;
using p5r.accessibility.Template.Configuration;
using Xunit;

// The game image, the settings and the speech history are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace p5r.accessibility.Tests;

public class CoreTests
{
    [Fact]
    public unsafe void TryReadRawRefusesAnUnreadableAddress()
    {
        // The image base is readable. 0x10 is not, and a failed read leaves the out value at 0.
        Assert.True(Utils.TryReadRaw(Utils.BaseAddress, out long _));
        Assert.False(Utils.TryReadRaw(0x10, out int value));
        Assert.Equal(0, value);
        int buffer = 7;
        Assert.False(Utils.TryReadRaw(unchecked((nint)0x7ff0_0000_0000), &buffer, 4));
        // A string that runs into unmapped memory is cut where the readable bytes end.
        Assert.Equal("", Utils.ReadCStringRpm(0x10, 64));
    }

    [Fact]
    public void DataPathIsInTheModFolderAndGameTablesComeFromTheExtractedData()
    {
        var dir = Utils.ModDir;
        Assert.Equal(Path.Combine(dir, "charsets", "P5R_EFIGS.tsv"), Utils.DataPath("P5R_EFIGS.tsv", "charsets"));
        Assert.Equal(Path.Combine(dir, "help_content.json"), Utils.DataPath("help_content.json"));

        // Config is shared by the process, so the old root goes back in the finally.
        var dataRoot = Utils.Config.ExtractedDataRoot;
        Utils.Config.ExtractedDataRoot = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The extracted root holds no such file, so the mod folder's copy is used.
            Assert.Equal(Path.Combine(dir, "gamedata", "MYPTABLE.BIN"), Utils.DataPath("MYPTABLE.BIN", "gamedata"));
            // The file exists under both BASE and EN, and EN's copy wins.
            foreach (var archive in new[] { "BASE", "EN" })
            {
                var ftd = Path.Combine(Utils.Config.ExtractedDataRoot, archive, "FIELD", "FTD");
                Directory.CreateDirectory(ftd);
                File.WriteAllBytes(Path.Combine(ftd, "FLDPLACENAME.FTD"), []);
            }
            Assert.Equal(Path.Combine(Utils.Config.ExtractedDataRoot, "EN", "FIELD", "FTD", "FLDPLACENAME.FTD"),
                Utils.DataPath("FLDPLACENAME.FTD", "gamedata"));
            // A table the mod ships stays the mod's.
            Assert.Equal(Path.Combine(dir, "gamedata", "persona_looks.txt"), Utils.DataPath("persona_looks.txt", "gamedata"));
        }
        finally { Utils.Config.ExtractedDataRoot = dataRoot; }
    }

    [Fact]
    public void SettingsFallBackToTheCallersDefaultAndSurviveARestart()
    {
        var modDir = Utils.ModDir;
        // A fresh folder, so the real settings.json is neither read nor overwritten.
        Utils.ModDir = Directory.CreateTempSubdirectory().FullName;
        try { SettingsRules(); }
        finally
        {
            // The started mod's own settings come back.
            Utils.ModDir = modDir;
            ModSettings.Load();
        }
    }

    private static void SettingsRules()
    {
        // No settings file yet, so every getter returns the caller's default.
        ModSettings.Load();
        Assert.True(ModSettings.GetBool("hrtf_3d", true));
        Assert.Equal(1, ModSettings.GetInt("opening_where", 1));

        ModSettings.SetBool("hrtf_3d", false);
        ModSettings.SetInt("room_detail", 1);
        ModSettings.SetStrings("looks_seen", ["camp.system", "title"]);
        // Loading again reads back from disk what the setters saved.
        ModSettings.Load();
        Assert.False(ModSettings.GetBool("hrtf_3d", true));
        Assert.Equal(1, ModSettings.GetInt("room_detail", 0));
        Assert.Equal(["camp.system", "title"], ModSettings.GetStrings("looks_seen"));
        // A key that holds another type reads as the default.
        Assert.Equal(3, ModSettings.GetInt("hrtf_3d", 3));

        // A file that does not parse falls back to the defaults.
        File.WriteAllText(Path.Combine(Utils.ModDir, "settings.json"), "{ not json");
        ModSettings.Load();
        Assert.True(ModSettings.GetBool("hrtf_3d", true));
    }

    [Fact]
    public void ConfiguratorWritesTheDefaultsAndReportsAnEditedFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // An empty folder: the configurator writes Config.json with the defaults.
        var config = new Configurator(folder).GetConfiguration<Config>(0);
        Assert.True(config.DebugEnabled);
        Assert.Equal("", config.ExtractedDataRoot);
        var file = Path.Combine(folder, "Config.json");
        Assert.True(File.Exists(file));

        using var updated = new ManualResetEventSlim();
        Config? seen = null;
        config.ConfigurationUpdated += c => { seen = (Config)c; updated.Set(); };
        File.WriteAllText(file, """{ "DebugEnabled": false, "ExtractedDataRoot": "/data" }""");
        // The change event fires off the file watcher; the test waits up to 5 s for it.
        Assert.True(updated.Wait(5000));
        Assert.False(seen!.DebugEnabled);
        Assert.Equal("/data", seen.ExtractedDataRoot);
        // A later start reads what was saved.
        Assert.Equal("/data", new Configurator(folder).GetConfiguration<Config>(0).ExtractedDataRoot);
    }
}
