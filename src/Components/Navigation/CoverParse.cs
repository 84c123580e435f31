/*
 * Reads a byte buffer as a chain of big-endian chunks. Each chunk starts with a 16-byte header
 * holding its type, its total length and a count. From chunks of type 0x0A, it collects 0x94-byte
 * records as hiding spots. Each record gives a kind, two points and a facing. A zero second point
 * marks a point spot, whose ends and standing place are both the first point. Otherwise the spot
 * stands at the midpoint. ByDoor lets callers drop point spots lying within 250 cm across and 200
 * cm in height of a door.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

internal static class CoverParse
{
    /// <summary>How close a point hiding spot has to be to a door to count as beside it.</summary>
    private const float DoorSideCm = 250f;

    internal readonly record struct Cover(int Index, int Kind, Vector3 A, Vector3 B, Vector3 Facing,
        Vector3 Stand, bool Point);

    /// <summary>Whether a point spot sits beside one of the doors.</summary>
    internal static bool ByDoor(Cover c, IEnumerable<Vector3> doors) =>
        c.Point && doors.Any(d => MathF.Abs(d.Y - c.A.Y) < 200
                               && (d.X - c.A.X) * (d.X - c.A.X) + (d.Z - c.A.Z) * (d.Z - c.A.Z) < DoorSideCm * DoorSideCm);
    private const int Block = 0x0A;
    private const int Entry = 0x94;

    internal static List<Cover> Parse(byte[] fbn)
    {
        var result = new List<Cover>();
        int i = 0;
        while (i + 0x10 <= fbn.Length)
        {
            uint type = BinaryPrimitives.ReadUInt32BigEndian(fbn.AsSpan(i));
            uint length = BinaryPrimitives.ReadUInt32BigEndian(fbn.AsSpan(i + 8));
            uint count = BinaryPrimitives.ReadUInt32BigEndian(fbn.AsSpan(i + 12));
            // A length below the header size would never advance i, and one past the end cannot be
            // read, so parsing stops at either.
            if (length < 0x10 || i + length > fbn.Length) break;

            if (type == Block && count != 0 && length >= 0x20)
            {
                var data = fbn.AsSpan(i + 0x10, (int)length - 0x10);
                int n = BinaryPrimitives.ReadInt32BigEndian(data);
                // The entry count is the first int of the chunk body. Records begin 0x10 bytes
                // into the body, and the loop stops early if a record would run past the chunk.
                for (int e = 0; e < n && 0x10 + (e + 1) * Entry <= data.Length; e++)
                {
                    var rec = data.Slice(0x10 + e * Entry, Entry);
                    var a = V(rec, 0x08);
                    var b = V(rec, 0x14);
                    // This is an exact comparison, so only a second point stored as all zeros
                    // makes a point spot.
                    bool point = b == Vector3.Zero;
                    result.Add(new Cover(
                        e,
                        (int)BinaryPrimitives.ReadUInt32BigEndian(rec),
                        a,
                        point ? a : b,
                        V(rec, 0x20),
                        point ? a : (a + b) / 2,
                        point));
                }
            }
            // The length includes the 16-byte header, so this jumps to the next chunk header.
            i += (int)length;
        }
        return result;
    }

    private static Vector3 V(ReadOnlySpan<byte> e, int at) => new(
        BinaryPrimitives.ReadSingleBigEndian(e[at..]),
        BinaryPrimitives.ReadSingleBigEndian(e[(at + 4)..]),
        BinaryPrimitives.ReadSingleBigEndian(e[(at + 8)..]));
}
