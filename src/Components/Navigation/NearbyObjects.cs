/*
 * Announces the names of Palace objects as the player walks near them. Each Tick takes the field
 * ids and the position, and lazily fetches that field's object bounds through For. It keeps a set
 * of object indexes already announced, picks the nearest other object within Near whose height
 * overlaps the body, and speaks its name. It stays silent if a same-named place in
 * FieldNavigator's current spots lies within 200, if the same name was said close by, or if the
 * last announcement was under MinGapMs ago. The object table is static, shared by all instances
 * and loaded under a lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using static p5r.accessibility.Utils;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Walking past a named object announces its name once. The names and bounds come
/// per field from navmesh/palace_objects.txt. An object that a nearby place of the
/// same name already covers is left unsaid.
/// </summary>
internal sealed class NearbyObjects
{
    internal const string EnabledKey = "objects_nearby";
    internal static bool Enabled => ModSettings.GetBool(EnabledKey, true);

    private const float Near = 100f;     // announce within this
    private const float Away = 250f;     // re-arm past this
    private const float SameName = 500f; // the same name again this close is not repeated
    private const int MinGapMs = 700;
    private string _field = "";
    private static Dictionary<string, Obj[]>? _all;
    private static readonly object _loadLock = new();
    private readonly HashSet<int> _near = [];
    private float _lastX, _lastZ;
    private string _lastName = "";
    private long _lastSaid;

    /// <summary>Announces the nearest not yet announced named object within reach of the position.</summary>
    internal void Tick(int major, int minor, float x, float y, float z)
    {
        // Builds the key used in the file's first column, e.g. major 5 and minor 12 give
        // "F005_012".
        string field = $"F{major:D3}_{minor:D3}";
        if (field != _field)
        {
            _field = field;
            // The indexes in _near point into the old field's array, so they must not carry over.
            _near.Clear(); _lastName = "";
        }
        if (!Enabled || !For(field, out var objs)) return;

        // An object re-arms only beyond Away (250), not Near (100), so pacing back and forth
        // between the two does not repeat it.
        _near.RemoveWhere(i => Distance(objs[i], x, z) > Away);
        int hit = -1; float best = Near;
        for (int i = 0; i < objs.Length; i++)
        {
            if (_near.Contains(i)) continue;
            var o = objs[i];
            if (y + 180 < o.Y0 || y - 50 > o.Y1) continue;   // only objects overlapping the body's height
            float d = Distance(o, x, z);
            if (d < best) { best = d; hit = i; }
        }
        if (hit < 0) return;
        // Marked before the silencing checks below, so a silenced object is not tried again until
        // the player moves Away.
        _near.Add(hit);
        var obj = objs[hit];

        long now = Environment.TickCount64;
        // Measured from where the player stood at the last announcement, not from the object.
        bool sameSpot = obj.Name == _lastName && MathF.Sqrt((x - _lastX) * (x - _lastX) + (z - _lastZ) * (z - _lastZ)) < SameName;
        // A place of the same name close by already names it.
        var ps = FieldNavigator.Places;
        if (ps.Major == major && ps.Minor == minor && ps.Spots.Any(p => string.Equals(p.Name, obj.Name, StringComparison.OrdinalIgnoreCase) && Distance(obj, p.X, p.Z) < 200)) return;
        if (sameSpot || now - _lastSaid < MinGapMs) return;
        _lastName = obj.Name; _lastX = x; _lastZ = z; _lastSaid = now;
        Speech.SayEventAsync(obj.Name + ".");
    }

    private static float Distance(Obj o, float x, float z)
    {
        // Ground-plane distance to the box's edges, zero inside it; e.g. X0=0, X1=100, x=130 gives
        // dx=30.
        float dx = MathF.Max(0, MathF.Max(o.X0 - x, x - o.X1));
        float dz = MathF.Max(0, MathF.Max(o.Z0 - z, z - o.Z1));
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    internal static bool For(string field, out Obj[] objs)
    {
        lock (_loadLock)
        {
            if (_all == null)
            {
                _all = new(StringComparer.Ordinal);
                string file = Path.Combine(ModDir, "navmesh", "palace_objects.txt");
                try
                {
                    if (!File.Exists(file)) { Log("[Objects] navmesh\\palace_objects.txt missing — no object names"); }
                    else
                    {
                        var tmp = new Dictionary<string, List<Obj>>();
                        foreach (var line in File.ReadLines(file))
                        {
                            // Expected line: field, name with underscores for spaces, then X0 X1
                            // Y0 Y1 Z0 Z1; lines with fewer than eight parts are skipped.
                            var p = line.Split(' ');
                            float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
                            if (p.Length < 8) continue;
                            if (!tmp.TryGetValue(p[0], out var l)) tmp[p[0]] = l = [];
                            l.Add(new(p[1].Replace('_', ' '), F(2), F(3), F(4), F(5), F(6), F(7)));
                        }
                        // _all is filled only after the whole file parses, so a bad number leaves
                        // it empty, and because _all is already non-null it is never reloaded.
                        foreach (var (k, v) in tmp) _all[k] = v.ToArray();
                        Log($"[Objects] {tmp.Sum(l => l.Value.Count)} named objects in {tmp.Count} Palace fields");
                    }
                } catch (Exception ex) { LogError("[Objects] palace_objects.txt: " + ex.Message); }
            }
            return _all.TryGetValue(field, out objs!) && objs.Length != 0;
        }
    }

    internal readonly record struct Obj(string Name, float X0, float X1, float Y0, float Y1, float Z0, float Z1);
}
