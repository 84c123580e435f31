using System.Buffers.Binary;
using System.Numerics;
using ModHost;
using p5r.accessibility.Tests.Support;
using Xunit;
using Xunit.Abstractions;

namespace p5r.accessibility.Tests.Navigation;

public class NavigationJobsTests(ITestOutputHelper o) : IDisposable
{
    private static readonly string Mod = Directory.CreateTempSubdirectory("navjobs").FullName;

    public void Dispose()
    {
        BlankFlow.Ready = false;
        BlankFlow.Answers.Clear();
        Game.Reset();
    }

    private static void Mesh(int major, int minor, params (Vector3 A, Vector3 B, Vector3 C, Vector3 D)[] quads)
    {
        Directory.CreateDirectory(Path.Combine(Mod, "navmesh"));
        var bytes = new byte[quads.Length * 72];
        var at = 0;
        foreach (var (a, b, c, d) in quads)
            foreach (var v in new[] { a, b, c, a, c, d })
                foreach (var f in new[] { v.X, v.Y, v.Z }) { BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(at), f); at += 4; }
        File.WriteAllBytes(Path.Combine(Mod, "navmesh", $"F{major:D3}_{minor:D3}.tri"), bytes);
    }

    /// <summary>The field task (its static node, id and work), the zone, the control bit, and the
    /// player's slot and model at a spot facing north; the flow answers the same.</summary>
    private static nint Field(int major, int minor, Vector3 at, int handle = 7)
    {
        _ = ModStart.Loader;
        Utils.ModDir = Mod;
        nint node = Game.Alloc(0x100), work = Game.Alloc(0x10000), slot = Game.Alloc(0x400), model = Game.Alloc(0x100);
        Game.Write(node + 0xb8, 1L);
        Game.Write(node + 72, work);
        Game.Write<ushort>(work + 0x1f0, (ushort)major);
        Game.Write<ushort>(work + 0x1f2, (ushort)minor);
        Game.Write(work + 0x1e0, 1UL);
        Game.Write(work + 0x2a30, at);
        Game.Write(work + 0x2a40 + 12, 1f);
        Game.Write(work + 0x2a8, slot);
        Game.Write(slot, 3UL << 58);
        Game.Write(slot + 8, handle);
        Game.Write(slot + 736, model);
        Game.Write(model + 0xa0, at);
        BlankFlow.Answers["FLD_GET_MAJOR"] = major;
        BlankFlow.Answers["FLD_GET_MINOR"] = minor;
        BlankFlow.Answers["FLD_PC_GET_RESHND"] = handle;
        BlankFlow.Answers["FLD_MODEL_GET_X_TRANSLATE"] = at.X;
        BlankFlow.Answers["FLD_MODEL_GET_Y_TRANSLATE"] = at.Y;
        BlankFlow.Answers["FLD_MODEL_GET_Z_TRANSLATE"] = at.Z;
        BlankFlow.Ready = true;
        Game.Write(Game.Image + 0x2900BF0, 1L);
        Game.Write(Game.Image + 0x2900BF8, node);
        return work;
    }

    [Fact]
    public void Scratch()
    {
        File.WriteAllLines(Path.Combine(Mod, "navmesh", "warp_rows.txt"), [
            "F005_001_00 3 Gate 400 0 1400 * 400 0 1400",
            "F005_001_00 4 Shrine 1400 0 200 * 1400 0 200"]);
        Mesh(5, 1, (new(0, 0, 0), new(1800, 0, 0), new(1800, 0, 1800), new(0, 0, 1800)));
        ModStart.Spoken();
        Field(5, 1, new(400, 0, 400));
        foreach (var k in new[] { "=", "]", "]", "[", "Shift+]", "\\", ",", "U", "-" })
        {
            Keyboard.Press(k);
            Thread.Sleep(1500);
            o.WriteLine($"--- {k}: " + string.Join(" | ", ModStart.Spoken()));
        }
        foreach (var l in ModStart.Log.Where(l => l.Contains("Nav") || l.Contains("ERROR") || l.Contains("Flow"))) o.WriteLine(l);
    }
}
