using System.Numerics;

namespace p5r.accessibility.Components.Navigation;
/// <summary>
/// Lets doors with multiple open poses be silent if the open door immediately next to the place
/// is definitely in the RIGHT direction. Reduces noise substantially in combat arenas. It is
/// impossible to be sure on this, so I set a narrow radius. Tune the values to get the desired
/// silence if needed to.
/// </summary>
internal static class DoorMatch
{
    internal readonly record struct LiveDoor(int Id, float X, float Z, int State);

    internal const float PlaceCm = 300f;
    /// <summary>
    /// Real doorway collision is skinnier than the model's bounding box — at 100 cm the far end
    /// of an open boulevard door read as blocked by its own frame.
    /// </summary>
    internal const float BodyClearCm = 45f;

    /// <summary>
    /// The open pose a static door is definitely standing in, or <c>null</c> if the answer isn't
    /// safe: no instance or <i>several</i> instances claim the place (a pair sharing one name;
    /// whichever one we named may not be the one he walks through), or its pose isn't an open one.
    /// </summary>
    internal static int? OpenPose(int id, float midX, float midZ, IReadOnlyCollection<int> openPoses, IReadOnlyList<LiveDoor> live)
    {
        // state stays -1 when nothing matches. Every match is counted, so two live instances
        // claiming the same place give null rather than whichever came last.
        int claims = 0, state = -1;

        foreach (LiveDoor d in live)
        {
            if (Same(id, midX, midZ, d))
            {
                claims++;
                state = d.State;
            }
        }

        // Example: one claim in state 2, with 2 among openPoses, returns 2. Two claims, or one
        // claim in a pose not listed, return null.
        return claims == 1 && state >= 0 && openPoses.Contains(state) ? state : null;
    }
    
    /// <summary>Same door: the ID (bank-folded, as <see cref="DoorPosture.Key"/> is) and within <c>300 cm</c> of the recorded place.</summary>
    internal static bool Same(int id, float midX, float midZ, LiveDoor l)
    {
        // A live ID matches the recorded one as is, or folded by 1600. A recorded 1605 accepts
        // live ID 5, but a recorded 5 does not accept live 1605.
        if (l.Id != id && l.Id != id % 1600)
        {
            return false;
        }

        float dx = l.X - midX, dz = l.Z - midZ;
        // Squared distances avoid a square root. The test is strict, so a door exactly 300 cm away
        // is not the same place.
        return dx * dx + dz * dz < PlaceCm * PlaceCm;
    }

    /// <summary>
    /// The mesh's walls as 2-D segments at the door's feet. The model's bounding box is not the
    /// shape he walks through. <paramref name="tris"/> are world-space corners; only triangles
    /// reaching between 20 cm and 180 cm above <paramref name="floorY"/> count, and boxes
    /// without triangles give an empty list.
    /// </summary>
    internal static List<(float, float, float, float)> BodySegments(IReadOnlyList<Vector3> tris, float floorY)
    {
        List<(float, float, float, float)> segs = [];

        // Corners come in threes. One or two leftover corners at the end are ignored.
        for (int i = 0; i + 2 < tris.Count; i += 3)
        {
            Vector3 a = tris[i], b = tris[i + 1], c = tris[i + 2];
            // A triangle is dropped only if it lies wholly below floorY + 20 or wholly above
            // floorY + 180. One that merely overlaps the band is kept.
            if (MathF.Max(a.Y, MathF.Max(b.Y, c.Y)) < floorY + 20f || MathF.Min(a.Y, MathF.Min(b.Y, c.Y)) > floorY + 180f)
            {
                continue;
            }

            segs.Add((a.X, a.Z, b.X, b.Z));
            segs.Add((b.X, b.Z, c.X, c.Z));
            segs.Add((c.X, c.Z, a.X, a.Z));
        }

        return segs;
    }

    /// <summary>Whether any wall segment lies closer than <paramref name="cm"/> to (x, z).</summary>
    internal static bool TooClose(IReadOnlyList<(float, float, float, float)> segs, float x, float z, float cm)
    {
        float d2 = cm * cm;
        foreach ((float ax, float az, float bx, float bz) in segs)
        {
            float dx = bx - ax, dz = bz - az, len2 = dx * dx + dz * dz;
            // A zero-length segment is measured to its start point. Clamping t makes segment ends
            // act as points rather than extending the line.
            float t = len2 < 1e-6f ? 0 : Math.Clamp(((x - ax) * dx + (z - az) * dz) / len2, 0, 1);
            float ex = ax + t * dx - x, ez = az + t * dz - z;

            if (ex * ex + ez * ez < d2)
            {
                return true;
            }
        }

        return false;
    }
}
