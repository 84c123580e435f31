using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Native;
using Xunit;

namespace p5r.accessibility.Tests.Navigation;

/// <summary>The field's targets and tables read from a made set of extracted files and navmesh
/// tables, and the live hit records they are matched against.</summary>
public class FieldTargetsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("targets").FullName;
    private readonly string _dataRoot = Utils.Config.ExtractedDataRoot;

    public FieldTargetsTests() => Utils.Config.ExtractedDataRoot = _root;

    public void Dispose()
    {
        Utils.Config.ExtractedDataRoot = _dataRoot;
        Directory.Delete(_root, true);
    }

    /// <summary>A block of an .FBN or .HTB: type, size with the header, record count, records from +32.</summary>
    private static byte[] Block(int type, params byte[][] records)
    {
        var b = new byte[32 + records.Sum(r => r.Length)];
        BinaryPrimitives.WriteInt32BigEndian(b, type);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(8), b.Length);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(16), records.Length);
        var at = 32;
        foreach (var r in records) { r.CopyTo(b, at); at += r.Length; }
        return b;
    }

    /// <summary>A 60-byte hit row: little-endian flags, the prompt at 25, the check name at 0x1A,
    /// the subtype at 30 and the text at 0x20.</summary>
    private static byte[] HitRow(int prompt = 0, int sub = 0, int name = 0, int text = 0, params uint[] flags)
    {
        var r = new byte[60];
        for (var i = 0; i < flags.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(i * 4), flags[i]);
        r[25] = (byte)prompt;
        r[30] = (byte)sub;
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(0x1A), (ushort)name);
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(0x20), (ushort)text);
        return r;
    }

    private string Write(string relative, byte[] data)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void LootSpotsArePlacedFromTheFieldDataAndNamedFromTheNameTable()
    {
        // The loot row's taken flag (slot 3) maps through the .OBL to object 7, which the .FBN places.
        Write("BASE/FIELD/OBJECT_HIT/F150_001.HTB",
            Block(5, HitRow(1, 6, 1, 0, 0, 0, 0, 0x1234), HitRow(2, 6, 1, 0, 0, 0, 0, 0x1234)));
        var obl = new byte[0x50 + 12];
        BinaryPrimitives.WriteInt32BigEndian(obl.AsSpan(0x48), 1);
        BinaryPrimitives.WriteUInt16BigEndian(obl.AsSpan(0x50), 7);
        BinaryPrimitives.WriteUInt32BigEndian(obl.AsSpan(0x54), 0x1234);
        Write("BASE/FIELD/OBJECT/F150_001.OBL", obl);
        var placed = new byte[44];
        BinaryPrimitives.WriteSingleBigEndian(placed.AsSpan(8), 100f);
        BinaryPrimitives.WriteSingleBigEndian(placed.AsSpan(12), 5f);
        BinaryPrimitives.WriteSingleBigEndian(placed.AsSpan(16), -200f);
        BinaryPrimitives.WriteUInt16BigEndian(placed.AsSpan(40), 7);
        Write("BASE/FIELD/DATA/F150_001_00.FBN", [.. Block(9, new byte[40]), .. Block(18, placed)]);
        // One entry of two 16-byte rows: index 0 is no name, index 1 the crate.
        var ftd = new byte[48 + 32];
        BinaryPrimitives.WriteInt32BigEndian(ftd.AsSpan(12), 1);
        BinaryPrimitives.WriteInt32BigEndian(ftd.AsSpan(16), 32);
        BinaryPrimitives.WriteInt32BigEndian(ftd.AsSpan(36), 32);
        BinaryPrimitives.WriteInt32BigEndian(ftd.AsSpan(40), 2);
        Encoding.ASCII.GetBytes("NULL").CopyTo(ftd, 48);
        Encoding.ASCII.GetBytes("Crate").CopyTo(ftd, 64);
        Write("EN/FIELD/FTD/FLDDNGCHECKNAME.FTD", ftd);

        var spot = Assert.Single(LootSpots.For(150, 1, 0));
        Assert.Equal(("Crate", 100f, 5f, -200f, 7), (spot.Name, spot.X, spot.Y, spot.Z, spot.ObjectId));
    }

    [Fact]
    public void WarpRowsBecomeTargetsWithTheirHitRowsAndFogTriggersAreFound()
    {
        var mod = Directory.CreateTempSubdirectory("mod").FullName;
        var modDir = Utils.ModDir;
        Utils.ModDir = mod;
        Directory.CreateDirectory(Path.Combine(mod, "navmesh"));
        File.WriteAllLines(Path.Combine(mod, "navmesh", "warp_rows.txt"),
        [
            "# a comment",
            "F120_002_00 3 Gate 10.0 0.0 20.0 * 30.0 0.0 40.0",
            "F120_002_00 4 Ledge 1.0 2.0 3.0 * 0 0 0",
            "F120_003_00 3 Elsewhere 1 2 3 * 0 0 0",
        ]);
        File.WriteAllLines(Path.Combine(mod, "navmesh", "dead_triggers.txt"), ["F120_002_00 4"]);
        File.WriteAllLines(Path.Combine(mod, "navmesh", "digit_rows.txt"), ["F120_002_00 3 B 1 100 0 55"]);
        Write("BASE/FIELD/HIT/F120_002.HTB", Block(5,
            HitRow(),
            HitRow(0, 14, 0, 0, 0, 0, 0, 0xABC),
            HitRow(0, 14, 0, 0, 0, 0, 0, 0xDEF),
            HitRow(2, 0, 0, 77, 0x10, 0, 0, 0x20),
            HitRow(0, 14, 0, 0, 0, 0, 0, 0xABC)));
        try
        {
            // The other field's row and the dead trigger's row are left out.
            var t = Assert.Single(FieldTargets.Load(120, 2, 0));
            Assert.Equal(("Gate", 3, true, 10f, 20f), (t.Name, t.Index, t.FieldHit, t.X, t.Z));
            Assert.Equal(new Vector3(30f, 0f, 40f), t.Warp.Cases[0].Land);
            Assert.Equal(new uint[] { 0x10, 0, 0, 0x20, 0, 0 }, t.Flags);
            Assert.Equal((2, 77, 0), (t.PromptType, t.TextId, t.DigitRow));

            // Subtype 14 with the flag in slot 3; row 4 is a dead trigger.
            Assert.Equal([1], FieldTargets.FogTriggers("F120_002_00", 0xABC));
        }
        finally { Utils.ModDir = modDir; Directory.Delete(mod, true); }
    }

    [Fact]
    public void ABlockIsReadNoFurtherThanItsOwnEndAndABrokenBlockEndsTheWalk()
    {
        var one = Block(18, new byte[44]);
        var short_ = Block(18, new byte[44]);
        // It claims three records but has room for one.
        BinaryPrimitives.WriteInt32BigEndian(short_.AsSpan(16), 3);
        var broken = Block(18, new byte[44]);
        // Its size runs past the file, so it and all after it are not read.
        BinaryPrimitives.WriteInt32BigEndian(broken.AsSpan(8), broken.Length + 1);

        Assert.Equal(2, FieldTargets.List([.. one, .. short_, .. broken], 18, 44).Count);
    }

    [Fact]
    public unsafe void LiveHitRecordsCarryTheirRowsAndOnlyALiveRecordHasAZone()
    {
        // The field task's node and work, its map tagged 0x0B, and the field list (slot 660)
        // with its rows (slot 661): record 0 is live, record 1 is not.
        var node = (byte*)NativeMemory.AllocZeroed(0x100);
        var work = (byte*)NativeMemory.AllocZeroed(0x400);
        var map = (byte*)NativeMemory.AllocZeroed(0x7800);
        var list = (byte*)NativeMemory.AllocZeroed(16 + 2 * 144);
        var rows = (byte*)NativeMemory.AllocZeroed(16 + 2 * 60);
        var image = (byte*)Utils.BaseAddress;
        try
        {
            *(long*)(node + 0xb8) = 1;
            *(nint*)(node + 72) = (nint)work;
            *(nint*)(image + 0x2900BF8) = (nint)node;
            *(long*)(image + 0x2900BF0) = 1;
            *(nint*)(work + 0x2A0) = (nint)map;
            *(ulong*)map = 0x0BUL << 58;
            *(nint*)(map + 660 * 8) = (nint)list;
            *(nint*)(map + 661 * 8) = (nint)rows;
            *(uint*)list = 2;
            var rec = list + 16;
            rec[0] = 1;
            rec[5] = PromptZone.Circle;
            *(float*)(rec + 16) = 100f;
            *(float*)(rec + 20) = 5f;
            *(float*)(rec + 24) = -50f;
            *(float*)(rec + 48) = 80f;
            HitRow(2, 14, 0, 49, 0x111, 0, 0, 0x222).CopyTo(new Span<byte>(rows + 16, 60));

            var hit = Assert.Single(HitRecords.Read());
            Assert.Equal((2, 14, 49, 0x222u, 5f), (hit.Prompt, hit.Sub, hit.TextId, hit.Flags[3], hit.Y));
            Assert.Equal(new Vector3(100f, 5f, -50f), hit.At);
            Assert.True(HitRecords.TryLive(0, out var zone, out var height));
            Assert.Equal((PromptZone.Circle, 80f, 5f), (zone.Shape, zone.Radius, height));
            Assert.True(zone.Contains(150f, -50f));
            Assert.False(HitRecords.TryLive(1, out _, out _));
        }
        finally
        {
            *(nint*)(image + 0x2900BF8) = 0;
            *(long*)(image + 0x2900BF0) = 0;
            foreach (var p in new void*[] { node, work, map, list, rows }) NativeMemory.Free(p);
        }
    }
}
