/*
 * Shared static state for a field navigator. It holds the category order for each kind of field,
 * the key of the loaded field, the target and entry lists, the current selection, and the guidance
 * helpers. It also holds per-entry caches, published sets and per-field bookkeeping. Every field
 * is static, so all code in the class reads and writes one copy. Most keys use (-1, -1, -1) to
 * mean nothing is loaded yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using p5r.accessibility.Native;
using static p5r.accessibility.Native.Field;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator
{
    /// <summary>
    /// Five categories. Marks comes last here, as it does in the other two orders.
    /// </summary>
    private static readonly Cat[] OverworldOrder =
    [
        Cat.Places, Cat.Npcs, Cat.Interactables, Cat.Exits, Cat.Marks,
    ];

    /// <summary>
    /// Fourteen categories. Room, Puzzle, Hazards, Stairs and Hiding appear only in this order.
    /// </summary>
    private static readonly Cat[] MetaverseOrder =
    [
        Cat.Room, Cat.Puzzle, Cat.Actions, Cat.Hazards, Cat.Stairs, Cat.Hiding, Cat.Shadows,
        Cat.Treasures, Cat.Npcs, Cat.Doors, Cat.Interactables, Cat.Exits, Cat.Unexplored, Cat.Marks,
    ];

    /// <summary>
    /// Nine categories. This is the only order with Items, and it has neither Places nor Npcs.
    /// </summary>
    private static readonly Cat[] MementosOrder =
    [
        Cat.Items, Cat.Treasures, Cat.Unexplored, Cat.Shadows, Cat.Doors, Cat.Actions,
        Cat.Interactables, Cat.Exits, Cat.Marks,
    ];

    /// <summary>
    /// A negative triple matches no real field, so Entry.Room yields null until a field is loaded.
    /// </summary>
    private static (int Major, int Minor, int Div) _loaded = (-1, -1, -1);
    private static List<FieldTarget> _targets = [];
    private static List<(int Model, float X, float Y, float Z)> _npcSpots = [];
    private static readonly List<Entry> _present = [];
    private static readonly List<FieldTarget> _talk = [];
    private static Cat _category = Cat.Places;
    /// <summary>
    /// Starts at -1, before the first position of any list.
    /// </summary>
    private static int _index = -1;
    private static string _selectedKey = "";
    private static readonly RouteGuide _guide = new();
    private static readonly StickWalker _walker = new();
    private static readonly AutoDrive _drive = new();
    private static int _pcHandle = -1;

    /// <summary>
    /// A readonly record struct, so two snapshots are equal only when all seven values match.
    /// </summary>
    private readonly record struct Here(int Major, int Minor, int Div, int Pc, float X, float Y, float Z)
    {
        /// <summary>
        /// The part of the field stood in, by its place name; empty when the table has none.
        /// </summary>
        public string Area => FieldNames.PlaceOf(Major, Minor, Div) ?? "";
    }

    /// <summary>
    /// The field is volatile, so reads and writes of it are not reordered. The starting set carries
    /// the (-1, -1, -1) key and an empty list.
    /// </summary>
    internal static volatile PlaceSet Places = new PlaceSet(-1, -1, -1, [], true);

    internal static volatile EdgeSet ActionEdges = new(-1, -1, []);

    private static readonly Dictionary<uint, bool> _flagValue = [];
    private static readonly Dictionary<int, LiveNpc> _liveNpcs = [];
    private static readonly Queue<uint> _toAsk = [];
    private static string _npcSignature = "";
    /// <summary>
    /// Seven categories, all of which also appear in MetaverseOrder.
    /// </summary>
    private static readonly Cat[] ReachCats =
    [
        Cat.Puzzle, Cat.Actions, Cat.Stairs, Cat.Treasures, Cat.Doors, Cat.Exits, Cat.Interactables
    ];
    /// <summary>
    /// Holds the same kind of key as _loaded, which is why it starts at the same triple.
    /// </summary>
    private static (int Maj, int Min, int Div) _reachField = (-1, -1, -1);
    private static string _reachPoses = "";

    internal static volatile IReadOnlyList<(System.Numerics.Vector2 Screen, string Name)> People =
        Array.Empty<(System.Numerics.Vector2 Screen, string Name)>();

    /// <summary>
    /// Looked up by an exact three-number key, so any other triple finds no name here.
    /// </summary>
    private static readonly Dictionary<(int, int, int), string> GivenNames = new()
    {
        [(155, 13, 8687)] = "Bandit",
    };

    private static Dictionary<int, string> _livePrompts = [];

    private static readonly Dictionary<(int, int), (float X, float Z)> _movedDoors = [];

    private static readonly List<p5r.accessibility.Native.Shadows.Symbol> _symbols = [];

    /// <summary>
    /// A set, so a membership test on one of these four numbers takes constant time.
    /// </summary>
    private static readonly HashSet<int> WayOutMarks = [3, 4, 24, 25];
    private static List<p5r.accessibility.Native.DoorModels.Door> _barred = [];
    private static List<BeamLine.Beam> _beamWalls = [];
    private static List<RoutePlanner.Edge> _beamSteps = [];
    private static string _lasersLogged = "";

    /// <summary>
    /// Entry is a record and would compare by value by default. Reference comparison keeps two
    /// entries with equal fields from sharing one cached walk, spot or route. The same comparer is
    /// used in the next three collections.
    /// </summary>
    private static readonly Dictionary<Entry, float> _walk = new(ReferenceEqualityComparer.Instance);
    private static readonly Dictionary<Entry, (float X, float Y, float Z)> _spot = new(ReferenceEqualityComparer.Instance);
    private static readonly Dictionary<Entry, string> _via = new(ReferenceEqualityComparer.Instance);
    private static readonly HashSet<Entry> _noRoute = new(ReferenceEqualityComparer.Instance);
    private static readonly Dictionary<FieldTarget, bool> _noBody = [];
    private static List<RoutePlanner.Edge> _through = [];
    private static string _guidanceOffKey = "";
    private static string _guidedKey = "";

    /// <summary>
    /// Keyed by field triple. The sets are kept per field, while _whereDone holds a single set.
    /// </summary>
    private static readonly Dictionary<(int, int, int), HashSet<string>> _whereDoneIn = [];
    private static HashSet<string> _whereDone = [];
    private static readonly List<(float X, float Z, float Lx, float Lz)> _whereHops = [];
    private static readonly HashSet<(int, int)> _whereAreas = [];
    private static (int Maj, int Min, int Div) _whereField = (-1, -1, -1);
    private static string _whereLast = "";
    private static readonly List<System.Numerics.Vector3> _whereBars = [];
    private static readonly List<WalkMap.DistanceField> _whereBarFields = [];

    private static readonly Dictionary<(int, int), Dictionary<(int, int), HashSet<(int, int)>>> _doorsAsFound = [];
    private static string _doorsFoundKey = "";

    /// <summary>
    /// F0 rounds each coordinate to a whole number, so (12.6, -3.4) becomes "(13, -3)".
    /// </summary>
    internal static string Rounded(System.Numerics.Vector2 v) => $"({v.X:F0}, {v.Y:F0})";

    /// <summary>
    /// Whether a position is close enough to another to count as the same place.
    /// </summary>
    internal static bool Near(float ax, float az, float bx, float bz)
    {
        // Only X and Z are compared, so height never affects the result.
        var dx = ax - bx;
        var dz = az - bz;
        // The squared distance is compared with 300² = 90000, which needs no square root. For
        // example, dx 200 and dz 250 give 40000 + 62500 = 102500, so the two points are not near.
        // Points exactly 300 apart fail the strict test.
        return dx * dx + dz * dz < 300f * 300f;
    }

    private sealed partial record Entry(
        string Name,
        bool IsExit,
        List<(float X, float Y, float Z)> Spots,
        bool Chest = false,
        bool IsNpc = false,
        bool IsPlace = false,
        bool IsAction = false,
        bool IsDoor = false,
        (float X, float Z)? Face = null,
        (float X, float Z)? Look = null,
        (float X, float Z) Facing = default,
        System.Numerics.Vector3? Pair = null,
        int ShadowSlot = -1,
        bool TreasureDemon = false,
        int LootId = -1,
        int NpcId = -1,
        bool Stamp = false,
        int Number = 0,
        bool Heard = false,
        string? Colour = null,
        bool WayOut = false,
        (int, int)? Goal = null,
        int Hops = 0,
        bool Hook = false,
        float HookY = float.NaN,
        bool Lever = false,
        PromptZone? Reveal = null,
        int HazardKey = -1,
        bool HazardWall = false,
        int WalkInHit = -1,
        bool OutOfReach = false,
        bool Off = false,
        bool Runner = false,
        int AvoidHit = -1,
        int PuzzleRow = -1,
        int LeverProc = -1,
        bool RightLever = false,
        bool Story = false)
    {
        /// <summary>
        /// Picks the spot with the least squared X/Z distance to the snapshot, ignoring height.
        /// Like Spot, it needs at least one spot in the list.
        /// </summary>
        public (float X, float Y, float Z) Nearest(Here h) =>
            Spots.MinBy(p => (p.X - h.X) * (p.X - h.X) + (p.Z - h.Z) * (p.Z - h.Z));

        /// <summary>
        /// A spot whose row belongs to no object; it merges only with spots like it.
        /// </summary>
        public bool Discarded { get; init; }
        /// <summary>
        /// A person listed from a talk row that is not a field hit.
        /// </summary>
        public bool Outside { get; init; }
        /// <summary>
        /// Where the field's tables place a person, by field division; empty for anything else.
        /// </summary>
        public List<(int Field, float X, float Z)> Placements { get; init; } = [];
        /// <summary>
        /// The first spot, as a point.
        /// </summary>
        public System.Numerics.Vector3 Spot => new(Spots[0].X, Spots[0].Y, Spots[0].Z);
        /// <summary>
        /// The floor the entry stands on: every list is built for the loaded one.
        /// </summary>
        public (int Major, int Minor)? Room => _loaded.Major < 0 ? null : (_loaded.Major, _loaded.Minor);
        /// <summary>
        /// The with-expression copies every property, including the init-only Discarded, Outside
        /// and Placements. Placements still points at the same list. The result is a new reference,
        /// so caches keyed by reference hold nothing for it.
        /// </summary>
        public Entry WithName(string name) => this with { Name = name };
    }
}
