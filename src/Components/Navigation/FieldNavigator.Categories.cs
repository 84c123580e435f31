/*
 * Builds the unsorted entry list for each navigation category. It checks the current field's major
 * and minor ids to see whether the field is a generated Mementos floor or in the Metaverse, then
 * hands off to a category-specific builder or filters the shared _present entries by their flags.
 * Hazards combine live cameras with live beam lines. Marks merge map objectives, field actions and
 * custom bookmarks, and drop any action that stands at an objective.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator {
	/// <summary>
	/// A name counts when it is non-empty, is not "NULL", has an ASCII letter, and is not "CHK"
	/// followed only by digits. So "CHK12" and a bare "CHK" are rejected, while "CHKA" is kept.
	/// </summary>
	private static bool IsRealName(string name) {
		return
			name.Length > 0 && name != "NULL" &&
			(!name.StartsWith("CHK") || !name.Skip(3).All(char.IsDigit)) &&
			name.Any(c => char.IsAsciiLetter(c));
	}

	/// <summary>
	/// Shadows are checked before the Mementos test, so they come from live data even on generated
	/// floors. Every other category on such a floor goes to MementosList, and the later branches
	/// never run there.
	/// </summary>
	private static List<Entry> Unsorted(Here h, Cat cat) {
		bool metaverse = p5r.accessibility.Native.Field.IsMetaverse(h.Major);
		{
			if (cat == Cat.Shadows) {
				return LiveShadows(h);
			}

			if (MementosFloor.IsGenerated(h.Major, h.Minor)) {
				return MementosList(h, cat);
			}

			if (cat == Cat.Treasures) {
				return [.. LiveLoot(h), .. MementosStamps(h)];
			}

			if (cat == Cat.Unexplored) {
				return Unexplored(h);
			}

			if (cat == Cat.Room) {
				return ThisRoom(h);
			}

			if (cat == Cat.Palace) {
				return PalaceList(h);
			}

			if (cat == Cat.Stairs) {
				return StairsList(h);
			}

			if (cat == Cat.Hiding) {
				return HidingList(h);
			}

			if (cat == Cat.Hazards) {
				return HazardList(h);
			}

			// Puzzle prompts, plus the levers when in the Metaverse.
			if (cat == Cat.Puzzle) {
				return _present.Where(e => e.PuzzleRow >= 0 || (metaverse && e.Lever)).ToList();
			}

			// Metaverse-only sheets.
			if (cat == Cat.Interactables && metaverse) {
				return WithMapMarks(h, _present.Where(e => !e.IsNpc && !e.IsExit && !e.IsPlace && !e.IsAction && !e.IsDoor && e.PuzzleRow < 0 && !e.Story).ToList());
			}

			if (cat == Cat.Exits && metaverse) {
				return WithWayOutMarks(h, _present.Where(e => e.IsExit).ToList());
			}

			// The map's objective marks, the field's actions and the player's own bookmarks.
			if (cat == Cat.Marks) {
				// ToList materialises the objectives once, so the Any check below does not re-read
				// the map marks for every action.
				IEnumerable<Entry> objectives = MapMarks(h, !metaverse).Where(e => e.Name == ObjectiveMark).ToList();
				return
				[
					.. objectives,
					.. _present.Where(e => e.IsAction && !e.IsDoor && !objectives.Any(o => NearSame(o, e))),
						.. CustomBookmarks.For(h.Major, h.Minor, h.Div).Select(b => new Entry(b.Name, false, [(b.X, b.Y, b.Z)]))
				];
			}

			// The default case drops story entries and anything in another list; in the Metaverse
			// it also drops actions and doors, which have their own sheets.
			return _present.Where(e => cat switch {
				Cat.Npcs => e.IsNpc,
				Cat.Exits => e.IsExit,
				Cat.Places => e.IsPlace,
				Cat.Actions => e.IsAction && !e.IsExit && !e.IsDoor && !(metaverse && e.Lever),
				Cat.Doors => e.IsDoor,
				_ => !e.IsNpc && !e.IsExit && !e.IsPlace && !(metaverse && (e.IsAction || e.IsDoor)) && !e.Story
			}).ToList();
		}
	}

	// Traps and beams to sidestep: every live camera plus every live beam line.
	private static List<Entry> HazardList(Here h) {
		List<Entry> hazards = [];
		if (Cameras.Shown) {
			foreach (Cameras.Camera camera in Cameras.Read().Where(c => c.Live)) {
				// Camera keys are offset by 2000 so they stay apart from beam keys, which use the
				// raw row. The camera's 2D spot supplies X and Z, and its Y is the height.
				hazards.Add(new Entry(CameraName, false, [(camera.Spot.X, camera.Y, camera.Spot.Y)], HazardKey: 2000 + camera.Row, HazardWall: camera.Kind == Cameras.Kind.Trap, Off: !camera.On));
			}
		}

		if (!Beams.Shown) {
			return hazards;
		}

		foreach ((int row, BeamLine.Beam beam) in Beams.Live(h.Major, h.Minor)) {
			string kind = beam.State switch {
				1 => SlideLaserName,
				2 => JumpLaserName,
				_ => LaserWallName
			};
			// Two crossings give the beam's ends; otherwise spots along its centre.
			ValueTuple<Vector3, Vector3>[]? ends = BeamLine.Crossings(beam);
			// With exactly two crossings, their first points mark the ends. Otherwise, spots are
			// sampled along the centre with spacing 150 at the beam's height.
			List<(float X, float Y, float Z)> spots = ends is { Length: 2 }
				? ends.Select(w => (w.Item1.X, w.Item1.Y, w.Item1.Z)).ToList()
				: BeamLine.CentreSpots(beam, 150f).Select(p => (p.X, beam.Y, p.Y)).ToList();
			hazards.Add(new Entry(kind, false, spots, HazardKey: row, HazardWall: !beam.CanPass));
		}

		return hazards;
	}

	/// <summary>
	/// This is a prefix match, so names with extra text after the stairs label still count.
	/// </summary>
	private static bool IsStairs(string name) => name.StartsWith(StairsUpName) || name.StartsWith(StairsDownName);

	/// <summary>Whether two entries stand at one place: a spot of each within <see cref="MarkMerge"/> on the ground.</summary>
	private static bool NearSame(Entry a, Entry b) =>
		a.Spots.Any(s => b.Spots.Any(p => (s.X - p.X) * (s.X - p.X) + (s.Z - p.Z) * (s.Z - p.Z) < MarkMerge * MarkMerge));
}
