using System.Numerics;
using System.Text;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Daily;

/// <summary>
/// The game's tables the daily-life and camp readers name, laid out in the blank game image as
/// the mod's own readers walk them (FtdTable, ItemText, MessagePanel, Field, LayoutModels).
/// </summary>
internal static unsafe class DailyLayout
{
    /// <summary>Runs one laid-out screen with the started mod, and clears it afterwards.</summary>
    internal static void Screen(Action lay)
    {
        _ = ModStart.Loader;
        ModStart.Spoken();
        try { lay(); }
        finally { Game.Reset(); }
    }

    internal static void Hears(string text, int ms = 5000) => Assert.True(Game.Said(text, ms) != null, "not said: " + text);

    /// <summary>Game text in a block of at least <paramref name="size"/> bytes, for readers that
    /// read a fixed span.</summary>
    internal static nint Text(string s, int size = 256)
    {
        var p = Game.Alloc(Math.Max(size, s.Length + 1));
        Game.Bytes(p, Encoding.ASCII.GetBytes(s));
        return p;
    }

    /// <summary>An FTD table at <paramref name="slot"/>: offset 0x20 at +0x10, the count 8 past
    /// it, rows of <paramref name="stride"/> bytes 16 past it.</summary>
    internal static nint Ftd(nint slot, int stride, params string[] rows)
    {
        var b = Game.Alloc(0x30 + rows.Length * stride + 256);
        Game.Write(b + 0x10, 0x20);
        Game.Write(b + 0x28, rows.Length);
        for (var i = 0; i < rows.Length; i++) Game.Bytes(b + 0x30 + i * stride, Encoding.ASCII.GetBytes(rows[i]));
        Game.Write(slot, b);
        return b + 0x30;
    }

    /// <summary>An ItemText section: the id count, the id table and the string section's slots.</summary>
    internal static void Names(int ids, int count, int strings, params string[] names)
    {
        nint table = Game.Alloc(names.Length * 2 + 8), text = Game.Alloc(names.Length * 64 + 64);
        for (var i = 0; i < names.Length; i++)
        {
            Game.Write(table + i * 2, (ushort)(i * 64));
            Game.Bytes(text + i * 64, Encoding.ASCII.GetBytes(names[i]));
        }
        Game.Write(Game.Image + count, (ushort)names.Length);
        Game.Write(Game.Image + ids, table);
        Game.Write(Game.Image + strings, text);
    }

    /// <summary>Item names (type 0, section 11), so item id n is names[n].</summary>
    internal static void Items(params string[] names) => Names(0x028E7B18, 0x028E7B28, 0x028E7B20, names);
    internal static void Personas(params string[] names) => Names(0x028E7A78, 0x028E7A88, 0x028E7A80, names);
    internal static void Skills(params string[] names) => Names(0x028E7A40, 0x028E7A3C, 0x028E7A48, names);

    /// <summary>A BMD: the count at +0x18 and (kind, offset) pairs from +32. Kind 0 gives one
    /// one-page message per text; kind 1 one selection record holding the texts as its options.</summary>
    internal static nint Bmd(uint kind, params string[] texts)
    {
        var records = kind == 0 ? texts.Length : 1;
        nint bmd = Game.Alloc(32 + records * 8 + records * (0x40 + texts.Length * 128) + 2048);
        Game.Write(bmd + 0x18, records);
        for (var r = 0; r < records; r++)
        {
            var mine = kind == 0 ? texts[r..(r + 1)] : texts;
            nint pair = bmd + (r + 4) * 8, record = bmd + 32 + records * 8 + r * (0x40 + texts.Length * 128);
            Game.Write(pair, kind);
            Game.Write(pair + 4, (uint)(record - pair - 4));
            Game.Write(record + 0x18, (short)1);
            Game.Write(record + 0x1A, (ushort)mine.Length);
            // The page's offset at +0x1C and each option's at +0x20 count from their own field.
            Game.Write(record + 0x1C, 0x40 - 0x1C);
            for (var i = 0; i < mine.Length; i++)
            {
                Game.Write(record + 0x20 + i * 4, 0x20 + i * 124);
                Game.Bytes(record + 0x40 + i * 128, Encoding.ASCII.GetBytes(mine[i]));
            }
        }
        return bmd;
    }

    /// <summary>A message context in the registry's slot, holding the BMD at +8.</summary>
    internal static void Context(int slot, nint bmd)
    {
        var context = Game.Alloc(64);
        Game.Write(context + 8, bmd);
        Game.Write(Game.Image + 0x2952E78 + slot * 64, context);
    }

    /// <summary>The field task: its static node and id, the zone at +0x1F0, control at +0x1E0.</summary>
    internal static nint Field(int major, int minor, int div = 0, bool control = false)
    {
        nint node = Game.Alloc(0x100), work = Game.Alloc(0x3000);
        Game.Write(node + 0xB8, (nint)1);
        Game.Write(node + 72, work);
        Game.Write(work + 0x1F0, (ushort)major);
        Game.Write(work + 0x1F2, (ushort)minor);
        Game.Write(work + 0x1FA, (ushort)div);
        Game.Write(work + 0x1E0, control ? 1L : 0L);
        Game.Write(Game.Image + 0x2900BF0, (nint)1);
        Game.Write(Game.Image + 0x2900BF8, node);
        return work;
    }

    /// <summary>The frame's laid models: a chain from the bucket head, each node with its header
    /// (kind 13), Anim at +0xA8, next at +0x2C8 and its first node's place at nodes + 0x50.</summary>
    internal static nint[] Laid(params (int ResId, int Major, int Minor, int Anim, Vector3 At)[] models)
    {
        var nodes = new nint[models.Length];
        nint next = 0;
        for (var i = models.Length - 1; i >= 0; i--)
        {
            var (res, major, minor, anim, at) = models[i];
            nint node = nodes[i] = Game.Alloc(0x310), place = Game.Alloc(0x130);
            Game.Write(node, 13UL << 58 | (ulong)res << 36 | (ulong)major << 20 | (ulong)minor);
            Game.Write(node + 0xA8, anim);
            Game.Write(node + 0x2C8, next);
            Game.Write(node + 0x308, place);
            Game.Write(place + 0x50, at);
            next = node;
        }
        Game.Write(Game.Image + 0x29048C0 + 104, next);
        return nodes;
    }

    /// <summary>The calendar: day and slot behind the pointer at 0x14286C188.</summary>
    internal static void Calendar(int day, int slot)
    {
        var c = Game.Alloc(16);
        Game.Write(c, (ushort)day);
        Game.Write(c + 2, (byte)slot);
        Game.Write(unchecked((nint)0x14286C188), c);
    }
}
