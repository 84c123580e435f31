/*
 * Declares the records that hold each map's places, keyed by major, minor and division numbers,
 * and each map's route edges, for use by the rest of the navigator.
 */
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator
{
    private sealed partial record Entry;

    /// <summary>
    /// One map's places.
    /// </summary>
    internal sealed record PlaceSet(int Major, int Minor, int Div, Place[] Spots, bool Complete = true);

    /// <summary>
    /// A place needs only a name, an exit flag and X, Y, Z coordinates; the other fields default to
    /// false, zero, minus one for Thing, or null for Pair.
    /// </summary>
    internal readonly record struct Place(string Name, bool IsExit, float X, float Y, float Z, bool IsDoor = false,
        float NX = 0f, float NZ = 0f, bool IsAction = false, bool IsNpc = false, int Thing = -1, Vector3? Pair = null);

    /// <summary>
    /// One map's spot edges.
    /// </summary>
    internal sealed partial record EdgeSet(int Major, int Minor, List<RoutePlanner.Edge> Edges);
}
