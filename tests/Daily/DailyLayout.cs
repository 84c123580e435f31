using System.Numerics;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Daily;

/// <summary>
/// The game state the daily-life and camp readers name, laid out in the blank game image as the
/// mod's own readers walk it (Field, LayoutModels, the calendar).
/// </summary>
internal static unsafe class DailyLayout
{
    internal static void Hears(string text) => Assert.True(Game.Said(text) != null, "not said: " + text);

    /// <summary>The field task: its static node and id, the zone at +0x1F0, control at +0x1E0.</summary>
    internal static nint Field(int major, int minor, bool control = false)
    {
        nint node = Game.Alloc(0x100), work = Game.Alloc(0x3000);
        Game.Write(node + 0xB8, (nint)1);
        Game.Write(node + 72, work);
        Game.Write(work + 0x1F0, (ushort)major);
        Game.Write(work + 0x1F2, (ushort)minor);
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
