using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using p5r.accessibility.Native;
using p5r.accessibility.Tests.Support;

namespace p5r.accessibility.Tests.Daily2;

/// <summary>
/// Lays out the game's tables the way the readers of shops, the Den, the Velvet Room, minigames,
/// travel menus and confidants find them, with the offsets the mod's own Native readers name.
/// </summary>
internal static unsafe class Lay
{
    /// <summary>Starts a test: the mod is up, the readers have seen the last test's screen go, and
    /// what was said before is dropped.</summary>
    internal static void Begin()
    {
        _ = ModStart.Loader;
        Thread.Sleep(150);
        ModStart.Spoken();
    }

    /// <summary>Waits until each text was in a line said, in any order, at most 5 s.</summary>
    internal static bool Heard(params string[] texts)
    {
        var left = texts.ToList();
        for (var until = Environment.TickCount64 + 5000; left.Count > 0 && Environment.TickCount64 < until; Thread.Sleep(20))
            foreach (var line in ModStart.Spoken()) left.RemoveAll(line.Contains);
        return left.Count == 0;
    }

    /// <summary>A task whose work is filled before the task takes its name, so no reader sees it
    /// half laid out. <paramref name="function"/> is an offset into the image, as readers name it.</summary>
    internal static nint Task(string name, Action<nint> fill, int size = 0x4000, int function = 0)
    {
        var work = Game.AddTask("~" + name, size, function == 0 ? 0 : Game.Image + function);
        fill(work);
        Game.Write(TaskRegistry.FindNode("~" + name) + 24, Game.Text(name));
        return work;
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

    /// <summary>Names in one of ItemText's string sections, by index.</summary>
    internal static void Names(int section, params string[] names)
    {
        var (ids, count, texts) = (((int, int, int)[])typeof(ItemText)
            .GetField("Sections", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)[section];
        nint table = Game.Alloc(names.Length * 2), strings = Game.Alloc(names.Length * 64);
        for (int i = 0; i < names.Length; i++)
        {
            Game.Write(table + i * 2, (ushort)(i * 64));
            Game.Bytes(strings + i * 64, Encoding.ASCII.GetBytes(names[i]));
        }
        Game.Write(Game.Image + count, (ushort)names.Length);
        Game.Write(Game.Image + ids, table);
        Game.Write(Game.Image + texts, strings);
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

    /// <summary>A loaded field table (FtdTable): rows of <paramref name="stride"/> bytes.</summary>
    internal static void Ftd(nint slot, int stride, params string[] rows)
    {
        nint buffer = Game.Alloc(0x30 + rows.Length * stride);
        Game.Write(buffer + 0x10, 0x20);
        Game.Write(buffer + 0x28, rows.Length);
        for (int i = 0; i < rows.Length; i++) Game.Bytes(buffer + 0x30 + i * stride, Encoding.ASCII.GetBytes(rows[i]));
        Game.Write(slot, buffer);
    }

    /// <summary>A message file (MessagePanel.ReadMessageAt): one page a message.</summary>
    internal static nint Bmd(params string[] messages)
    {
        nint bmd = Game.Alloc(0x20 + messages.Length * (8 + 0x120));
        Game.Write(bmd + 0x18, messages.Length);
        for (int i = 0; i < messages.Length; i++)
        {
            nint pair = bmd + (i + 4) * 8, record = bmd + 0x20 + messages.Length * 8 + i * 0x120;
            Game.Write(pair + 4, (uint)(record - pair - 4));
            Game.Write(record + 0x18, (short)1);
            Game.Write(record + 0x1c, 4u);
            Game.Bytes(record + 0x20, Encoding.ASCII.GetBytes(messages[i]));
        }
        return bmd;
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
