using System.Numerics;
using p5r.accessibility.Audio;
using p5r.accessibility.Native;
using p5rpc.lib.interfaces;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator
{
    // ------------------------------------------------------------------

    /// <summary>The route in order, one per step, all doors counted once.</summary>
    internal static string ViaWords(System.Collections.Generic.IReadOnlyList<string> actions)
    {
        var groups = new System.Collections.Generic.List<string>();
        for (int i = 0; i < actions.Count;)
        {
            int j = i;
            while (j < actions.Count && actions[j] == actions[i])
            {
                j++;
            }
            // Only neighbouring repeats are merged, so ["door", "door", "stairs", "door"] reads
            // "door 2 times, stairs, door". An empty list gives an empty string.
            groups.Add(j - i == 1 ? actions[i] : $"{actions[i]} {j - i} times");
            i = j;
        }
        return string.Join(", ", groups);
    }

    /// <summary>A route's walked legs plus the span of each action between them; null where a leg can't be walked.</summary>
    private static float? RouteLength(WalkMap map, Here h, Entry e)
    {
        var sx = new System.Numerics.Vector3(h.X, h.Y, h.Z);
        var raw = Target(e, h);
        var dest = new System.Numerics.Vector3(raw.X, raw.Y, raw.Z);
        if (_via.ContainsKey(e))
        {
            var steps = RoutePlanner.Plan(map, sx, dest, EdgesFor(h, map));
            // A plan of one step or none is measured as a plain path with the entry's avoid set.
            if (steps != null && steps.Count > 1)
            {
                float total = 0;
                var at = sx;
                foreach (var step in steps)
                {
                    var leg = map.PathLength(at, step.Goal);
                    if (leg == null)
                    {
                        // One unwalkable leg makes the whole route unknown rather than partly
                        // counted.
                        return null;
                    }
                    // Each step adds the walked leg to its start plus the action's own span from
                    // start to landing.
                    total += leg.Value + Span(step);
                    // The next leg is walked from where the action lands, not from where it began.
                    at = step.Land;
                }
                return total;
            }
        }
        return map.PathLength(sx, dest, AvoidOf(e));
    }

    /// <summary>
    /// A step with no action adds nothing.
    /// </summary>
    private static float Span(RoutePlanner.Step step) =>
        step.Action == null ? 0 : Vector3.Distance(step.Goal, step.Land);

    /// <summary>Whether something landed where no one on foot can go - inside the walk map's cover but on no island.</summary>
    internal static bool LandsNowhere(WalkMap map, Vector3? landing) =>
        landing is { } l && map.MovingCovers(l) && map.IslandOf(l, 100f) < 0;

    /// <summary>
    /// How far it is to walk there along the floor. An action's landing is first tried with a tight allowance;
    /// the wider one is only used when the landing is on no island.
    /// </summary>
    internal static float? WalkTo(WalkMap map, WalkMap.DistanceField field, Vector3 at, bool action)
    {
        if (!action)
        {
            return map.RouteDistance(field, at, 300f);
        }
        var near = map.RouteDistance(field, at, 100f);
        if (near != null)
        {
            return near;
        }
        // If the tight try fails but the landing is on an island, that island isn't reachable, so
        // the wider allowance isn't tried. It could snap to a different island.
        return map.IslandOf(at, 100f) >= 0 ? null : map.RouteDistance(field, at, 300f);
    }

    /// <summary>
    /// What the list is made of right now. This is the same thing every press reads, so the key stays where
    /// it was put and the index is only looked up.
    /// </summary>
    private static System.Collections.Generic.List<Entry> CurrentList(Here h)
    {
        var list = ListFor(h, Current(Field.IsMetaverse(h.Major)));
        _index = list.FindIndex(e => KeyOf(e) == _selectedKey);
        // The sort moves an entry when its target comes into view, and levels come and go; the key then changes
        // its index but not the entry, so find it by its source.
        if (_index < 0 && _selectedKey.StartsWith("runner#", System.StringComparison.Ordinal))
        {
            // "runner#" is 7 characters, so a last '#' past index 7 means a second '#' with
            // something between. For "runner#12#3" the prefix "runner#12#" matches the same source
            // at any index.
            int hash = _selectedKey.LastIndexOf('#');
            if (hash > 7)
            {
                var who = _selectedKey[..(hash + 1)];
                _index = list.FindIndex(e => KeyOf(e).StartsWith(who, System.StringComparison.Ordinal));
                if (_index >= 0)
                {
                    // Taking the new key means later presses find it directly.
                    _selectedKey = KeyOf(list[_index]);
                }
            }
        }
        return list;
    }

    private static System.Collections.Generic.List<Entry> ListFor(Here h, Cat cat)
    {
        var all = NumberedList(h, cat);
        // What the fog has hidden stays hidden here, unless the no-fog test setting is on
        if (cat is not (Cat.Shadows or Cat.Here or Cat.Routes)
            && Field.IsMetaverse(h.Major) && !MementosFloor.IsGenerated(h.Major, h.Minor)
            && !ModSettings.GetBool(TestNoFogKey, false)
            && PalaceMap.For(h.Major, h.Minor, h.Div, false) is { } fogMap)
        {
            int was = all.Count;
            // The floor the hero's on (where the list is read) says which of the two is wanted,
            // so a draw between floors doesn't say a level on the floor it connects to.
            var mine = RoomGuide.Space(h.Major, h.Minor, h.Div, Places)?.Room;
            // Each entry keeps only the spots the fog map lets through, and one with none left is
            // dropped.
            var filter = new SpotFilter { mine = mine, list = new ListContext { h = h, map = fogMap, cat = cat } };
            all = all.Select(filter.Trimmed).Where(e => e.Spots.Count > 0).ToList();
            if (all.Count < was)
            {
                Utils.LogDebug($"[Nav] fog hides {was - all.Count} of {was} in {cat}");
            }
        }
        if (cat == Cat.Shadows)
        {
            // Shadows are never routed, so the route tables are emptied. Describe then falls back
            // to the straight line for them.
            _walk.Clear();
            _spot.Clear();
            _via.Clear();
            _noRoute.Clear();
        }
        var list = cat == Cat.Shadows ? null : ByRoute(h, all);
        // Used when Shadows skip routing or ByRoute gives no order.
        list ??= all.OrderBy(e => Distance(e, h)).ToList();
        // Puzzle rows go in the order their table gives them
        if (cat == Cat.Puzzle)
        {
            // Rows with no table entry go last. OrderBy is stable, so ties keep the distance
            // order.
            return list.OrderBy(e => e.PuzzleRow >= 0 ? DigitRows.Order(FieldTargets.DigitRowTable()[e.PuzzleRow]) : int.MaxValue).ToList();
        }
        // One that's only reached through another goes after the ones it's reached from.
        return cat == Cat.Palace ? list.OrderBy(e => e.Hops).ToList() : list;
    }

    /// <summary>True when this spot leads to the safe room and the nearest safe-room mark hasn't been revealed yet.</summary>
    private static bool SafeRoomUnmarked(Here h, PalaceMap.Map map, (float X, float Y, float Z) at)
    {
        _palaceDoors ??= FieldTargets.PalaceExits();
        if (!PalaceGraph.LeadsToSafeRoom(_palaceDoors, h.Major, h.Minor, at.X, at.Z, SafeRoomMinorOf))
        {
            return false;
        }
        // The mark nearest by squared distance is the one checked. With no marks, the pattern
        // fails and the answer is false.
        var nearest = map.Marks?.Where(i => i.Type == 4).MinBy(i => (i.X - at.X) * (i.X - at.X) + (i.Z - at.Z) * (i.Z - at.Z));
        return nearest is { Shown: false };
    }

    private static System.Collections.Generic.List<Entry> Numbered(System.Collections.Generic.List<Entry> all)
    {
        var items = new System.Collections.Generic.List<SameNames.Item>(all.Count);
        foreach (var e in all)
        {
            // An entry with no spots is placed at the origin for numbering.
            var p = e.Spots.Count > 0 ? e.Spots[0] : default;
            // An NPC is placed where its talk script has it standing, where that's known
            int s = e.NpcId >= 0 ? _npcSpots.FindIndex(n => n.Model == e.NpcId) : -1;
            if (s >= 0)
            {
                p = (_npcSpots[s].X, _npcSpots[s].Y, _npcSpots[s].Z);
            }
            items.Add(new SameNames.Item(BaseName(e.Name), p.X, p.Z, e.ShadowSlot));
        }
        var numbers = SameNames.Numbers(items);
        // Only entries whose number changed are copied.
        return all.Select((e, i) => numbers[i] == e.Number ? e : e with { Number = numbers[i] }).ToList();
    }

    private static Entry AsListed(Here h, Entry e)
    {
        // A Shadow is returned as it is
        if (e.ShadowSlot >= 0)
        {
            return e;
        }
        var key = KeyOf(e);
        // An entry not found in its listed category is returned unchanged.
        return NumberedList(h, ListedCat(h, e)).FirstOrDefault(x => KeyOf(x) == key) ?? e;
    }

    /// <summary>The category the list this entry is in is read by, without reading it.</summary>
    private static Cat ListedCat(Here h, Entry e)
    {
        var metaverse = Field.IsMetaverse(h.Major);
        // The order decides overlaps. A story entry is always Marks, and a metaverse entry that's
        // both door and action goes to Doors.
        return e.Story ? Cat.Marks
            : e.PuzzleRow >= 0 || (metaverse && e.Lever) ? Cat.Puzzle
            : e.IsNpc ? Cat.Npcs
            : e.IsExit ? Cat.Exits
            : e.IsPlace ? Cat.Places
            : metaverse && e.IsDoor ? Cat.Doors
            : metaverse && e.IsAction ? Cat.Actions
            : Cat.Interactables;
    }

    /// <summary>A category's entries, without actions nobody can reach, with like names numbered apart.</summary>
    private static System.Collections.Generic.List<Entry> NumberedList(Here h, Cat cat)
    {
        var all = Unsorted(h, cat);
        if (Field.IsMetaverse(h.Major) && MapFor(h) is { } walk)
        {
            // An action that lands where nobody on foot can go isn't listed
            all = all.Where(e => !e.IsAction || e.IsDoor || !LandsNowhere(walk, e.Pair)).ToList();
        }
        // Pics and Diagrams are never numbered.
        return cat is Cat.Pics or Cat.Diagrams ? all : Numbered(all);
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// A puzzle row's label where the entry has one; otherwise the name with its number, so like things are
    /// told apart.
    /// </summary>
    private static string Label(Entry e)
    {
        if (e.PuzzleRow >= 0 && e.PuzzleRow < FieldTargets.DigitRowTable().Count)
        {
            return DigitRowWatch.Label(FieldTargets.DigitRowTable()[e.PuzzleRow], e.Name);
        }
        if (e.Number > 0 && e.Name.Length > 0)
        {
            var baseName = BaseName(e.Name);
            // The number goes between the base name and the rest: "Chest, empty" numbered 2 reads
            // "Chest 2, empty".
            return $"{baseName} {e.Number}{e.Name[baseName.Length..]}";
        }
        return e.Name;
    }

    /// <summary>Name up to the comma - enough to count like things without listing every reading.</summary>
    private static string BaseName(string name)
    {
        int comma = name.IndexOf(", ", System.StringComparison.Ordinal);
        // A comma at the very start isn't taken as one, so the whole name is kept.
        return comma > 0 ? name[..comma] : name;
    }

    /// <summary>
    /// What to say about one entry: its name, its heading, how far it is to walk, its height, which way it
    /// faces, notes on its route and its place in the list.
    /// </summary>
    private static string Describe(Entry e, Here h, int index = -1, int count = 0)
    {
        var at = Target(e, h);
        var dx = at.X - h.X;
        var dz = at.Z - h.Z;
        // Positions are in centimetres. dx 300 and dz 400 give 5 metres.
        float straight = MathF.Sqrt(dx * dx + dz * dz) / 100f;

        // The route's length where there's a walking map, else the straight line
        float raw = _walk.TryGetValue(e, out var path)
            ? (MapFor(h) is { } hit && RouteLength(hit, h, e) is { } resolved ? resolved : path) / 100f
            : straight;
        var meters = raw < ZoneSameCm ? $"{raw:F1} meters" : $"{raw:F0} meters";
        // Under half a metre in a straight line reads "here" rather than a heading.
        var to = straight < 0.5f ? "here" : Compass.Toward(dx, dz);
        var via = "";
        if (e.OutOfReach)
        {
            via = ", out of reach";
        }
        else if (_via.TryGetValue(e, out var floors))
        {
            via = ", via " + floors;
        }
        else if (_noRoute.Contains(e))
        {
            via = ", no walking route";
        }
        if (Sealed(h, e))
        {
            // Prefixes stack in front of the route note, giving ", off, sealed, via …".
            via = ", sealed" + via;
        }
        if (e.Off)
        {
            via = ", off" + via;
        }
        // A Shadow also says which way it faces
        var facing = e.ShadowSlot >= 0 ? ShadowFacing.Words(at.X, at.Z, e.Facing.X, e.Facing.Z, h.X, h.Z) : null;
        var turned = facing == null ? "" : ", " + facing;
        // Entries with a goal, or read with a negative index, don't give their place in the list.
        var position = e.Goal.HasValue || index < 0 ? "" : $", {index + 1} of {count}";
        return $"{Spoken(e, h, at)}, {to}, {meters}{Height(h, at)}{turned}{via}{position}";
    }

    /// <summary>True when a shown seal mark on the map keeps this entry shut.</summary>
    private static bool Sealed(Here h, Entry e)
    {
        if (!Field.IsMetaverse(h.Major) || PalaceMap.For(h.Major, h.Minor, h.Div, false) is not { } map)
        {
            return false;
        }
        return map.Icons.Any(i => i.Type == 12 && i.Shown && SealedBy(i.X, i.Z).Any(owned => SameThing(owned, e)));
    }

    /// <summary>The entries a seal mark at this spot keeps shut.</summary>
    private static System.Collections.Generic.List<Entry> SealedBy(float x, float z)
    {
        var all = _present.Select(e => (Entry: e, P: e.Spots.MinBy(s => (s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z)))).ToList();
        var owned = MarkRules.Sealed((x, z), all.Select(n => (n.P.X, n.P.Z, !n.Entry.IsNpc && !n.Entry.IsDoor && !n.Entry.IsAction && !n.Entry.Story, n.Entry.Name)).ToList(), 300f);
        return all.Where((_, i) => owned[i]).Select(n => n.Entry).ToList();
    }

    /// <summary>Same name, standing at the same spot.</summary>
    private static bool SameThing(Entry a, Entry b) =>
        a.Name == b.Name && a.Spots.Any(s => b.Spots.Any(p => MathF.Abs(s.X - p.X) < 1f && MathF.Abs(s.Z - p.Z) < 1f));

    /// <summary>
    /// The label with its colour and extras; a door also says whether it's open or locked.
    /// </summary>
    private static string Spoken(Entry e, Here h, (float X, float Y, float Z) p)
    {
        var name = Label(e);
        if (e.Colour != null)
        {
            name = $"{e.Colour} {name}";
        }
        if (e.Heard)
        {
            name += ", heard";
        }
        if (e.RightLever && Field.ThirdEyeHeld())
        {
            name += RightLeverWord;
        }
        // An empty name returns early, before its first letter would be indexed.
        if (!e.IsDoor || name.Length == 0)
        {
            return name;
        }
        var prefix = DoorStates.Of(h.Major, h.Minor, p.X, p.Z) switch
        {
            DoorStates.State.Passed => "Open ",
            DoorStates.State.Locked => "Locked ",
            _ => "",
        };
        // Lower-cases only the first letter after the prefix: "Red door" becomes "Locked red
        // door".
        return prefix == "" ? name : prefix + char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>Above or below, where the floor there is more than 1.5 metres off the hero's.</summary>
    private static string Height(Here h, (float X, float Y, float Z) p)
    {
        // The event's own height can be the sphere's, which is lower than wherever it's attached
        var at = p.Y;
        if (MapFor(h) is { } field && field.TrySnap(new Vector3(p.X, p.Y, p.Z), out var node, 8))
        {
            // Where the spot snaps to a node, that node centre's height replaces the event's.
            at = field.CentreOfNode(node).Y;
        }
        var drop = at - h.Y;
        // 150 centimetres is the 1.5 metres either way.
        return drop > 150 ? ", above" : drop < -150 ? ", below" : "";
    }

    // ------------------------------------------------------------------

    // dir 1 = next, -1 = previous; jump goes to the first or last
    private static void Step(IFlowCaller f, int dir, bool jump = false)
    {
        if (!TryLocate(f, out var h))
        {
            return;
        }
        Rebuild(f, h);
        RefreshNpcs(h);
        if (_category == Cat.Palace)
        {
            // The palace category isn't stepped through; go back to exits
            _category = Cat.Exits;
            _selectedKey = "";
        }
        var list = CurrentList(h);
        if (list.Count == 0)
        {
            var cat = Current(Field.IsMetaverse(h.Major));
            Speech.SayAsync(cat == Cat.Shadows ? "No Shadows near." : $"No {CategoryName(cat).ToLowerInvariant()} here.");
            return;
        }
        var was = _index;
        // A jump back goes to the first entry and forward to the last. With nothing selected, next
        // starts at the first and previous at the last. Otherwise it's clamped and never wraps.
        _index = jump
            ? (dir < 0 ? 0 : list.Count - 1)
            : _index < 0 ? (dir > 0 ? 0 : list.Count - 1)
            : Math.Clamp(_index + dir, 0, list.Count - 1);
        // Skip entries that share the key of the one just left
        if (!jump && was >= 0)
        {
            // Moves on past copies of the key just left, but stops at either end of the list.
            while (_index != was && KeyOf(list[_index]) == KeyOf(list[was] ) && _index + dir >= 0 && _index + dir < list.Count)
            {
                _index += dir;
            }
        }
        // Landing only on another copy of it counts as not moving
        if (was >= 0 && _index != was && KeyOf(list[_index]) == KeyOf(list[was]))
        {
            // If only copies remain up to the end, the selection stays where it was, so it counts
            // as the edge.
            _index = was;
        }
        _selectedKey = KeyOf(list[_index]);
        // Not moving means the list's edge was hit, so the edge sound plays before the spot sound.
        if (was >= 0 && was == _index)
        {
            UiSounds.Edge?.Play();
            SpotSound(list[_index], h);
        }
        else
        {
            Sound(list[_index], h);
        }
        Speech.SayAsync(Describe(list[_index], h, _index, list.Count));
    }

    // dir 1 = next category, -1 = previous; empty categories are skipped
    private static void Category(IFlowCaller f, int dir)
    {
        if (!TryLocate(f, out var h))
        {
            return;
        }
        Rebuild(f, h, true);
        RefreshNpcs(h);
        var metaverse = Field.IsMetaverse(h.Major);
        var order = Order(metaverse);
        int at = System.Array.IndexOf(order, Current(metaverse));
        if (at < 0)
        {
            // With no known current category, start beside Exits. Forward then lands on the one
            // after Exits, and back lands on Exits itself.
            at = System.Array.IndexOf(order, Cat.Exits) + (dir <= 0 ? 1 : 0);
        }
        System.Collections.Generic.List<Entry>? found = null;
        // Each category is tried at most once, the current one last, so a full loop of empties
        // ends in "Nothing here".
        for (int tries = 0; tries < order.Length && found == null; tries++)
        {
            // The double modulo wraps both ways. With 5 categories, stepping back from 0 gives (-1
            // % 5 + 5) % 5 = 4.
            at = ((at + dir) % order.Length + order.Length) % order.Length;
            var list = ListFor(h, order[at]);
            if (list.Count > 0)
            {
                _category = order[at];
                found = list;
            }
        }
        if (found == null)
        {
            Speech.SayAsync("Nothing here.");
            return;
        }
        _index = 0;
        _selectedKey = KeyOf(found[0]);
        UiSounds.Category?.Play();
        SpotSound(found[0], h);
        Speech.SayAsync($"{CategoryName(_category)}, {found.Count}. {Describe(found[0], h, 0, found.Count)}");
    }

    /// <summary>Whether teleporting to the selected entry is switched on.</summary>
    internal static bool TeleportOn => ModSettings.GetBool(TeleportKey, false);

    private static void GoToEntry(IFlowCaller f)
    {
        if (!TeleportOn)
        {
            return;
        }
        // Any drive or walk is stopped before the hero is moved.
        _drive.Stop();
        _walker.Stop();
        if (!TryLocate(f, out var h))
        {
            return;
        }
        Rebuild(f, h);
        var list = CurrentList(h);
        if (_index < 0 || _index >= list.Count)
        {
            Speech.SayAsync("Nothing selected.");
            return;
        }
        var e = list[_index];
        var raw = Target(e, h);
        var at = OffWalls(h, new Vector3(raw.X, raw.Y, raw.Z));
        f.FLD_MODEL_SET_TRANSLATE(h.Pc, at.X, at.Y, at.Z, 0);
        Flow.Settle();
        Utils.Log($"[Nav] teleport to '{Label(e)}' ({at.X:F1}, {at.Y:F1}, {at.Z:F1}) from ({h.X:F1}, {h.Y:F1}, {h.Z:F1})");
        Speech.SayAsync($"At {Label(e)}.");
    }

    private static void ReadEntry(IFlowCaller f)
    {
        if (!TryLocate(f, out var h))
        {
            return;
        }
        Rebuild(f, h);
        RefreshNpcs(h);
        var list = CurrentList(h);
        if (_index < 0 || _index >= list.Count)
        {
            Speech.SayAsync("Nothing selected.");
            return;
        }
        var e = list[_index];
        var at = Target(e, h);
        SpotSound(e, h);
        // Spoken directions along the walking map, where there is one
        string? guide = null;
        if (MapFor(h) is { } here)
        {
            guide = RouteGuide.Directions(here, new Vector3(h.X, h.Y, h.Z),
                new Vector3(at.X, at.Y, at.Z), EdgesFor(h, here), AvoidOf(e));
        }
        // Without a walking map or directions, the full description is read instead.
        Speech.SayAsync(guide is null ? Describe(list[_index], h, _index, list.Count)
            : Spoken(e, h, at) + ". " + guide);
    }
}
