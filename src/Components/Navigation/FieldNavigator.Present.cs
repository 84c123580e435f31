using System.Globalization;
using System.Numerics;
using static p5r.accessibility.Native.Field;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator
{
    static void AddLiveNpcs()
    {
        // Earlier NPC entries are removed so a refresh does not list anyone twice.
        _present.RemoveAll(e => e.IsNpc);
        // If the read fails, no placement finds a live NPC, so only talk rows are listed.
        if (!Native.Field.TryGetLiveNpcs(_liveNpcs)) _liveNpcs.Clear();
        // People of one group who share a name are one entry, with a spot for each
        // place they stand.
        var listed = new Dictionary<(int Event, string Name), List<Entry>>();
        foreach (var (res, wx, wy, wz) in _npcSpots)
        {
            // Since && binds tighter than ||, a hidden NPC is skipped only on assembled walk maps;
            // elsewhere he is listed while live.
            if (!_liveNpcs.TryGetValue(res, out var live) || WalkMap.IsAssembled(_loaded.Major) && !live.Shown)
                continue;
            var name = ListedNpcName(live);
            if (name == "") continue;
            var at = PlaceOf(live, (wx, wy, wz));
            // This only logs. The entry still uses the live position.
            if (MathF.Abs(at.X - wx) + MathF.Abs(at.Z - wz) > 300)
                Utils.LogDebug($"[Nav] npc '{name}' is at ({at.X:F0}, {at.Z:F0}), placement says ({wx:F0}, {wz:F0})");
            // Someone to talk to or listen to: siblings standing within 400 units of
            // each other are the same entry.
            if ((live.Listen || live.Type == 9) && live.Group >= 0)
            {
                if (!listed.TryGetValue((live.Group, name), out var sibs))
                    listed[(live.Group, name)] = sibs = [];
                // The squared distance is compared to save a root. A sibling joins an entry when
                // any of its spots lies within 400 units on X and Z.
                if (sibs.FirstOrDefault(e => e.Spots.Any(p =>
                        (p.X - at.X) * (p.X - at.X) + (p.Z - at.Z) * (p.Z - at.Z) < 400f * 400f)) is { } same)
                {
                    same.Spots.Add(at);
                    same.Placements.Add((_loaded.Div, wx, wz));
                }
                else
                {
                    // A null flag read counts as unheard.
                    var heard = name == ListenName && live.HeardFlag > 0 && Native.GameFlags.IsSet((uint)live.HeardFlag) == true;
                    var e = new Entry(name, false, [at], false, true, false, false, false, null, null, default, null, -1, false, -1, res, false, 0, heard) { Placements = [(_loaded.Div, wx, wz)] };
                    sibs.Add(e);
                    _present.Add(e);
                }
            }
            else if (GivenName(live) is not null)
            {
                // A named actor the game runs more than once over a field is listed
                // once from each side, with the other side's zone to keep clear of.
                if (ChaseSides(live) is { } sides)
                {
                    foreach (var (from, place, hit, other) in sides)
                        _present.Add(new(name + " from the " + from, false, [place], false, true, false, false, false, null, null, default, null, -1, false, -1, res, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, hit, false, false, true, other) { Placements = [(_loaded.Div, wx, wz)] });
                }
                else
                    _present.Add(new(name, false, [at], false, true, false, false, false, null, null, default, null, -1, false, -1, res, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, true) { Placements = [(_loaded.Div, wx, wz)] });
            }
            else
                _present.Add(new(name, false, [at], false, true, false, false, false, null, null, default, null, -1, false, -1, res, false, 0, false) { Placements = [(_loaded.Div, wx, wz)] });
        }
        // Talkable rows of the field's table that no listed person already covers.
        foreach (var t in _talk)
        {
            var name = CleanNpcName(t.Name);
            // A row is covered by a listed person on the same field, equally inside or outside,
            // within 30 units (900 is 30 squared).
            if (name == "" || _present.Any(e => e.IsNpc
                    && e.Outside == !t.FieldHit
                    && e.Placements.Any(p => p.Field == t.Field
                        && (p.X - t.X) * (p.X - t.X) + (p.Z - t.Z) * (p.Z - t.Z) < 900f))) continue;
            // Otherwise a person of the same name on that field takes the row as one more spot.
            var close = _present.FirstOrDefault(e => e.IsNpc && e.Name == name
                && e.Placements.Any(p => p.Field == t.Field));
            if (close is not null) close.Spots.Add((t.X, t.Y, t.Z));
            else _present.Add(new Entry(name, false, [(t.X, t.Y, t.Z)], false, true, false, false, false, null, null, default, null, -1, false, -1, -1, false, 0, false)
                { Outside = !t.FieldHit, Placements = [(t.Field, t.X, t.Z)] });
        }
        // Only the names form the signature, so RefreshNpcs republishes when the list of names
        // changes, not when a listed person only moves.
        _npcSignature = string.Join(",", _present.Where(e => e.IsNpc).Select(e => e.Name));
        // Where every listed person stands, and who he is, for the compass.
        People = _present.Where(e => e.IsNpc && (!e.Runner || e.WalkInHit < 0))
                .SelectMany(e => e.Spots.Select(s => (new Vector2(s.X, s.Z), e.Name)))
                .ToList();
    }

    static void RefreshNpcs(Here h)
    {
        var (major, minor, div) = (h.Major, h.Minor, h.Div);
        // _present belongs to the loaded field. A refresh while another field is current would
        // publish it under the wrong field.
        if ((major, minor, div) != _loaded) return;
        var was = _npcSignature;
        AddLiveNpcs();
        if (_npcSignature == was) return;
        Publish(h.Major, h.Minor, h.Div);
        Utils.Log($"[Nav] NPCs now: {(_npcSignature == "" ? "none" : _npcSignature)}");
    }

    /// <summary>
    /// A row named TEMP is treated as having no name.
    /// </summary>
    static string CleanNpcName(string name) => IsRealName(name) && name != "TEMP" ? name : "";

    // The name a standing NPC is listed under: his own, else the one given to his
    // model on this field, else Listen for someone who only prompts.
    internal static string ListedNpcName(LiveNpc live)
    {
        var fromNpc = CleanNpcName(FieldTargets.NpcName(live.NameId));
        if (fromNpc is { Length: > 0 }) return fromNpc;
        if (GivenName(live) is { } named) return named;
        return live.Listen && live.Prompts ? ListenName : "";
    }

    internal static string? GivenName(LiveNpc live)
    {
        // The table key omits the division, so one name serves every division of the field.
        if (live.Model is null || live.Hidden || live.ResId < 0
            || !Native.Field.TryGetCurrent(out int major, out int minor, out int div)
            || !GivenNames.TryGetValue((major, minor, live.ResId), out string? n))
            return null;
        return n;
    }

    // Where a listed NPC stands: his model when he is a named actor, else where the
    // game has him, else where his placement record puts him.
    internal static (float X, float Y, float Z) PlaceOf(LiveNpc live, (float X, float Y, float Z) placement)
        => GivenName(live) is not null && live.Model is { } at ? at
            : live.HasPosition ? new(live.X, live.Y, live.Z)
            : placement;

    // The two sides of a man the game runs more than once over a field: the two chase
    // points at his model each give a hit zone, and he is listed from each of them,
    // toward its centre, with the other one's hit.
    static List<(string From, (float X, float Y, float Z) Place, int Hit, int Other)>? ChaseSides(LiveNpc live)
    {
        if (live.Model is not { } at || !Native.Field.TryGetCurrent(out int fm, out int fi, out int fd)) return null;
        var pair = ChasePoints().Where(c => c.Field == fm && c.Minor == fi && c.Div == fd && c.Res == live.ResId
                                        && MathF.Abs(c.At.X - at.X) < 150 && MathF.Abs(c.At.Z - at.Z) < 150 && MathF.Abs(c.At.Y - at.Y) < 300).ToList();
        // Anything but exactly two nearby points (150 on X and Z, 300 on Y) lists him once, at his
        // model.
        if (pair.Count != 2) return null;
        var sides = new List<(string, (float, float, float), int, int)>();
        for (int k = 0; k < 2; k++)
        {
            // If either side has no live zone with area, neither side is listed.
            if (!Native.HitRecords.TryLive(pair[k].Pair, out var zone, out float floor) || !zone.HasArea) return null;
            // The zone centre's Y is a Z coordinate. The side is named by the direction from the
            // model to that centre and placed on the zone's floor.
            sides.Add((Compass.Toward(zone.Centre.X - at.X, zone.Centre.Y - at.Z),
                       (zone.Centre.X, floor, zone.Centre.Y), pair[k].Pair, pair[1 - k].Pair));
        }
        return sides;
    }

    // The ground to keep off when walking to this entry: its avoid zone, 60 units
    // wider. None when the entry has no such zone.
    static Func<float, float, bool>? AvoidOf(Entry e)
    {
        if (e.AvoidHit < 0 || !Native.HitRecords.TryLive(e.AvoidHit, out var zone, out _) || !zone.HasArea) return null;
        // The zone is widened only along the axes: a point 60 units off in X or Z counts, one 60
        // off on both at once does not.
        return (x, z) => zone.Reaches(x, z) || zone.Reaches(x + 60, z) || zone.Reaches(x - 60, z)
                      || zone.Reaches(x, z + 60) || zone.Reaches(x, z - 60);
    }

    // chase_points.txt, one point per line: the field as major_minor_div, the pair hit,
    // the resource id, a column not read here, then x y z. Lines starting with # are skipped.
    static List<(int Field, int Minor, int Div, int Pair, int Res, Vector3 At)> ChasePoints()
    {
        if (_chasePoints is not null) return _chasePoints;
        var pts = new List<(int, int, int, int, int, Vector3)>();
        try
        {
            var path = Path.Combine(Utils.ModDir, "navmesh", "chase_points.txt");
            if (File.Exists(path)) foreach (var line in File.ReadLines(path))
            {
                var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The field is 11 characters with digits at 1-3, 5-7 and 9-10, e.g. "x012_034_05"
                // gives 12, 34, 5. The fourth column is skipped.
                if (line.StartsWith('#') || p.Length < 7 || p[0].Length != 11) continue;
                var inv = CultureInfo.InvariantCulture;
                pts.Add((int.Parse(p[0][1..4]), int.Parse(p[0][5..8]), int.Parse(p[0][9..11]),
                         int.Parse(p[1]), int.Parse(p[2]),
                         new(float.Parse(p[4], inv), float.Parse(p[5], inv), float.Parse(p[6], inv))));
            }
        }
        catch (Exception ex) { Utils.LogError($"[Chase] chase_points.txt: {ex.Message}"); }
        // The list is cached even when it is empty or a line failed to parse. Points read before a
        // bad line are kept, and the file is never read again.
        return _chasePoints = pts;
    }

    static void Compose(int major, int minor, int div)
    {
        _present.Clear();
        _talk.Clear();

        _livePrompts = LivePrompts();
        PlaceDoorsLive(major);   // before the rows are read, so every door already stands where the game has it
        foreach (var t in _targets)
        {
            // This must run before IsPresent, which indexes the flag dictionary directly and would
            // throw on a flag that was never read.
            if (!t.Flags.Where(FieldTargets.IsUsed).All(_flagValue.ContainsKey)) continue; // a flag we do not read
            if (!IsPresent(t, _flagValue)) continue;                                         // absent this visit
            if (!IsRealName(t.Name)) continue;
            // Only exits, transition prompts, warps and story spots are listed.
            if (!(t.IsExit || t.PromptType == 2 || t.Warp is not null || t.StorySpot))
                continue;
            if (NoBodyStands(t))
                continue;

            if (t.IsTalk)
            {
                // An NPC: listed with the people, not as a spot.
                _talk.Add(t);
                continue;
            }

            // A row whose model carries another prompt text is named by that text.
            AddSpot(t, _livePrompts.TryGetValue(t.Index, out var from) && t.FieldHit ? from : SpotName(t));
        }

        // This comes after the loop because it reads the talk rows collected there.
        AddLiveNpcs();
        Publish(major, minor, div);
        if (_targets.Any(t => t.Warp is not null))
            ActionEdges = new(major, minor, Edges());

        if (_toAsk.Count == 0)
            Utils.Log($"[Nav] field {major}_{minor} div {div}: {_targets.Count} spots + "
                    + $"{_npcSpots.Count} NPC placements on file -> "
                    + $"{_present.Count(e => !e.IsNpc)} places, {_present.Count(e => e.IsNpc)} NPCs listed"
                    + (_targets.Any(t => t.Warp is not null)
                        ? "; moves inside the field: " + string.Join(", ",
                            (from w in WarpEdges() select $"{w.Name} (hit {w.Hit}) -> ({w.To.X:F0}, {w.To.Y:F0}, {w.To.Z:F0})"))
                        : ""));
    }

    /// <summary>
    /// Each place carries the index of its entry, so the spots of one entry share it. The last
    /// value is true only when every used flag was read.
    /// </summary>
    static void Publish(int major, int minor, int div)
        => Places = new(major, minor, div,
            _present.SelectMany((e, i) => e.Spots.Select(p => new Place(e.Name, e.IsExit || e.IsPlace,
                p.X, p.Y, p.Z, e.IsDoor, e.Facing.X, e.Facing.Z, e.IsAction, e.IsNpc, i, e.Pair))).ToArray(),
            _targets.SelectMany(t => t.Flags).Where(FieldTargets.IsUsed).All(_flagValue.ContainsKey));

    // Index -> the prompt text of the model at a row's hit, where it is not the row's
    // own text.
    static Dictionary<int, string> LivePrompts()
    {
        var live = new Dictionary<int, string>();
        // Not in the Metaverse.
        if (Native.Field.IsMetaverse(_loaded.Major))
            return live;
        var placed = Native.HitRecords.Prompts();
        foreach (var t in _targets)
        {
            // Talk rows, exits, doors and rows off a field hit keep their own names.
            if (!t.FieldHit || t.IsTalk || t.IsExit || t.IsDoor || !placed.TryGetValue(t.Index, out var named))
                continue;
            var text = FieldTargets.PromptName(named.Item1, named.Item2);
            if (text is not null && text != t.Name && IsRealName(text)) live[t.Index] = text;
        }
        return live;
    }

    // In the Metaverse a door is listed where its model stands, when exactly one model
    // carries its id and that is 100 units or more from the file's spot; the file's
    // spot is kept so it can be found again.
    static void PlaceDoorsLive(int major)
    {
        _movedDoors.Clear();
        if (!Native.Field.IsMetaverse(major) || !_targets.Any(t => t.IsDoor && t.DoorId >= 0)) return;
        var models = Native.DoorModels.Read();
        foreach (var t in _targets) if (t.IsDoor && t.DoorId >= 0)
        {
            var held = models.Where(d => d.ResId == t.DoorId).ToList();
            // With no model or several models carrying the id, the door stays at the file's spot.
            if (held.Count == 1)
            {
                var at = held[0].At;
                // A model within 100 units in 3D leaves the file's spot as it is.
                if ((at.X - t.X) * (at.X - t.X) + (at.Y - t.Y) * (at.Y - t.Y) + (at.Z - t.Z) * (at.Z - t.Z) < 100 * 100) continue;
                Utils.Log($"[Nav] door {t.DoorId} ('{t.Name}') is at ({at.X:F0}, {at.Y:F0}, {at.Z:F0}) in the game, "
                        + $"({t.X:F0}, {t.Y:F0}, {t.Z:F0}) in the file: listed where the game has it");
                // Targets outlive one compose while X and Z are overwritten here, so only the
                // first move records the file's spot; later composes keep it instead of taking the
                // already-moved one.
                if (float.IsNaN(t.FileX)) (t.FileX, t.FileZ) = (t.X, t.Z);
                (t.X, t.Y, t.Z, t.DoorNX, t.DoorNZ) = (at.X, at.Y, at.Z, 0, 0);
            }
        }
        // This also covers doors moved on an earlier compose. The key is the moved spot rounded to
        // whole units, e.g. (1203.6, -40.2) becomes (1204, -40), which FileDoorAt looks up the
        // same way.
        foreach (var t in _targets) if (t.IsDoor && !float.IsNaN(t.FileX))
            _movedDoors[((int)MathF.Round(t.X), (int)MathF.Round(t.Z))] = (t.FileX, t.FileZ);
    }

    static (float X, float Z) FileDoorAt((float X, float Y, float Z) s)
        => _movedDoors.TryGetValue(((int)MathF.Round(s.X), (int)MathF.Round(s.Z)), out var f) ? f : (s.X, s.Z);

    // One spot per `name`: merge spots that are close (a door's two jambs), keep the
    // rest as separate places to visit.
    static void AddSpot(FieldTarget t, string name)
    {
        // The row index becomes the avoid hit only for field hits that walk in or warp without a
        // transition prompt.
        var walkIn = (t.IsWalkIn || t.Warp is not null && t.PromptType != 2) && t.FieldHit ? t.Index : -1;
        var leverProc = t.IsAction && t.TextId == PullLeverAction && t.FieldHit ? t.Procedure : -1;
        // Only plain spots merge, and only with matching avoid hit, lever procedure and discarded
        // state, within 225 units on X and Z. The merged entry keeps the first row's name.
        var close = _present.FirstOrDefault(e => !e.IsExit && !e.IsPlace && !e.IsDoor && !e.IsAction && !e.IsNpc
            && e.AvoidHit == walkIn
            && e.LeverProc == leverProc
            && e.Discarded == t.Entity.IsZero()
            && e.Spots.Any(s => (s.X - t.X) * (s.X - t.X) + (s.Z - t.Z) * (s.Z - t.Z) < 225f * 225f));
        if (close is not null) { close.Spots.Add((t.X, t.Y, t.Z)); return; }

        _present.Add(new Entry(
            name,
            t.IsExit,
            [(t.X, t.Y, t.Z)],
            false,
            false,
            t.IsPlace,
            t.IsAction,
            t.IsDoor,
            float.IsNaN(t.FaceX) ? null : (t.FaceX, t.FaceZ),
            float.IsNaN(t.LookX) ? null : (t.LookX, t.LookZ),
            (t.DoorNX, t.DoorNZ),
            float.IsNaN(t.PairX) ? null : new Vector3(t.PairX, t.PairY, t.PairZ),
            -1,
            false,
            -1,
            -1,
            false,
            0,
            false,
            null,
            false,
            null,
            0,
            t.IsAction && t.TextId == GrappleAction,
            t.AnchorY,
            t.IsAction && t.TextId == PullLeverAction,
            null, -1, false,
            walkIn,
            false, false, false, -1,
            t.DigitRow,
            leverProc,
            t.RightLever,
            t.StorySpot) { Discarded = t.Entity.IsZero() });
    }

    static bool IsPresent(FieldTarget t, Dictionary<uint, bool> flagValue)
    {
        // Flags 0-2 must all be set, 3-5 all clear; a zero in a slot is unused.
        for (int i = 0; i < 6; i++)
        {
            if (!FieldTargets.IsUsed(t.Flags[i])) continue;
            bool v = flagValue[t.Flags[i]];
            if (i < 3 ? !v : v) return false;
        }
        return true;
    }
}
