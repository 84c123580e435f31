/*
 * Builds navigation entry lists for Mementos floors and for live field objects near the player.
 * MementosList looks up the floor by major and minor and the map for the current spot, and returns
 * an empty list if either is missing. Otherwise it wraps the floor, map and player position in a
 * MementosView, whose Near and Down helpers filter and place each candidate point, and switches on
 * the category to pick what to list. LiveShadows reads the shared _symbols collection, and
 * LiveLoot merges available loot points with closed chests. Every entry uses the same long
 * positional constructor and differs only in name, point, a few flags and an index slot.
 */
using System.Numerics;
using p5r.accessibility.Native;
namespace p5r.accessibility.Components.Navigation;
internal partial class FieldNavigator
{
    // Mementos: pickups whose containing floorpart is on the road. On a blank
    // we also require the player nearby - the rowset is the whole archipelago,
    // but a blank is one chamber's handler.
    static List<Entry> MementosList(Here h, Cat cat)
    {
        // Every early return hands back this empty list, never null, so callers can always
        // enumerate the result.
        var r = new List<Entry>();
        // Null means this major/minor pair has no Mementos floor state, and no category yields
        // anything.
        var ms = MementosFloor.For(h.Major, h.Minor);
        if (ms == null) return r;
        var map = MapFor(h);
        if (map == null) return r;
        var here = new Vector3(h.X, h.Y, h.Z);
        // Bundles everything the range and placement checks need, so the case branches below call
        // only v.Near, v.Down and the view's live-filters.
        var v = new MementosView { s = ms, h = h, map = map, here = here };
        switch (cat)
        {
            case Cat.Items:
                // Pickups on the road near the player, flowers named as such.
                for (var i = 0; i < ms.Pickups.Count; i++)
                {
                    var p = ms.Pickups[i];
                    // Only untaken pickups on the road and near the player pass. The entry's point
                    // comes from v.Down rather than the raw pickup position, and index i is stored
                    // so the entry can refer back to this pickup.
                    if (!p.OnRoad || p.Taken || !v.Near(p.X, p.Z)) continue;
                    var d = v.Down(p.X, p.Y, p.Z);
                    r.Add(new(p.Kind == MementosFloor.PickupKind.Flower ? "Flower" : "Item", false, new(){new(d.X, d.Y, d.Z)}, false, false, false, false, false, null, null, default, null, -1, false, i, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                }
                // A second pass appends stamps after all other items. Unlike the first pass it
                // needs no OnRoad check, keeps the raw position, and sets the flag in the
                // seventeenth argument to true.
                for (var i = 0; i < ms.Pickups.Count; i++)
                {
                    var p = ms.Pickups[i];
                    if (p.Kind != MementosFloor.PickupKind.Stamp || p.Taken || !v.Near(p.X, p.Z)) continue;
                    r.Add(new("Stamp podium", false, new(){new(p.X, p.Y, p.Z)}, false, false, false, false, false, null, null, default, null, -1, false, i, -1, true, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                }
                break;
            // Chests are listed on their own. They are filtered like items but without the road
            // test, and placed with v.Down.
            case Cat.Treasures:
                for (var i = 0; i < ms.Pickups.Count; i++)
                {
                    var p = ms.Pickups[i];
                    if (p.Kind != MementosFloor.PickupKind.Chest || p.Taken || !v.Near(p.X, p.Z)) continue;
                    var d = v.Down(p.X, p.Y, p.Z);
                    r.Add(new("Chest", false, new(){new(d.X, d.Y, d.Z)}, false, false, false, false, false, null, null, default, null, -1, false, i, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                }
                break;
            case Cat.Actions:
                // Exit car: leave it while inside, board it from outside -
                // one or the other, never both.
                if (ms.InCar)
                {
                    // A null or empty prompt name suppresses the entries entirely, because an
                    // entry needs a name to announce.
                    var n = CheckPrompt.NameOf(1, 12);
                    if (n != null && n.Length > 0)
                        foreach (var g in MementosFloor.GetOutSpots(ms))
                            r.Add(new Entry(n, false, new(){new(g.X, g.Y, g.Z)}, false, false, false, true, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                }
                else if (ms.Car is Vector3 car)
                {
                    var bn = CheckPrompt.NameOf(1, 13);
                    if (bn != null && bn.Length > 0)
                    {
                        // A null result from the view drops the entry. The 900 is passed straight
                        // to v.Near together with the car position.
                        var sp = v.Near(car, 900f);
                        if (sp != null) r.Add(new Entry(bn, false, new(){new(sp.Value.X, sp.Value.Y, sp.Value.Z)}, false, false, false, true, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                    }
                }
                break;
            case Cat.Interactables:
                // Jose: a spot in front of him, on the piece he stands on.
                if (ms.Jose is Vector3 jose)
                {
                    var jn = CheckPrompt.NameOf(5, JoseName);
                    if (jn != null && jn.Length > 0)
                    {
                        // PieceAt yields a negative index when Jose stands on no piece, and then
                        // he is skipped. The index selects the piece that Toward uses to step in
                        // front of him.
                        var i = MementosFloor.PieceAt(ms.Pieces, ms.Half, jose.X, jose.Z);
                        if (i >= 0)
                        {
                            var c = v.Near(MementosFloor.Toward(jose, ms.Pieces[i], JoseFront), PairNearCm);
                            if (c != null)
                                r.Add(new(jn, false, new(){new(c.Value.X, c.Value.Y, c.Value.Z)}, false, false, false, false, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                        }
                    }
                }
                // Only walls that WeakWallLive accepts are listed, each at its stored position.
                foreach (var w in ms.WeakWalls.Where(v.WeakWallLive))
                    r.Add(new("Weak wall", false, new(){new(w.X, w.Y, w.Z)}, false, false, false, false, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                break;
            case Cat.Doors:
                // Gates are kept only while BreakLive accepts them. This is the only category that
                // sets the eighth constructor flag.
                foreach (var b in ms.ClosedGates.Where(v.BreakLive))
                    r.Add(new("Chained door", false, new(){new(b.X, b.Y, b.Z)}, false, false, false, false, true, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                break;
            case Cat.Exits:
                // Escalators yields a direction flag with each point. The flag picks the label,
                // and the second argument is true here alone, for exits.
                foreach (var (down, p) in MementosFloor.Escalators(ms))
                {
                    var at = v.Near(p, GrappleDownCm);
                    if (at != null) r.Add(new(down ? "Escalator down" : "Escalator up", true, new(){new(at.Value.X, at.Value.Y, at.Value.Z)}, false, false, false, false, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                }
                break;
            case Cat.Unexplored:
                // Openings is computed from both the map and the floor state, and each opening
                // gets the shared unexplored label.
                foreach (var p in MementosFloor.Openings(map, ms))
                    r.Add(new(UnexploredName, false, new(){new(p.X, p.Y, p.Z)}, false, false, false, false, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                break;
            case Cat.Marks:
                // The target, for as long as it waits on this floor.
                if (DungeonTable.TargetWaitsHere())
                    foreach (var t in ms.Pieces.Where(p => p.ModelMinor == 209))
                        r.Add(new("Target", false, new(){new(t.X, t.Y, t.Z)}, false, false, false, false, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                // Custom bookmarks are keyed by division as well as floor, and they follow any
                // target entries.
                foreach (var m in CustomBookmarks.For(h.Major, h.Minor, h.Div))
                    r.Add(new(m.Name, false, new(){new(m.X, m.Y, m.Z)}, false, false, false, false, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
                break;
        }
        return r;
    }
    /// <summary>
    /// Unlike the Items case, this applies no distance or road filter, so it reports every untaken
    /// stamp on the floor.
    /// </summary>
    static IEnumerable<Entry> MementosStamps(Here h)
    {
        // Stamp podia still standing on the floor.
        var ms = MementosFloor.For(h.Major, h.Minor);
        if (ms == null) return Enumerable.Empty<Entry>();
        // The indexed Select keeps each pickup's position in the full list, so t.i matches the
        // index the Items case stores.
        return ms.Pickups.Select((p, i) => (p, i)).Where(t => t.p.Kind == MementosFloor.PickupKind.Stamp && !t.p.Taken)
            .Select(t => new Entry("Stamp podium", false, new(){new(t.p.X, t.p.Y, t.p.Z)}, false, false, false, false, false, null, null, default, null, -1, false, t.i, -1, true, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
    }
    // Every shadow the field has spawned within range of the player.
    static List<Entry> LiveShadows(Here h)
    {
        var r = new List<Entry>();
        // When TryGet returns false, nothing in _symbols is read and no shadows are listed.
        if (!Shadows.TryGet(_symbols)) return r;
        // Strengths only speak once the Third Eye is held.
        var eye = Field.ThirdEyeHeld() ? Shadows.EyeContext() : null;
        foreach (var m in _symbols)
            if ((m.X - h.X) * (m.X - h.X) + (m.Z - h.Z) * (m.Z - h.Z) <= 3500f * 3500f)
            {
                // The Treasure Demon check wins over Kind, so a demon of kind 2 is still called
                // Treasure Demon.
                var name = m.TreasureDemon ? "Treasure Demon" : m.Kind == 2 ? "Shadow, Savage" : "Shadow";
                // A strength word is computed only when eye is non-null and deconstructs, the
                // symbol is not a Treasure Demon, and MaxLevel is positive.
                var eyeStr = eye is var (charId, ctr, instaPct) && !m.TreasureDemon && m.MaxLevel > 0
                    ? EyeColours.Word(charId, m.MaxLevel, ctr, instaPct, m.NoInstaKill) : null;
                // Besides the point, shadows carry their facing pair, slot, demon flag and
                // strength word, which are fields that every other entry leaves at their defaults.
                r.Add(new(name, false, new(){new(m.X, m.Y, m.Z)}, false, false, false, false, false, null, null, (m.FacingX, m.FacingZ), null, m.Slot, m.TreasureDemon, -1, -1, false, 0, false, eyeStr, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false));
            }
        return r;
    }
    // Loot: treasure points still available, and chests still closed.
    static List<Entry> LiveLoot(Here h) => LootSpots.For(h.Major, h.Minor, h.Div).Where(LootSpots.Available).Select(l => new Entry(l.Name, false, new(){new(l.X, l.Y, l.Z)}, false, false, false, false, false, null, null, default, null, -1, false, l.ObjectId, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false))
        .Concat(ChestSpots.For(h.Major, h.Minor, h.Div).Where(ChestSpots.Closed).Select(c => new Entry(c.Name, false, new(){new(c.X, c.Y, c.Z)}, true, false, false, false, false, null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, false, false, false, -1, -1, -1, false, false)))
        .ToList();
}
