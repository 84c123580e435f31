/*
 * Builds the navigator's destination lists from several sources: the palace map's icons and
 * way-out marks, cover spots to hide at, stairs in the player's room, and fog areas not yet
 * revealed. Most marks are snapped onto open points of the live walk map for the player's floor.
 * Each builder takes the player's position and returns entries. WithMapMarks and WithWayOutMarks
 * append to a list they are given, skipping marks near entries already listed or present. Sound
 * and SpotSound then play a cue for a chosen entry, picking its kind from the entry's fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using p5r.accessibility.Audio;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>A destination set for the current dungeon: the doors and stairs to leave by, and the objective to head for.</summary>
internal partial class FieldNavigator
{
	/// <summary>The palace map's marks not listed yet, bar the objective; a sealed door is left out where an entry already stands at what it seals.</summary>
	static List<Entry> WithMapMarks(Here h, List<Entry> list)
	{
		// MapMarks runs with realWorld false here, so these marks come from the palace map alone.
		foreach (var mark in MapMarks(h))
			if (mark.Name == ObjectiveMark) continue; else
		{
			var p = mark.Spots[0];
			var isDoor = mark.Name.EndsWith("Door");
			// A mark within 90 units of any listed entry counts as already listed; marks added
			// earlier in this loop count too, since the list grows as it goes.
			if (list.Any(e => Distance(e.Spots[0], p) < 90f)) continue;
			// Doors use a far wider radius, 700 units, against every spot of the present entries,
			// not just the first.
			if (isDoor && _present.Any(e => e.Spots.Any(s => Distance(s, p) < 700f))) continue;
			if (mark.Name == SealedMark)
			{
				// SealedBy gets the mark's X and Z. The sealed mark is dropped when some other
				// listed entry lies within 120 units of any point it returns.
				var owned = SealedBy(p.Item1, p.Item3);
				if (owned is { Count: > 0 } && list.Any(e => e.Name != SealedMark && owned.Any(s => Distance(e.Spots[0], s) < 120f))) continue;
			}
			list.Add(mark);
		}
		return list;
	}

	/// <summary>The straight distance between two points, height included.</summary>
	static float Distance((float X, float Y, float Z) a, (float X, float Y, float Z) b) =>
		MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

	/// <summary>The straight distance from a point to the nearest spot of an entry.</summary>
	static float Distance((float X, float Y, float Z) a, Entry e) => e.Spots.Min(s => Distance(a, s));

	/// <summary>How far an entry's nearest spot lies from the player, on the ground.</summary>
	static float Distance(Entry e, Here h)
	{
		// Height is ignored, unlike the three-axis overload: a player at (0,500,0) and a spot at
		// (300,0,400) are 500 apart.
		var p = e.Nearest(h);
		return MathF.Sqrt((p.X - h.X) * (p.X - h.X) + (p.Z - h.Z) * (p.Z - h.Z));
	}

	/// <summary>The hiding spots on this floor, kept to where the player stands.</summary>
	static List<Entry> HidingList(Here h)
	{
		var hm = MapFor(h);
		if (hm is null) return [];
		var cur = new Vector3(h.X, h.Y, h.Z);
		var walk = hm.DistancesFrom(cur);
		var sp = RoomGuide.Map;
		// The player's room is used only when the room map covers this same Major and Minor;
		// otherwise only walking distance decides.
		var mine = sp is { } && sp.Major == h.Major && sp.Minor == h.Minor ? sp.Walk.SpaceAt(sp.Rooms, cur) : null;
		bool Listed(Vector3 l)
		{
			// A spot in the player's room, or within 100 units of it, is kept without any walking
			// check.
			if (mine is not null && (sp.Walk.SpaceAt(sp.Rooms, l) == mine || WalkMap.InOrBeside(mine, l, 100f))) return true;
			if (walk is null) return false;
			// The walk distance must resolve within 300 units of the spot and come to at most
			// HideNearCm.
			var d = hm.WalkDistance(walk, l, 300f);
			return d is { } c && c <= HideNearCm;
		}
		var result = new List<Entry>();
		foreach (var cover in CoverSpots.For(h.Major, h.Minor, h.Div))
		{
			// A stand point on no walk-map island within 60 units cannot be reached, so it is
			// skipped.
			if (hm.IslandOf(cover.Stand, 60f) < 0 || !Listed(cover.Stand)) continue;
			var inward = new Vector2(-cover.Facing.X, -cover.Facing.Z);
			(float, float)? toward = inward.LengthSquared() > 0.01f ? (inward.X / inward.Length(), inward.Y / inward.Length()) : null;
			var face = CoverWords.Face(cover.Facing);
			var key = face is null ? "Hiding spot" : $"Hiding spot, face {face}";
			// Point cover gives one spot at A; otherwise the entry spans A and B.
			result.Add(new(key, false, cover.Point ? [(cover.A.X, cover.A.Y, cover.A.Z)] : [(cover.A.X, cover.A.Y, cover.A.Z), (cover.B.X, cover.B.Y, cover.B.Z)], false, false, false, false, false, toward));
		}
		return result;
	}

	/// <summary>The authored marks on this floor of the palace map, against the live walk map.</summary>
	static List<Entry> MapMarks(Here h, bool realWorld = false)
	{
		var result = new List<Entry>();
		var map = PalaceMap.For(h.Major, h.Minor, h.Div, realWorld);
		if (map is not { Placed: true }) return result;
		var walk = MapFor(h);
		if (walk is null) return result;
		// Real World's map splits a floor's separate chunks,
		// so Real World's marks are those of the current area alone.
		var myArea = realWorld ? Array.FindIndex(map.Floors, f => f.Title == h.Area) : -1;
		var mine = realWorld ? walk.IslandOf(new(h.X, h.Y, h.Z), 300f) : -1;
		var joker = new Vector3(h.X, h.Y, h.Z);
		var onIsland = !realWorld && walk.IslandOf(joker, 200f) >= 0;
		foreach (var i in map.Icons) if (i.Shown) if (!realWorld || i.Floor == myArea)
		{
			var f = map.Floors[i.Floor];
			// The open point nearest the icon within reach, on the icon's floor.
			Vector3? Door(float within, Func<Vector3, bool> accept)
			{
				Vector3? found = null;
				var best = float.MaxValue;
				// Scans a square grid in 50-unit steps; within 200 gives 9 by 9 columns. Ranking
				// uses squared ground distance, so the nearest accepted open point wins whatever
				// its height.
				for (var dx = -within; dx <= within; dx += 50f) for (var dz = -within; dz <= within; dz += 50f)
				foreach (var q in walk.OpenPointsAt(i.X + dx, i.Z + dz, f.Low, f.High))
				{
					if (accept is not null && !accept(q)) continue;
					var d = (q.X - i.X) * (q.X - i.X) + (q.Z - i.Z) * (q.Z - i.Z);
					if (d < best) { best = d; found = q; }
				}
				return found;
			}
			if (realWorld)
			{
				// Prefers a point on the player's island within 600 units, falling back to any
				// open point within 200.
				var b = (mine < 0 ? null : Door(600f, q => walk.IslandOf(q, 300f) == mine)) ?? Door(200f, null);
				if (b is { } p) result.Add(new(i.Name, false, [(p.X, p.Y, p.Z)], false, false, false, false, false));
			}
			else if (!onIsland)
			{
				if (Door(200f, null) is { } p) result.Add(new(i.Name, false, [(p.X, p.Y, p.Z)], false, false, false, false, false));
			}
			else
			{
				// Off the player's island the icon falls back to any open point within 200 units.
				if (Door(600f, q => walk.IslandOf(q, 200f) == walk.IslandOf(joker, 200f)) is { } p)
					result.Add(new(i.Name, false, [(p.X, p.Y, p.Z)], false, false, false, false, false));
				else if (Door(200f, null) is { } v)
				{
					// The floor band is [Low, High); on that floor the icon's own X and Z are used
					// at the player's height instead of the snapped point.
					var onFloor = h.Y >= f.Low && h.Y < f.High;
					result.Add(new(i.Name, false, [onFloor ? (i.X, h.Y, i.Z) : (v.X, v.Y, v.Z)], false, false, false, false, false,
						null, null, default, null, -1, false, -1, -1, false, 0, false, null, false, null, 0, false, float.NaN, false, null, -1, false, -1, true));
				}
			}
		}
		return result;
	}

	/// <summary>The places a route leaves this level by.</summary>
	static List<Entry> WithWayOutMarks(Here h, List<Entry> exits)
	{
		var map = PalaceMap.For(h.Major, h.Minor, h.Div);
		// Needs the map placed and its Marks present; otherwise the list comes back unchanged.
		if (map is not { Placed: true, Marks: { } marks }) return exits;
		var walk = MapFor(h);
		if (walk is null) return exits;
		foreach (var i in marks)
		{
			if (!WayOutMarks.Contains(i.Type) || !i.Shown) continue;
			// Both duplicate checks measure from the mark at the player's height, so a height gap
			// between the player and an entry adds to the 400-unit test.
			if (_present.Any(e => Distance(e.Spots[0], (i.X, h.Y, i.Z)) < 400f)) continue;
			if (exits.Any(e => Distance(e.Spots[0], (i.X, h.Y, i.Z)) < 400f)) continue;
			var f = map.Floors[i.Floor];
			Vector3? b = null;
			var best = float.MaxValue;
			// Same nearest-open-point grid scan as in MapMarks, at 600 units and with no island
			// filter.
			for (var dx = -600f; dx <= 600; dx += 50) for (var dz = -600f; dz <= 600; dz += 50)
			foreach (var q in walk.OpenPointsAt(i.X + dx, i.Z + dz, f.Low, f.High))
			if ((q.X - i.X) * (q.X - i.X) + (q.Z - i.Z) * (q.Z - i.Z) is var d5 && d5 < best) { best = d5; b = q; }
			if (b is { } p) exits.Add(new(i.Name, true, [(p.X, p.Y, p.Z)], false, false, false, false, false));
		}
		return exits;
	}

	/// <summary>Stairs in the space the player stands in.</summary>
	static List<Entry> StairsList(Here h)
	{
		var set = CorridorGuide.Stairs;
		// Only the Major and Minor of the stairs set must match; Div is not checked.
		if (set.Major != h.Major || set.Minor != h.Minor) return [];
		var sp = RoomGuide.Map;
		WalkMap.Room mine;
		// Gives nothing when there is no room map for this floor or the player stands in no room.
		if (sp is not { } || sp.Major != h.Major || sp.Minor != h.Minor || sp.Walk.SpaceAt(sp.Rooms, new(h.X, h.Y, h.Z)) is not { } got) return [];
		mine = got;
		// The index is kept because Up runs parallel to Spots.
		return set.Spots.Select((s, i) => (s, i)).Where(spot => sp.Walk.SpaceAt(sp.Rooms, spot.s) == mine)
			.Select(spot =>
			{
				// Each spot says itself whether it leads up or down.
				string key = set.Up[spot.i] ? "Stairs up" : "Stairs down";
				return new Entry(key, false, [(spot.s.X, spot.s.Y, spot.s.Z)],
					false, false, false, false, false,
					null, null, default, null);
			}).ToList();
	}

	/// <summary>Doorways and invisible corridors this floor's diagram marks but the game does not yet reveal.</summary>
	static List<Entry> Unexplored(Here h)
	{
		var result = new List<Entry>();
		var map = PalaceMap.For(h.Major, h.Minor, h.Div);
		if (map is null) return result;
		var walk = MapFor(h);
		if (walk is null) return result;
		var start = new Vector3(h.X, h.Y, h.Z);
		var route = walk.DistancesFrom(start);
		var live = HitRecords.Read().Where(t => t.Sub == 14 && t.Zone.HasArea).ToList();
		var shown = new HashSet<uint>();
		float Reach(PromptZone zone, float y) =>
			route is not null && walk.RouteDistance(route, new(zone.Centre.X, y, zone.Centre.Y), 300f) is { } d ? d : 1e7f + Vector2.Distance(zone.Centre, new(h.X, h.Z));
		foreach (var area in map.Areas)
		{
			// Only areas whose flag reads false, and not yet listed, look for a live trigger.
			if (GameFlags.IsSet(area.Flag) == false && !shown.Contains(area.Flag))
			{
				HitRecords.Hit? found = null;
				var best = float.MaxValue;
				foreach (var t in live)
					if (t.Flags[3] == area.Flag && Reach(t.Zone, t.Y) is var d && d < best) { best = d; found = t; }
				// With no matching live record, fog triggers are found by floor code: Major 5,
				// Minor 12, Div 1 gives "F005_012_01".
				if (found is null)
					foreach (var trigger in FieldTargets.FogTriggers($"F{h.Major:D3}_{h.Minor:D3}_{h.Div:D2}", area.Flag))
						if (HitRecords.TryLive(trigger, out var zone, out var y) && zone.HasArea && Reach(zone, y) is var d && d < best)
						{ best = d; found = new HitRecords.Hit(zone, y, 0, 0, 0, Array.Empty<uint>()); }
				if (found is { } hit)
				{
					// Recording the flag keeps the fogged pass below from listing this area a
					// second time.
					shown.Add(area.Flag);
					result.Add(new(UnexploredName, false, [(hit.Zone.Centre.X, hit.Y, hit.Zone.Centre.Y)], false, false, false, false, false, Reveal: hit.Zone));
					continue;
				}
			}
			// Areas still fogged, or unset with no trigger found, fall back to sample points
			// across the area.
			if (PalaceMap.Fogged(area.Flag) && !shown.Contains(area.Flag))
			{
				Vector3? nearest = null, routed = null;
				var best = float.MaxValue;
				var routedBest = float.MaxValue;
				foreach (var q in PalaceMap.Samples(map, area, walk, 80))
				{
					if (map.RevealedAt(q.X, q.Y, q.Z)) continue;
					if (route is not null && walk.RouteDistance(route, q, 300f) is { } d && d < routedBest) { routedBest = d; routed = q; }
					var d2 = (q.X - h.X) * (q.X - h.X) + (q.Z - h.Z) * (q.Z - h.Z);
					if (d2 < best) { best = d2; nearest = q; }
				}
				// A point with a route beats the nearest point on the ground.
				if ((routed ?? nearest) is { } p) result.Add(new(UnexploredName, false, [(p.X, p.Y, p.Z)], false, false, false, false, false));
			}
		}
		return result;
	}

	/// <summary>
	/// Plays the item sound when one is loaded, then the spot cue.
	/// </summary>
	static void Sound(Entry e, Here h) { UiSounds.Item?.Play(); SpotSound(e, h); }

	static void SpotSound(Entry e, Here h)
	{
		// Way-outs other than stairs always sound, with no distance cap; a colour marks the cue as
		// sealed.
		if (e.WayOut && !IsStairs(e.Name))
		{
			var s = e.Spots[0];
			SpotSounds.Target(e.Colour is null ? SpotKind.Door : SpotKind.Sealed, 1, s.Item1, s.Item2, s.Item3, h.X, h.Y, h.Z);
			return;
		}
		if (IsStairs(e.Name))
		{
			var s = e.Spots[0];
			// Stairs and every later kind stay silent beyond 2000 units on the ground.
			if ((s.Item1 - h.X) * (s.Item1 - h.X) + (s.Item3 - h.Z) * (s.Item3 - h.Z) > 2000f * 2000f) return;
			SpotSounds.Target(e.Name.StartsWith(StairsUpName) ? SpotKind.StairsUp : SpotKind.StairsDown, 1, s.Item1, s.Item2, s.Item3, h.X, h.Y, h.Z);
			return;
		}
		if (e.HazardKey >= 0)
		{
			// Hazards use the entry's nearest spot, while the other kinds use the first.
			var s = e.Nearest(h);
			if ((s.Item1 - h.X) * (s.Item1 - h.X) + (s.Item3 - h.Z) * (s.Item3 - h.Z) > 2000f * 2000f) return;
			SpotSounds.Target(e.HazardWall ? SpotKind.LaserWall : SpotKind.Laser, e.HazardKey, s.Item1, s.Item2, s.Item3, h.X, h.Y, h.Z);
			return;
		}
		// Entries with none of these ids play no spot cue.
		if (e.ShadowSlot < 0 && e.LootId < 0 && e.NpcId < 0) return;
		var p = e.Spots[0];
		var dx = p.Item1 - h.X; var dz = p.Item3 - h.Z;
		if (dx * dx + dz * dz > 2000f * 2000f) return;
		// Loot takes precedence over NPCs, and NPCs over shadows.
		if (e.LootId >= 0) SpotSounds.Target(e.Stamp ? SpotKind.Stamp : SpotKind.Loot, e.LootId, p.Item1, p.Item2, p.Item3, h.X, h.Y, h.Z);
		else if (e.NpcId >= 0) SpotSounds.Target(SpotKind.Npc, e.NpcId, p.Item1, p.Item2, p.Item3, h.X, h.Y, h.Z);
		else SpotSounds.Target(e.TreasureDemon ? SpotKind.TreasureDemon : SpotKind.Shadow, e.ShadowSlot, p.Item1, p.Item2, p.Item3, h.X, h.Y, h.Z);
	}
}
