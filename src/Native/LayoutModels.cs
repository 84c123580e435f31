using System.Numerics;

namespace p5r.accessibility.Native;

/// <summary>The models the CURRENT frame laid — each a layout-kind node in the bucket chain, carrying the
/// resource id, the model's Major and Minor, and its live Anim.</summary>
internal static unsafe class LayoutModels
{
    internal const ulong IdMask = 0x3FFF;
    private const int Buckets = 0x29048C0, OffNext = 0x2C8, OffAnim = 0xA8, OffNodes = 0x308;
    private const int NodePlace = 0x50, NodeStride = 0x130, LayoutKind = 13, MaxChain = 400;
    private const int NodeX = 0x20;                 // a node's layout X axis
    private const int OffCollision = 0x4A8;         // a model's built collision — zero until the frame builds it

    internal readonly record struct Laid(int ResId, int Major, int Minor, int Anim, nint At);

    /// <summary>The node's facing in degrees from its layout X axis (atan2 of Z over X), with its place triple.
    /// False when the nodes can't be read or the axis is too short to give a direction.</summary>
    internal static bool TryReadFacing(nint model, int node, out float yawDeg, out Vector3 place)
    {
        yawDeg = 0f;
        place = default;
        nint nodes = 0;
        if (!Utils.TryReadRaw(model + OffNodes, &nodes, 8) || nodes < 0x10000) return false;
        Vector3 x = default, center = default;
        if (!Utils.TryReadRaw(nodes + node * NodeStride + NodeX, &x, 12)
            || !Utils.TryReadRaw(nodes + node * NodeStride + NodePlace, &center, 12)) return false;
        // The 0.25 bound rejects an XZ length below 0.5. For example, x = (0.3, _, 0.3) gives 0.18
        // and is rejected.
        if (float.IsNaN(x.X) || float.IsNaN(x.Z) || x.X * x.X + x.Z * x.Z < 0.25f) return false; // flat: atan2(0,0)
                                                    // would read a turn nothing took
        float degrees = MathF.Atan2(x.Z, x.X) * 180f / MathF.PI;
        yawDeg = degrees;
        place = center;
        return true;
    }

    /// <summary>Whether the frame built this model's own collision. Null when the field can't be read.</summary>
    internal static bool? CollisionBuilt(nint model)
    {
        nint collision = 0;
        if (!Utils.TryReadRaw(model + OffCollision, &collision, 8)) return null;
        // The unsigned cast makes any nonzero pointer, high bit set or not, count as built.
        return (nuint)collision > 0;
    }

    /// <summary>Reads the place triple of the model's first nodes into the array; returns how many were read.</summary>
    internal static int ReadNodes(nint model, Vector3[] into)
    {
        nint nodes = 0;
        if (!Utils.TryReadRaw(model + OffNodes, &nodes, 8) || nodes < 0x10000) return 0;
        for (int n = 0; n < into.Length; n++)
        {
            Vector3 p = default;
            // The walk stops at the first failed read. Earlier entries stay filled, and later ones
            // are left untouched.
            if (!Utils.TryReadRaw(nodes + NodePlace + n * NodeStride, &p, 12)) return n;
            else into[n] = p;
        }
        return into.Length;
    }

    /// <summary>The laid models in chain order, walking next-links from the bucket head for at most
    /// <see cref="MaxChain"/> hops. False when the chain can't be read.</summary>
    internal static bool TryGet(List<Laid> into)
    {
        // Because the list is cleared first, a false return can leave the models gathered before
        // the failed read.
        into.Clear();
        nint node = 0;
        if (!Utils.TryReadRaw(Utils.BaseAddress + Buckets + 104, &node, 8)) return false;
        // MaxChain bounds a cyclic chain. Hitting the limit still returns true with what was
        // gathered.
        for (int hops = 0; node != 0 && hops < MaxChain; hops++)
        {
            ulong header = 0;
            int anim = -1;
            nint next = 0;
            if (!Utils.TryReadRaw(node, &header, 8) || !Utils.TryReadRaw(node + OffNext, &next, 8)) return false;
            // A node of another kind, or one with an unreadable Anim, is skipped, but the walk
            // goes on through its next-link.
            if ((int)(header >> 58) != LayoutKind || !Utils.TryReadRaw(node + OffAnim, &anim, 4)) { node = next; continue; }
            // Header layout: kind in bits 58 and up, resource id in bits 36 to 49, Major in bits
            // 20 to 31, Minor in bits 0 to 15.
            into.Add(new Laid((int)((header >> 36) & IdMask), (int)((header >> 20) & 0xFFF), (int)(header & 0xFFFF), anim, node));
            node = next;
        }
        return true;
    }
}
