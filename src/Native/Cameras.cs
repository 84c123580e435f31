/*
 * Finds the camera rows of the map bound to the current field and turns each one into a Camera
 * with its floor spot, height, radius, kind and play state. Read follows a pointer chain from the
 * field work to the map, then to its row list. It keeps only rows of the camera kind whose model
 * passes a layout check and has a usable facing vector. Square, Box and Nearest each turn a Camera
 * into a shape for the navigation components, so they only make sense on Read's results.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static p5r.accessibility.Components.Navigation.BeamLine;
using static p5r.accessibility.Components.Navigation.MovingLine;

namespace p5r.accessibility.Native;

/// <summary>The cameras on the current field's map: the rows of camera kind in its table,
/// nothing when no map is bound.</summary>
internal static class Cameras
{
    internal enum Kind { Plain, Blink, Trap }

    private const int OffMap = 0x2A0, KindMap = 11, ListSlot = 0x2D9, Header = 16;
    private const int RowSize = 80, RowStride = 0xD0, MaxRows = 64;
    private const int OffPos = 16, OffKind = 48, OffRadius = 49, OffDistance = 50, OffMinor = 54;
    private const int OffDrop = 60, OffModel = 72;
    private const int KindCamera = 2;
    private const int LayoutKind = 13;

    private const int OffNode = 0x300, OffFacing = 64;
    private const float Decimetre = 10f;
    internal const float FloorCm = 200f;
    internal const int Key = 2000;
    private const int StoryCount = 147, LessonValue = 35250;

    internal static unsafe List<Camera> Read()
    {
        List<Camera> found = [];
        nint work = Field.Work();
        nint map = 0, list = 0;
        ulong header = 0;
        uint count = 0;
        // Each link in the chain must read and be non-zero, and the map's tag (the top six bits of
        // its first word) must equal KindMap; any failure returns the empty list.
        if (work == 0 || !Utils.TryReadRaw(work + OffMap, &map, 8) || map == 0
            || !Utils.TryReadRaw(map, &header, 8) || (int)(header >> 58) != KindMap
            || !Utils.TryReadRaw(map + ListSlot * 8, &list, 8) || list == 0
            || !Utils.TryReadRaw(list, &count, 4))
        {
            return found;
        }
        Span<byte> row = stackalloc byte[RowSize];
        // The row count comes from memory, so it is capped at MaxRows and never walks past 64
        // rows.
        for (int i = 0; i < Math.Min(count, MaxRows); i++)
        {
            // A failed row read ends the scan and returns the cameras gathered so far, while a row
            // that is rejected below is only skipped.
            if (!Utils.TryReadRaw(list + Header + i * RowStride, Unsafe.AsPointer(ref row[0]), RowSize))
                return found;
            if (row[OffKind] != KindCamera) continue;
            nint model = *(nint*)Unsafe.AsPointer(ref row[OffModel]);
            nint reflected = 0; ulong frame = 0;
            Vector3 forward;
            // The model's tag must equal LayoutKind, and the facing must be non-zero and finite so
            // that Normalize below never divides by almost nothing.
            if (model == 0 || !Utils.TryReadRaw(model, &frame, 8) || (int)(frame >> 58) != LayoutKind
                || !DoorModels.TryPlaying(model, out int playing)
                || !Utils.TryReadRaw(model + OffNode, &reflected, 8) || reflected == 0
                || !Utils.TryReadRaw(reflected + OffFacing, &forward, 12)
                || forward.LengthSquared() < 1e-6f || !float.IsFinite(forward.X)) continue;
            forward = Vector3.Normalize(forward);
            Vector3 local = MemoryMarshal.Read<Vector3>(row[OffPos..]);
            // Distance, radius and drop are stored in tenths, so a raw distance of 30 becomes 300
            // along the facing.
            float distance = BitConverter.ToUInt16(row[OffDistance..]) * Decimetre;
            float radius = row[OffRadius] * Decimetre;
            float drop = BitConverter.ToInt32(row[OffDrop..]) * Decimetre;
            Vector3 spot = local + forward * distance;
            // The spot is the X and Z of the pushed point, and the height is its Y less the drop.
            found.Add(new(i, new(spot.X, spot.Z), spot.Y - drop, radius,
                KindOf(BitConverter.ToUInt16(row[OffMinor..])), playing));
        }
        return found;
    }

    internal static Kind KindOf(int modelMinor) => modelMinor switch
    {
        105 or 106 => Kind.Blink,
        112 => Kind.Trap,
        _ => Kind.Plain,
    };

    internal readonly record struct Camera(int Row, Vector2 Spot, float Y, float Radius,
                                           Kind Kind, int State)
    {
        internal bool On => State == 1;
        /// <summary>
        /// State is the value DoorModels.TryPlaying gave: On holds only for 1, and Live holds for 0
        /// or 1.
        /// </summary>
        internal bool Live => State is 0 or 1;
    }

    internal static bool Shown => GameFlags.Count(StoryCount) is { } n && n >= LessonValue;

    internal static Beam Square(Camera c) => new(
        c.Spot + new Vector2(-c.Radius, -c.Radius), c.Spot + new Vector2(c.Radius, -c.Radius),
        c.Spot + new Vector2(-c.Radius, c.Radius), c.Spot + new Vector2(c.Radius, c.Radius),
        c.Y, 3);

    /// <summary>
    /// The id is Key plus the row, so row 3 gets 2003; the box spans from 20 below Y to FloorCm
    /// above it.
    /// </summary>
    internal static Box Box(Camera c) => new(Key + c.Row,
        c.Spot.X - c.Radius, c.Spot.X + c.Radius,
        c.Y - 20f, c.Y + Cameras.FloorCm,
        c.Spot.Y - c.Radius, c.Spot.Y + c.Radius);

    internal static Vector2 Nearest(Camera c, Vector2 p)
    {
        Vector2 d = p - c.Spot;
        float length = d.Length();
        // Points inside the radius are returned as they are, and others are pulled onto the
        // circle: with spot (0,0), radius 100 and p (300,400), the length is 500 and the result is
        // (60,80).
        return length <= c.Radius ? p : c.Spot + d / length * c.Radius;
    }
}
