using System.Globalization;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

internal sealed partial class WalkMap
{
	// Door links per field, read once from navmesh/link_doors.txt: the door's position, its facing normal and,
	// when the line gives one, how far in front of the door its face lies.
	private static IReadOnlyList<(Vector3 At, float Nx, float Nz, float Reach)> LinkDoors(int major, int minor)
	{
		lock (_thresholdsLock)
		{
			if (_links == null)
			{
				var links = new Dictionary<(int Major, int Minor), List<(Vector3 At, float Nx, float Nz, float Reach)>>();
				try
				{
					var path = Path.Combine(Utils.ModDir, "navmesh", "link_doors.txt");
					if (File.Exists(path))
					{
						foreach (var line in File.ReadLines(path))
						{
							var p = line.Split(' ');
							// Invariant culture keeps '.' as the decimal point on any system
							// locale. A malformed number throws and ends the whole load.
							float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
							// Only lines of 6 or 7 fields whose first token is 8 characters
							// starting with 'F' count; other lines are skipped. Index 4 of that
							// token is never read.
							if ((p.Length is 6 or 7) && p[0].Length == 8 && p[0][0] == 'F')
							{
								var key = (int.Parse(p[0].Substring(1, 3)), int.Parse(p[0].Substring(5, 3)));
								if (!links.TryGetValue(key, out var list))
									links[key] = list = new List<(Vector3 At, float Nx, float Nz, float Reach)>();
								list.Add((new Vector3(F(1), F(2), F(3)), F(4), F(5), p.Length == 7 ? F(6) : 0f));
							}
						}
					}
				}
				catch (Exception e)
				{
					Utils.LogError("[WalkMap] link_doors.txt: " + e.Message);
				}
				// Set even after a failure, so the file is read at most once and any doors parsed
				// before the error are kept.
				_links = links;
			}
			return _links.TryGetValue((major, minor), out var fields) ? fields : [];
		}
	}

	// The point in front of a door that has a reach, when the given position stands on that door.
	internal static Vector3 DoorFace(Vector3 at)
	{
		// Called only for its loading side effect; its result is discarded.
		LinkDoors(0, 0); // makes sure the table is loaded
		// Searches every field, not just the current one, and returns the first door within
		// DoorThick horizontally and 200 vertically.
		lock (_thresholdsLock)
			foreach (var fields in _links.Values)
				foreach (var (At, Nx, Nz, Reach) in fields)
					if (Reach > 0 && MathF.Abs(At.X - at.X) < DoorThick && MathF.Abs(At.Z - at.Z) < DoorThick
						&& MathF.Abs(At.Y - at.Y) < 200)
						return at + new Vector3(Nx, 0, Nz) * Reach;
		return at;
	}

	// Cells covered by each door's band, mapped to the door's height; null when there are no doors.
	private Dictionary<int, float> SealedCells(IReadOnlyList<(Vector3 At, float Nx, float Nz, float Reach)> doors)
	{
		if (doors.Count == 0)
			return null;
		var sealedCells = new Dictionary<int, float>();
		foreach (var (at, nx, nz, reach) in doors)
		{
			// The normal turned 90 degrees, running along the door's width.
			float wx = -nz, wz = nx;
			// Half-cell steps keep a cell from being skipped between samples. Where bands overlap,
			// the later door's height wins.
			for (float across = -120f; across <= 120f; across += _cell * 0.5f)
				for (float depth = reach > 0 ? -reach : _cell; depth <= 60f; depth += _cell * 0.5f)
				{
					int x = CellX(at.X + wx * across - nx * depth);
					int z = CellZ(at.Z + wz * across - nz * depth);
					if (x >= 0 && z >= 0 && x < _w && z < _h)
						sealedCells[z * _w + x] = at.Y;
				}
		}
		return sealedCells;
	}

	// Lays a floor at the door's height across each doorway that has ground on both sides; returns the cells filled.
	private int FillThresholds(List<float>[] surfaces, IReadOnlyList<(Vector3 At, float Nx, float Nz)> doors)
	{
		int filled = 0;
		foreach (var (at, nx, nz) in doors)
		{
			// A zero normal gives no direction to bridge along.
			if (nx == 0f && nz == 0f)
				continue;
			float wx = -nz, wz = nx;
			if (!GroundBeside(surfaces, at, nx, nz, wx, wz, 1f) || !GroundBeside(surfaces, at, nx, nz, wx, wz, -1f))
				continue;
			for (float across = -120f; across <= 120f; across += _cell * 0.5f)
				for (float depth = -60f; depth <= 60f; depth += _cell * 0.5f)
				{
					int x = CellX(at.X + wx * across + nx * depth);
					int z = CellZ(at.Z + wz * across + nz * depth);
					if (x < 0 || z < 0 || x >= _w || z >= _h)
						continue;
					var levels = surfaces[z * _w + x];
					// Leaves cells that already hold a surface within a step of the door's height,
					// or already hold 8 levels.
					if (levels != null && (levels.Count >= 8 || levels.Any(y => MathF.Abs(y - at.Y) < MaxStep)))
						continue;
					(surfaces[z * _w + x] ??= new List<float>(1)).Add(at.Y);
					filled++;
				}
		}
		return filled;
	}

	private bool GroundBeside(List<float>[] surfaces, Vector3 at, float nx, float nz, float wx, float wz, float side)
	{
		// Looks 60 to 120 out on the given side (+1 along the normal, -1 against it) across a
		// 120-wide strip.
		for (float depth = 60f; depth <= 120f; depth += _cell * 0.5f)
			for (float across = -60f; across <= 60f; across += _cell * 0.5f)
			{
				int x = CellX(at.X + wx * across + nx * depth * side);
				int z = CellZ(at.Z + wz * across + nz * depth * side);
				if (x >= 0 && z >= 0 && x < _w && z < _h
					&& surfaces[z * _w + x] is { } levels && levels.Any(y => MathF.Abs(y - at.Y) < MaxStep))
					return true;
			}
		return false;
	}

	private static readonly object _cacheLock = new();
	private static (int, int) _cachedField = (-1, -1);
	private static string _cachedPoses = "";

	internal static bool StepRisers = true;

	private static readonly (int DI, int DJ)[] RiserReach = [(1, 0), (-1, 0), (0, 1), (0, -1)];

	internal static float SeamCm = 60f;

	internal static float KeySpreadDeg = 55f;

	internal static float FollowSpreadDeg = 45f;

	internal static float FollowMaxDeg = 100f;

	internal static float NarrowCm = 350f;

	internal static volatile FloorSet LiveFloor = new(-1, -1, Array.Empty<FloorPart>(), "");

	private static readonly Dictionary<(int, int), Vector3[]> _tiles = new();

	internal static volatile PoseSet LivePoses = new(-1, -1, new Dictionary<int, int>(), "", null, null);

	private static readonly List<Moving> NoMoving = new();

	private static readonly (int DI, int DJ)[] Dirs8 =
		[(1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1)];

	private static readonly float[] GiantCoresCm = [450f, 700f];

	private static readonly string[] Winds =
		["north", "north east", "east", "south east", "south", "south west", "west", "north west"];

	private static readonly object _thresholdsLock = new();

	internal static int AllDoorsPose = -1;

	internal static float RoomCoreCm = 150f;
	internal static float HoleReachCm = 200f;
	internal static float RoomPeakCm = 300f;

	// Whether any surface in the list lies within one step of the given height.
	internal static bool NearSurface(List<float> levels, float y)
	{
		if (levels == null)
			return false;
		foreach (var level in levels)
			if (MathF.Abs(level - y) < MaxStep)
				return true;
		return false;
	}

	// "Door ..." becomes "door ..." so it reads inside a sentence.
	internal static string LowerDoor(string name)
	{
		if (!name.StartsWith("Door"))
			return name;
		return "d" + name.Substring(1);
	}

	internal readonly record struct Node(int Cell, int Layer);

	internal sealed class DistanceField
	{
		internal Node Start;

		internal readonly Dictionary<Node, float> Dist = new();
	}

	// The resting point after a step, whether it moved, its heading in the ground plane and the distance walked.
	internal readonly record struct CursorMove(Vector3 To, bool Moved, Vector2 Heading, float Walked);

	// One prop's model in world placement: turns are 90 degree steps, X/Y/Z in centimetres.
	internal readonly record struct FloorPart(int ModelMajor, int ModelMinor, int Turns, float X, float Y, float Z);

	internal sealed record FloorSet(int Major, int Minor, IReadOnlyList<FloorPart> Parts, string Key);

	internal sealed partial record Moving(int ResId, int ModelMajor, int ModelMinor, IReadOnlyDictionary<int, Vector3[]> Poses)
	{
		public IReadOnlyDictionary<int, Vector3[]> Poses { get; init; } = Poses;
	}
}
