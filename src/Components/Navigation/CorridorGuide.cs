using System.Numerics;
using static p5r.accessibility.Components.Navigation.WalkMap;

namespace p5r.accessibility.Components.Navigation;

/// <summary>Speaks junctions and stairs as the player walks into a new region of the field's
/// streets, and publishes the stair spots of the current street map.</summary>
internal sealed class CorridorGuide
{
    internal const string EnabledKey = "junctions_stairs";
    internal static bool Enabled => ModSettings.GetBool(EnabledKey, true);
    internal static volatile StairSet Stairs = new(-1, -1, Array.Empty<Vector3>(), Array.Empty<bool>());

    internal sealed record StairSet(int Major, int Minor, Vector3[] Spots, bool[] Up);

    private string _field = "";
    private StreetMap? _streets;
    private List<CorridorRules.StairSpot> _spots = new();
    private readonly Dictionary<StreetMap, List<CorridorRules.StairSpot>> _spotsOf = new();
    private int _region = -1, _candidate = -1, _island = -1;
    // Average heights of the regions, cleared when the streets rebuild.
    private readonly Dictionary<int, float> _height = new();
    // Decides when a region's line may be spoken again.
    private readonly CorridorRules.Rearm _rearm = new();

    internal void Tick(WalkMap map, int major, int minor, float x, float y, float z, bool inRoom)
    {
        var field = $"{major}_{minor}";
        // A new field drops every cache and publishes an empty stair set, so readers never see the
        // previous field's stairs.
        if (field != _field) { _field = field; _streets = null; _island = -1; _spotsOf.Clear(); Forget(); Stairs = new StairSet(major, minor, Array.Empty<Vector3>(), Array.Empty<bool>()); }
        var p = new Vector3(x, y, z);
        // Island -1 keeps the current streets. _island changes only when a build succeeds, so a
        // failed build is tried again on the next tick.
        int island = map.IslandOf(p, 300f);
        var streets = _streets;
        if (streets == null || (island >= 0 && island != _island))
        {
            streets = map.Streets(p, false, Array.Empty<Landmark>(), null);
            if (streets == null) return;
            _island = island;
        }
        // A cached map brings back its stair spots, but region heights and re-arming still start
        // over.
        if (!ReferenceEquals(streets, _streets))
        {
            // The stair spots are computed once per street map.
            if (!_spotsOf.TryGetValue(streets, out var spots))
                _spotsOf[streets] = spots = CorridorRules.StairSpots(map, streets, r => Height(map, r));
            _streets = streets;
            Forget();
            _spots = spots;
            Stairs = new StairSet(major, minor, _spots.Select(s => s.At).ToArray(), _spots.Select(s => s.Up).ToArray());
            Utils.LogDebug($"[Corridor] {field}: {streets.Regions.Count} regions, {_spots.Count} stairs spots");
        }
        // This is updated even while the feature is off, so the re-arm state keeps up with the
        // player.
        _rearm.Update(p);
        if (!Enabled) return;

        // A new region speaks once the player is still in it on the next tick, and not while
        // navigating. Junction lines stay silent in rooms.
        var region = map.RegionAt(streets, p);
        if (region is null || region.Id == _region) { _candidate = -1; return; }
        if (region.Id != _candidate) { _candidate = region.Id; return; }
        // The region is taken as heard before the navigation check, so a region entered while
        // navigating stays silent until the player leaves it and comes back.
        _region = region.Id; _candidate = -1;
        if (FieldNavigator.Guiding || FieldNavigator.AutoWalking) return;
        var say = CorridorRules.Line(map, streets, region, p, WallTones.Enabled, r => Height(map, r), _spots);
        // && binds tighter than ||, so only junction lines are dropped in rooms.
        if (say == null || inRoom && say.StartsWith("Junction")) return;
        if (_rearm.Enter(map, region))
        {
            Speech.SayEventAsync(say);
            Utils.LogDebug($"[Corridor] region {region.Id} ({region.Kind}, {region.AreaM2:F0} m2): {say}");
        }
    }

    private float Height(WalkMap map, Region r) => _height.TryGetValue(r.Id, out var v) ? v : _height[r.Id] = map.AverageHeight(r);
    private void Forget() { _height.Clear(); _rearm.Clear(); _region = _candidate = -1; }
}
