using p5r.accessibility.Components;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.TextScreens;

/// <summary>
/// A text screen's test in the started mod: whatever an earlier test left laid out goes first, what was said
/// before is dropped, and settings changed are written to a folder of the test's own. Afterwards the screen
/// goes, and with it the panel of a window that counts as up a while longer (the dialogue window stays up half
/// a second after its last update; the load screen's panel goes with its screen).
/// </summary>
public abstract class TextScreenTest : IDisposable
{
    private readonly string _modDir;

    protected TextScreenTest()
    {
        _ = ModStart.Loader;
        _modDir = Utils.ModDir;
        Game.Reset();
        ModStart.Spoken();
        Utils.ModDir = Directory.CreateTempSubdirectory("text").FullName;
    }

    public void Dispose()
    {
        Game.Reset();
        SpinWait.SpinUntil(() => !MenuPanel.Offered, 2000);
        Directory.Delete(Utils.ModDir, true);
        Utils.ModDir = _modDir;
    }

    protected static void Heard(string line) => Assert.Equal("[speech] " + line, Game.Said(line));
}
