using System.Numerics;
using p5r.accessibility.Components;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The walkmesh atlas as a graph the player can walk: nodes are in-range cells per floor plus one
/// per rung, edges are cell adjacency and paired rungs. Dijkstra picks the least rung-crossing
/// route. Connectivity is derived, never tagged, so it holds wherever the mesh connects;
/// entities show as crossable blockers and a stair landing stands at its base.
/// </summary>
internal sealed partial class WalkMap
{
    /// <summary>One detected animated entity: its resource id, its model id, and per state the
    /// distinct coordinates the entity holds.</summary>
    internal sealed partial record Moving;

    /// <summary>One animation-binding scheme: which anim id each entity plays, keyed by its model
    /// and a persistent Key, with optional spins and doors per entity.</summary>
    internal sealed record PoseSet(int Major, int Minor,
        IReadOnlyDictionary<int, int> AnimByRes, string Key,
        IReadOnlyDictionary<int, Spin> Spins = null,
        IReadOnlyDictionary<int, int> Doors = null);

    internal readonly record struct Spin(float TurnDeg, Vector3 From, Vector3 To);

    internal sealed class Room
    {
        public int Id;
        public readonly List<Node> Cells = new();
        public Vector3 Centre;
        public float AreaM2;
        public float FloorY;
        /// <summary>
        /// A room counts as a single level until something sets more.
        /// </summary>
        public int Levels = 1;
        public float LengthM, WidthM, LongAxisDeg;
        public float Fill, RadiusSpread;
        public (float X0, float Z0, float X1, float Z1) Bounds;
        public float PeakCm;
        public bool Narrow, Corridor;
        /// <summary>
        /// Starts as an empty array rather than null, so a room without notches can be iterated
        /// without a check.
        /// </summary>
        public RoomRules.Notch[] Notches = Array.Empty<RoomRules.Notch>();
        public bool Passage, Describable = true;
        public readonly List<Opening> Openings = new();
        public Vector3[] Points = Array.Empty<Vector3>();
    }

    /// <summary>A named connection on a room's wall: where it reaches the floor, how wide it is, what
    /// the other side leads to, and how big that side is.</summary>
    internal sealed class Opening
    {
        public Vector3 At;
        public float WidthM;
        public float PassageM2;
        /// <summary>
        /// Left null until a passage flood assigns it, unlike the collections beside it, so readers
        /// must check for null before use.
        /// </summary>
        internal List<int> PassageNodes;   // representative nodes for the passage flood
        public readonly List<int> LeadsTo = new();          // one id per distinct adjoining region
        /// <summary>
        /// -1 means no room lies across this opening; check for it before looking up a room.
        /// </summary>
        public int ToRoom = -1;
        public int Passage = -1;                             // when the wall opens straight into a carved passage
        internal int Contact = -1;         // a node across the wall, for describing a named door
        public float RiseCm;
    }

    internal sealed class RoomMap
    {
        public readonly Dictionary<Node, int> RoomOf = new();
        public readonly List<Room> Rooms = new();
        /// <summary>
        /// Not readonly, unlike the maps beside it, so the whole set can be swapped out after
        /// construction.
        /// </summary>
        public HashSet<Node> Space = new();
        /// <summary>Interior that reads as neither open space nor a room: thin strokes, sills, crowded
        /// furnishing. Carved out between them into passages the way the street carves behind houses.</summary>
        public readonly List<Room> Passages = new();
        public readonly Dictionary<Node, int> PassageOf = new();
        /// <summary>The doors the rooms were cut at, so a map is kept per set of doors.</summary>
        public string DoorKey = "";
    }

    internal sealed class Region
    {
        public int Id;
        public RegionKind Kind;
        public readonly List<Node> Cells = new();
        public Vector3 Centre;
        public float AreaM2;
        public float LengthM, WidthM;
        public bool DeadEnd;
        public readonly List<int> Neighbours = new();
        /// <summary>
        /// Empty rather than null when the scene gives no name, so string calls need no null check.
        /// </summary>
        public string Name = "";              // when the scene names this engine region
        /// <summary>
        /// -1 marks a region that belongs to no group.
        /// </summary>
        public int Group = -1;

        /// <summary>The ground direction from this region's centre to another's, of unit length;
        /// zero when they share a centre.</summary>
        public Vector3 Direction(Region other)
        {
            var d = new Vector3(other.Centre.X - Centre.X, 0f, other.Centre.Z - Centre.Z);
            return d.LengthSquared() > 0f ? Vector3.Normalize(d) : Vector3.Zero;
        }
    }

    internal sealed class StreetMap
    {
        public Vector3 Centre;
        public float AreaM2;
        public readonly Dictionary<Node, int> RegionOf = new();
        public readonly List<Region> Regions = new();
        public string LandmarkKey = "";
        /// <summary>
        /// Not readonly, so the set can be replaced outright rather than only edited.
        /// </summary>
        public HashSet<Node> Space = new();
    }

    /// <summary>A lettered landmark: its name, where it stands in the world, and its rank.</summary>
    internal readonly record struct Landmark(string Name, Vector3 Position, int Rank);
}
