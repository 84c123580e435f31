using System.Runtime.InteropServices;
using p5r.accessibility.Native;
using p5r.accessibility.Tests.Support;

namespace p5r.accessibility.Tests.Daily;

/// <summary>
/// What the tests of shops, the Den, the Velvet Room, minigames, travel menus and confidants share
/// beyond Support: the game's lists and stock the way their readers find them, with the offsets the
/// mod's own Native readers name, and the tones the minigames play.
/// </summary>
internal static unsafe class Lay
{
    /// <summary>Waits until each text was in a line said, in any order, at most 5 s.</summary>
    internal static bool Heard(params string[] texts)
    {
        var left = texts.ToList();
        for (var until = Environment.TickCount64 + 5000; left.Count > 0 && Environment.TickCount64 < until; Thread.Sleep(20))
            foreach (var line in ModStart.Spoken()) left.RemoveAll(line.Contains);
        return left.Count == 0;
    }

    /// <summary>The game's list object behind a task's slot (VelvetData.MouseList).</summary>
    internal static void MouseList(string task, int slot, int count, int index)
    {
        nint lists = Game.Alloc(slot + 8), list = Game.Alloc(96);
        Game.Write(list, 0x14199D560L);
        Game.Write(list + 32, count);
        Game.Write(list + 92, index);
        Game.Write(lists + slot, list);
        Game.Write(TaskRegistry.FindNode(task) + 80, lists);
    }

    /// <summary>Consumables (item type 3: ItemData's row table 3, the price at +16, the owned
    /// counts from image + 0x2854184), ids 0x3000 on; their names go in section 8.</summary>
    internal static void Consumables(params (int Price, byte Owned)[] items)
    {
        nint rows = Game.Alloc(items.Length * 48);
        for (int i = 0; i < items.Length; i++)
        {
            Game.Write(rows + i * 48 + 16, items[i].Price);
            Game.Write(Game.Image + 0x02854184 + i, items[i].Owned);
        }
        Game.Write(Game.Image + 0x028DF2C8, rows);
        Game.Write(Game.Image + 0x028DF2C4, (ushort)items.Length);
    }

    /// <summary>Runs <paramref name="play"/> with the winmm stand-in writing what is played to a
    /// fresh file (a device still open from before has 600 ms to close), then returns the left
    /// channel of what is played next, once it holds <paramref name="seconds"/> of sound above
    /// silence (empty when none came in 5 s).</summary>
    internal static float[] Played(Action play, double seconds = 0.3)
    {
        var file = Path.GetTempFileName();
        setenv("WINMM_STANDIN_OUT", file, 1);
        try
        {
            Thread.Sleep(600);
            play();
            long mark = new FileInfo(file).Length / 8 * 8;
            for (var until = Environment.TickCount64 + 5000; Environment.TickCount64 < until; Thread.Sleep(50))
            {
                var bytes = File.ReadAllBytes(file).AsSpan((int)mark);
                var left = MemoryMarshal.Cast<byte, float>(bytes[..(bytes.Length / 8 * 8)]).ToArray().Where((_, i) => i % 2 == 0).ToArray();
                if (left.Count(s => Math.Abs(s) > 0.01f) >= seconds * 44100) return left;
            }
            return [];
        }
        finally { setenv("WINMM_STANDIN_OUT", "", 1); File.Delete(file); }
    }

    /// <summary>The tone's frequency over the last quarter second of sound, from its zero crossings.</summary>
    internal static double Hz(float[] left)
    {
        int end = Array.FindLastIndex(left, s => Math.Abs(s) > 0.01f), start = Math.Max(1, end - 44100 / 4), crossings = 0;
        for (int i = start; i < end; i++) if (left[i - 1] < 0 != left[i] < 0) crossings++;
        return crossings / 2.0 / ((end - start) / 44100.0);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
