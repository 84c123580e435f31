using System.Numerics;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>Speak each room of a floor as the player enters it, and describe the
/// room the player is in on a key.</summary>
internal sealed class RoomGuide
{
    internal const string EnabledKey = "describe_rooms";
    internal const string DetailKey = "room_detail";
    /// <summary>
    /// Static, so the key handler and Space read what the last Tick built. Readers copy it into a
    /// local before testing it.
    /// </summary>
    internal volatile static Here Current;

    /// <summary>The rooms of the open floor and the space the player is in, kept
    /// whether or not that space is a room.</summary>
    internal volatile static Spaces Map;

    /// <summary>The player's last position, for the describe key.</summary>
    private volatile static Position _at = new(default(Vector3));
    private const float RearmCm = 400f; // the player must walk this far clear before a room may be heard again

    internal static bool Enabled
        => ModSettings.GetBool(EnabledKey, true);

    /// <summary>The names of the <see cref="DetailKey"/> choices.</summary>
    internal static readonly string[] DetailNames = new[] { "Short", "Full" };
    /// <summary>
    /// Setting 1 is the second DetailNames entry, Full. Any other value reads as Short, and the
    /// default is 0.
    /// </summary>
    internal static bool FullOnEntry
        => ModSettings.GetInt(DetailKey, 0) == 1;
    private const float InRoomCm = 100f;
    /// <summary>
    /// Sentinel for no room or no candidate.
    /// </summary>
    private const int None = int.MinValue;
    private string _field = "";
    private int _room = None;
    private int _candidate = None;
    private const float DoorwayCm = 120f;
    private volatile static bool _doorway;
    private readonly Dictionary<int, WalkMap.Room> _said = [];
    private readonly Dictionary<int, string> _heard = [];
    private WalkMap.RoomMap? _cut;

    /// <summary>The line describing the room in <paramref name="h"/>: its outline
    /// and ways out and, for a room that is not a corridor, what is in it.</summary>
    /// <param name="full">The full description rather than the short one.</param>
    internal static string LineFor(Here h, float x, float y, float z, bool full)
    {
        var pm = PalaceMap.For(h.Major, h.Minor, h.Div, false);
        /// An area's fog flag, where the fog map has one.
        var foggy = pm == null ? null : (Func<Vector3, bool>)(p =>
        {
            var a = pm.AreaAt(p.X, p.Y, p.Z);
            return a != null && PalaceMap.Fogged(a.Flag);
        });
        /// Whether the map shows a point; not used on a generated floor.
        var marked = pm == null || MementosFloor.IsGenerated(h.Major, h.Minor) ? null
            : (Func<Vector3, bool>)(p => pm.Shows(p.X, p.Y, p.Z));
        var (outline, between) = WalkMap.Describe(h.Room, h.Doors, h.Stairs, y, h.Rooms, foggy, marked);
        var line = RoomRules.Line(outline, between, full);
        // A corridor gets its outline and ways out only, without contents.
        if (h.Room.Corridor)
        {
            return line;
        }

        var contents = RoomRules.Contents(Things(h, x, z, marked), full);
        if (contents is not null && contents.Length > 0)
        {
            line = line + " " + contents;
        }

        return line;
    }

    /// <summary>The room the player is in on the given floor: the current record,
    /// or one built from the last space map without actions. Null when neither
    /// knows a room there.</summary>
    internal static Here Space(int major, int minor, int div,
                               FieldNavigator.PlaceSet places)
    {
        var here = Current;
        if (here is not null && here.Major == major && here.Minor == minor)
        {
            return here;
        }

        var kept = Map;
        // Falls back to the space map, so a space without a record can still be described. The
        // built record has no actions.
        var room = kept is not null && kept.Major == major && kept.Minor == minor
            ? kept.Here
            : null;
        if (room is null)
        {
            return null;
        }

        var spots = places.Spots.Where(s => s.IsDoor || s.IsExit)
                                .Select(s => (new Vector3(s.X, s.Y, s.Z), s.Name)).ToArray();
        var corridor = CorridorGuide.Stairs;
        var stairs = corridor.Major == major && corridor.Minor == minor
            ? corridor.Spots.Zip(corridor.Up).ToArray() : [];
        return new Here(major, minor, div, room,
                        spots, stairs, [], kept.Rooms);
    }

    /// <summary>The ways out of a room: for a passage, the openings of other rooms
    /// that lead into it; otherwise the ways the room description names.</summary>
    /// <param name="y">The height used for a way whose own height is not known.</param>
    internal static System.Collections.Generic.List<(Vector3 At, string What, bool Unexplored)>
        WaysOut(Here h, float y)
    {
        var pm = PalaceMap.For(h.Major, h.Minor, h.Div, false);
        var foggy = pm == null ? null : (Func<Vector3, bool>)(p =>
        {
            var a = pm.AreaAt(p.X, p.Y, p.Z);
            return a != null && PalaceMap.Fogged(a.Flag);
        });
        var marked = pm == null || MementosFloor.IsGenerated(h.Major, h.Minor) ? null
            : (Func<Vector3, bool>)(p => pm.Shows(p.X, p.Y, p.Z));
        var found = new System.Collections.Generic.List<(Vector3, string, bool)>();
        if (h.Room.Passage)
        {
            // Openings name a passage by an encoded id: passage 3 is matched by openings whose
            // Passage is -4.
            var id = -1 - h.Room.Id;
            foreach (var other in h.Rooms!.Rooms)
            {
                foreach (var op in other.Openings)
                {
                    if (op.Passage != id)
                    {
                        continue;
                    }

                    /// An opening the map does not show is left out.
                    if (marked is not null && !marked(op.At))
                    {
                        continue;
                    }

                    /// Unexplored when the other room, or the opening where
                    /// that room has no points, lies in fog.
                    found.Add((op.At,
                        RoomRules.Brief(WalkMap.OutlineOf(other)),
                        foggy is not null
                            && foggy(other.Points.Length > 0 ? other.Centre : op.At)));
                }
            }

            return found;
        }

        foreach (var w in WalkMap.Describe(h.Room, h.Doors, h.Stairs, y, h.Rooms, foggy, marked).Item2)
        {
            // A way with an unknown (NaN) height takes the height passed in.
            found.Add((new Vector3(h.Room.Centre.X + w.Dx, float.IsNaN(w.Y) ? y : w.Y, h.Room.Centre.Z + w.Dz),
                       w.What, w.Unexplored));
        }

        return found;
    }

    /// <summary>What is in or beside the room in <paramref name="h"/>: treasure,
    /// shadows, hiding spots, actions and, outside the Metaverse, named places.</summary>
    /// <param name="shown">Whether the map shows a point; null where there is no map.</param>
    private static System.Collections.Generic.List<RoomRules.Thing>
        Things(Here h, float x, float z, Func<Vector3, bool> shown)
    {
        /// Inside the room, or within <see cref="InRoomCm"/> of it.
        bool InRoom(float px, float py, float pz)
            => WalkMap.InOrBeside(h.Room, new Vector3(px, py, pz), InRoomCm);
        /// In the room and shown on the map, where there is a map.
        bool Seen(float px, float py, float pz)
            => InRoom(px, py, pz) && (shown?.Invoke(new Vector3(px, py, pz)) ?? true);

        var things = new List<RoomRules.Thing>();
        foreach (var t in LootSpots.For(h.Major, h.Minor, h.Div))
        {
            if (LootSpots.Available(t) && Seen(t.X, t.Y, t.Z))
            {
                things.Add(new("treasure", t.Name, t.X - x, t.Z - z, null));
            }
        }

        foreach (var c in ChestSpots.For(h.Major, h.Minor, h.Div))
        {
            if (ChestSpots.Closed(c) && Seen(c.X, c.Y, c.Z))
            {
                things.Add(new("treasure", c.Name, c.X - x, c.Z - z, null));
            }
        }

        var syms = new List<Shadows.Symbol>();
        if (Shadows.TryGet(syms))
        {
            foreach (var s in syms)
            {
                // Shadows are placed by the room alone, not by what the map shows.
                if (!InRoom(s.X, s.Y, s.Z))
                {
                    continue;
                }

                var what = s.TreasureDemon ? "Treasure Demon" : "Shadow";
                things.Add(new(what, what, s.X - x, s.Z - z,
                               ShadowFacing.Words(s.X, s.Z, s.FacingX, s.FacingZ, x, z)));
            }
        }

        foreach (var c in CoverSpots.For(h.Major, h.Minor, h.Div))
        {
            if (Seen(c.Stand.X, c.Stand.Y, c.Stand.Z))
            {
                things.Add(new("hiding spot", "hiding spot", c.Stand.X - x, c.Stand.Z - z, null));
            }
        }

        foreach (var (apos, aname) in h.Actions)
        {
            if (Seen(apos.X, apos.Y, apos.Z))
            {
                things.Add(new("action", aname, apos.X - x, apos.Z - z, null));
            }
        }

        /// Named places on the floor, people first: the nearest of each thing.
        if (!Field.IsMetaverse(h.Major) && FieldNavigator.Places is { } places
            && places.Major == h.Major && places.Minor == h.Minor)
        {
            foreach (var p in places.Spots
                .Where(p => !p.IsExit && !p.IsDoor && !p.IsAction && Seen(p.X, p.Y, p.Z))
                .GroupBy(p => p.Thing)
                .Select(g => g.MinBy(p => (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z)))
                .OrderBy(p => p.IsNpc ? 0 : 1))
            {
                things.Add(new(p.IsNpc ? "person" : "thing", p.Name, p.X - x, p.Z - z, null));
            }
        }

        return things;
    }

    /// <summary>Register the key.</summary>
    internal RoomGuide()
    {
        const string kRoom = "describe this room";
        Hotkeys.Register(kRoom, 0xBF, () =>
        {
            // The key does nothing unless the player can move or dialogue is on screen.
            if (!Field.JokerCanMove() && !DialogueReader.DialogueOnScreen)
            {
                return;
            }

            /// On a generated floor, the piece under the player is described.
            if (Field.TryGetCurrent(out var pmMajor, out var pmMinor, out _)
                && MementosFloor.IsGenerated(pmMajor, pmMinor)
                && MementosFloor.For(pmMajor, pmMinor) is { } pmodel
                && WalkMap.For(pmMajor, pmMinor) is { } pmMap
                && Field.TryGetDungeonPosition(out var pmx, out _, out var pmz)
                && MementosFloor.PieceAt(pmodel.Pieces, pmodel.Half, pmx, pmz) is { } pmPiece and >= 0)
            {
                Speech.SayAsync(MementosFloor.PieceLine(pmMap, pmodel, pmPiece, false), true);
                return;
            }

            var h = Current;
            // A record from another floor is ignored.
            var here = h is not null && Field.TryGetCurrent(out var m, out var p, out _)
                       && h.Major == m && h.Minor == p;
            /// Outside the Metaverse, where the floor has no rooms at the
            /// player's position, the street is named instead.
            if (!here && Field.TryGetCurrent(out var smMajor, out var smMinor, out var smFloor)
                && !Field.IsMetaverse(smMajor)
                && Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle,
                                              out var smx, out var smy, out var smz)
                && WalkMap.For(smMajor, smMinor) is { } smMap
                && !ZoneTracker.UsesRooms(smMap, smMajor, smMinor, smFloor,
                                          FieldNavigator.Places,
                                          new Vector3(smx, smy, smz))
                && ZoneTracker.StreetLine(smMap, smMajor, smMinor, smFloor,
                                          new Vector3(smx, smy, smz),
                                          new Vector3(smx, smy, smz)) is { } street)
            {
                Speech.SayAsync(street, true);
                return;
            }

            var at = _at.P;
            // Uses the position Tick last stored. The key always speaks the full line.
            Speech.SayAsync(here ? LineFor(h, at.X, at.Y, at.Z, true)
                            : _doorway ? "In a doorway." : "No room here.", true);
        }, false, false, Hotkeys.KeyMode.Field, false, null);
    }

    /// <summary>
    /// One check, once a frame: the room the player is in, spoken when he has
    /// settled into a new one. Returns whether the space is a room rather than a
    /// corridor.
    /// </summary>
    internal bool Tick(WalkMap map, int major, int minor, float x, float y, float z,
                       FieldNavigator.PlaceSet places)
    {
        // Any change of major or minor drops all per-floor state, including the shared records
        // read by the key and by Space.
        var field = $"{major}_{minor}";
        if (field != _field)
        {
            _field = field;
            _said.Clear();
            _heard.Clear();
            _room = _candidate = None;
            _cut = null;
            Current = null;
            Map = null;
            _doorway = false;
        }

        // Until the places of this floor are complete, nothing is tracked and the current record
        // is left as it is.
        if (places.Major != major || places.Minor != minor || !places.Complete)
        {
            return false;
        }

        if (ModTutorial.HoldsLines(major, minor))
        {
            return false;
        }

        var here = new Vector3(x, y, z);
        if (_at.P != here)
        {
            _at = new(here);
        }
        var doors = places.Spots.Where(s => s.IsDoor || s.IsExit)
                                .Select(s => (new Vector3(s.X, s.Y, s.Z), s.Name)).ToArray();
        var r = map.Rooms(here, doors.Select(d => d.Item1).ToArray());
        // With no room map, the room, candidate and record are cleared, so the next room needs two
        // ticks again.
        if (r is null)
        {
            _room = _candidate = None;
            Current = null;
            return false;
        }

        var now = map.SpaceAt(r, here);
        // When the room map changes, what was said and heard is dropped. A room the player still
        // stands in, judged by the old record with InRoomCm of slack, becomes current and said, so
        // the change does not name it again.
        if (r != _cut)
        {
            if (_cut is not null)
            {
                /// A room the player is still standing in has already been
                /// heard, so it is not named again when the rooms change.
                var kept = now is not null && Current is { } c
                    && WalkMap.InOrBeside(c.Room, here, InRoomCm);
                _said.Clear();
                _heard.Clear();
                _candidate = None;
                _room = kept ? now.Id : None;
                if (kept)
                {
                    _said[now.Id] = now;
                }
            }

            _cut = r;
        }

        Rearm(here);
        /// The space map follows the rooms and the space the player is in.
        var keptMap = Map;
        // Map is kept even for a space that ends the record below, such as a doorway. It is
        // replaced only when the rooms or the space change.
        if (keptMap is null || keptMap.Rooms != r || keptMap.Here != now)
        {
            Map = new(major, minor, map, r, now);
        }

        /// A door or exit the player stands at is a doorway.
        _doorway = doors.Any(d => (d.Item1.X - x) * (d.Item1.X - x)
                                + (d.Item1.Z - z) * (d.Item1.Z - z) < DoorwayCm * DoorwayCm
                                && MathF.Abs(d.Item1.Y - y) < 200f);
        /// No room, a doorway or a passage without a description ends the
        /// current record.
        if (now is null || _doorway || now.Passage && !now.Describable)
        {
            _room = _candidate = None;
            Current = null;
            return false;
        }

        var inRoom = !now.Corridor;

        var corridor = CorridorGuide.Stairs;
        var stairs = corridor!.Major == major && corridor.Minor == minor
            ? corridor.Spots.Zip(corridor.Up).ToArray() : [];
        var cur = Current;
        // The record is rebuilt only when the space or the number of stairs changes. On other
        // ticks the same record, with its doors and actions, is reused.
        if (cur is null || cur.Room != now || cur.Stairs.Length != stairs.Length)
        {
            var actions = places.Spots
                .Where(s => s.IsAction && !s.IsDoor && !s.IsExit
                            && !FieldNavigator.LandsNowhere(map, s.Pair))
                .Select(s => (new Vector3(s.X, s.Y, s.Z), s.Name)).ToArray();
            var built = new Here(major, minor, places.Div, now, doors, stairs, actions, r);
            cur = built;
            Current = built;
        }
        if (now.Id == _room)
        {
            return inRoom;
        }

        // A new room is taken only when the same space is found on two ticks in a row. The first
        // tick only records it as the candidate, so a single frame passing through a room never
        // speaks it.
        if (now.Id != _candidate)
        {
            _candidate = now.Id;
            return inRoom;
        }

        // The room becomes current before the checks below. A room entered while speech is off, or
        // while guiding or auto-walking, is therefore not spoken later once these end.
        _room = now.Id;
        _candidate = None;

        if (!Enabled || FieldNavigator.Guiding || FieldNavigator.AutoWalking || _said.ContainsKey(now.Id))
        {
            return inRoom;
        }

        _said[now.Id] = now;
        var plain = LineFor(cur, x, y, z, false);
        /// A room heard before with the same line is only named again.
        var line = !now.Corridor && _heard.TryGetValue(now.Id, out var prev) && prev == plain
            ? RoomRules.Again(WalkMap.OutlineOf(now)) : FullOnEntry
            ? LineFor(cur, x, y, z, true) : plain;
        _heard[now.Id] = plain;
        /// A bare corridor line is not spoken.
        if (line == "Corridor.")
        {
            return inRoom;
        }

        Speech.SayEventAsync(line);
        Utils.LogDebug($"[Rooms] {field} {(now.Passage ? "passage" : now.Corridor ? "corridor" : "room")} {now.Id} ({now.AreaM2:F0} m2, peak {now.PeakCm:F0}, levels {now.Levels}): {line}");
        return inRoom;
    }

    /// <summary>Forget a room once the player has walked <see cref="RearmCm"/> clear
    /// of it, so doubling back is heard again.</summary>
    private void Rearm(Vector3 here)
    {
        if (_said.Count == 0)
        {
            return;
        }

        // Iterates a copy so entries can be removed inside the loop.
        foreach (var (id, r) in _said.ToList())
        {
            // A room is forgotten when the player is outside its bounds widened by RearmCm on any
            // side, or when every point of the room is over 400 cm away (160000 is 400 squared).
            // Bounds are read as min X, min Z, max X, max Z.
            if (here.X < r.Bounds.Item1 - RearmCm || here.X > r.Bounds.Item3 + RearmCm
                || here.Z < r.Bounds.Item2 - RearmCm || here.Z > r.Bounds.Item4 + RearmCm
                || r.Points.All(c => Vector3.DistanceSquared(c, here) > 160000f))
            {
                _said.Remove(id);
            }
        }
    }

    /// <summary>The room the player is in, with the floor's doors, stairs and
    /// actions.</summary>
    internal sealed record Here(int Major, int Minor, int Div, WalkMap.Room Room,
                               (Vector3, string)[] Doors, (Vector3, bool)[] Stairs,
                               (Vector3, string)[] Actions, WalkMap.RoomMap Rooms);

    /// <summary>The rooms of a floor and the space the player is in.</summary>
    internal sealed record Spaces(int Major, int Minor, WalkMap Walk,
                                  WalkMap.RoomMap Rooms, WalkMap.Room Here);

    /// <summary>
    /// The vector is wrapped in a record so it can sit in a volatile field, which a struct cannot.
    /// A whole new object is swapped in, so a reader gets all three coordinates from one write.
    /// </summary>
    private sealed record Position(Vector3 P);
}
