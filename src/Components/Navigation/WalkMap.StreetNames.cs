using System.Globalization;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// A walkable-surface map of the current area: grid-cell nodes clustered into walkable regions with the
/// doors/steps/ledges between them — for the "map of this area" listing and debug meshes.
/// </summary>
internal sealed partial class WalkMap
{
    /// <summary>Name the street regions. Streets that run on through a crossing are joined into one street. Outdoors, the
    /// biggest street of the area takes the registered place name; every other street is named after the nearest landmark
    /// along it, or gets "main …" (the biggest of its level) or a compass-direction name. Clashing names are numbered.
    /// A crossing with fewer than three distinct neighbours takes its biggest neighbour's name; any other one lists the
    /// streets that leave it and their directions.</summary>
    private void NameStreets(
        StreetMap map, bool outdoors,
        IReadOnlyList<Landmark> landmarks, string? placeName = null)
    {
        // Follows Group links up to the region that points at itself. That region's Id names the
        // whole joined street.
        int GroupOf(Region r)
        {
            while (r.Group != r.Id) r = map.Regions[r.Group];
            return r.Id;
        }

        var streets = map.Regions.Where(r => r.Kind == RegionKind.Street).ToList();
        // Every street starts as its own group before the crossings join them.
        foreach (var r in streets) r.Group = r.Id;
        foreach (var crossing in map.Regions.Where(r => r.Kind == RegionKind.Crossing))
        {
            var arms = crossing.Neighbours.Select(n => map.Regions[n]).Where(r => r.Kind == RegionKind.Street)
                .Select(r => (region: r, direction: crossing.Direction(r))).ToList();
            // Two streets are joined only where they run on through the crossing — head-on, or nearly so;
            // a right-angle bend keeps them apart.
            var linked = new HashSet<int>();
            // Pairs are tried most head-on first (lowest dot product), so the straightest
            // continuation claims a street before a weaker one. A dot product below -0.75 means
            // the arms meet at more than about 139°.
            foreach (var (a, b) in (from x in arms from y in arms where x.region.Id < y.region.Id where Vector3.Dot(x.direction, y.direction) < -0.75f orderby Vector3.Dot(x.direction, y.direction) select (x, y)))
            {
                // A pair is joined only if neither street is currently in the linked set. Joining
                // merges the two group roots.
                if (linked.Add(a.region.Id) && linked.Add(b.region.Id)) map.Regions[GroupOf(b.region)].Group = GroupOf(a.region);
                else linked.Remove(a.region.Id);
            }
        }
        var streetGroups = streets.GroupBy(GroupOf)
            .Select(g => new
            {
                Id = g.Key, Members = g.ToList(), Area = g.Sum(r => r.AreaM2),
                Width = g.Sum(r => r.AreaM2) / MathF.Max(g.Sum(r => r.LengthM), 0.01f),
                Centre = new Vector3(g.Sum(r => r.Centre.X * r.AreaM2), g.Sum(r => r.Centre.Y * r.AreaM2), g.Sum(r => r.Centre.Z * r.AreaM2))
                    / MathF.Max(g.Sum(r => r.AreaM2), 0.01f)
            }).ToList();
        // This is the biggest street of the whole area, not of a level, so at most one street gets
        // the place name.
        var mainHere = streetGroups.Count > 0 ? streetGroups.MaxBy(g => g.Area)!.Id : -1;
        // Streets are split into levels by rounding centre height to a multiple of 250. A centre
        // at Y=130 falls in band 1, and one at Y=120 falls in band 0.
        foreach (var levelBand in streetGroups.GroupBy(g => (int)MathF.Round(g.Centre.Y / 250f)))
        {
            var biggest = levelBand.MaxBy(g => g.Area)!;
            var names = new Dictionary<int, string>();
            var taken = new HashSet<string>();
            foreach (var g in levelBand.OrderByDescending(g => g.Area))
            {
                if (outdoors && placeName != null && g.Id == mainHere) names[g.Id] = placeName;
                else
                {
                    var kind = outdoors ? (g.Width < 2.2f ? "alley" : "street") : (g.Width < 1.6f ? "passage" : "corridor");
                    var cells = g.Members.SelectMany(r => r.Cells).Select(CentreOf).ToList();
                    // Only landmarks within 2.5 of some cell count. The lowest Rank wins, and ties
                    // go to the nearest one horizontally.
                    var named = landmarks.Where(l => NearCells(l.Position, cells, 2.5f)).OrderBy(l => l.Rank).ThenBy(l => cells.Min(c => Flat(c, l.Position))).Select(l => l.Name).FirstOrDefault();
                    if (named != null) { taken.Add(named); names[g.Id] = ShortName(named) + " " + (outdoors ? (g.Width < 2.2f ? "lane" : "street") : kind); }
                    else names[g.Id] = g == biggest ? "main " + kind : Wind(g.Centre.X - map.Centre.X, g.Centre.Z - map.Centre.Z) + " " + kind;
                }
            }
            foreach (var clash in levelBand.GroupBy(g => names[g.Id]).Where(c => c.Count() > 1))
            {
                var i = 0;
                // The biggest street keeps the plain name. The others become "… 2", "… 3" in order
                // of size.
                foreach (var g in clash.OrderByDescending(g => g.Area)) names[g.Id] = ++i == 1 ? names[g.Id] : $"{names[g.Id]} {i}";
            }
            foreach (var g in levelBand) foreach (var r in g.Members)
            {
                // Docked means a landmark sits 1.5 to 5 above or below the region and within 1.5
                // horizontally of one of its cells.
                var docked = landmarks.Any(l => 1.5f <= MathF.Abs(l.Position.Y - r.Centre.Y) && MathF.Abs(l.Position.Y - r.Centre.Y) <= 5 && NearCells(l.Position, r.Cells.Select(CentreOf), 1.5f));
                // Only a street made of a single region is called a dead end.
                r.Name = names[g.Id] + (r.DeadEnd && g.Members.Count == 1 && !docked ? ", dead end" : "");   // its walls have docking points: not a dead end, really.
            }
        }
        foreach (var crossing in map.Regions.Where(r => r.Kind == RegionKind.Crossing))
        {
            var adj = crossing.Neighbours;
            var exits = adj.Select(n => map.Regions[n]).Select(r => r.Name.Replace(", dead end", "")).Distinct().ToList();
            var ways = crossing.Neighbours.Select(n => map.Regions[n]).Where(r => r.Kind == RegionKind.Street)
                .Select(r => (street: r.Name.Replace(", dead end", ""), way: Wind(crossing.Direction(r).X, crossing.Direction(r).Z)))
                .GroupBy(a => a.street)
                .Select(grp => grp.Count() != 1
                    ? grp.Key + " " + string.Join(" and ", grp.Select(a => a.way).Distinct())
                    : grp.Key + " " + grp.First().way)
                .ToList();
            // With fewer than three distinct neighbour names, the crossing takes its biggest
            // neighbour's name. With no neighbours, the name is empty.
            crossing.Name = exits.Count < 3
                ? adj.Select(n => map.Regions[n]).OrderByDescending(r => r.AreaM2).FirstOrDefault()?.Name.Replace(", dead end", "") ?? ""
                : "crossing: " + string.Join(", ", ways);
        }
    }

    /// <summary>A landmark name abbreviated the way written maps abbreviate it: no café prefix, a station is just
    /// "Station", and a possessive name keeps only its owner's first word.</summary>
    private static string ShortName(string name)
    {
        var s = name;
        foreach (var x in new[] { "Café ", "Cafe " }) if (s.StartsWith(x)) s = s[x.Length..];
        if (s.EndsWith(" Station")) return "Station";
        var q = s.IndexOf("'s ", StringComparison.Ordinal);
        // "Baker's Corner Shop" becomes "Baker's". A name that starts with "'s " is kept whole.
        return q > 0 ? s[..q].Split(' ')[0] + "'s" : s;
    }

    /// <summary>Door threshold rows read from the navmesh data files, keyed by (major, minor): each row is a position,
    /// an angle and a gap. Cached.</summary>
    private static IReadOnlyList<(Vector3 pos, float angle, float gap)> ThresholdDoors(int major, int minor)
    {
        // The lock ensures that concurrent first calls parse the files only once.
        lock (_thresholdsLock)
        {
        if (_thresholds == null)
        {
            _thresholds = new();
            try
            {
                foreach (var file in new[] { "palace_actions.txt", "door_thresholds.txt" })
                {
                    var path = Path.Combine(Utils.ModDir, "navmesh", file);
                    if (!File.Exists(path)) continue;
                    foreach (var line in File.ReadLines(path))
                    {
                        var p = line.Split(' ');
                        float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
                        // F parses lazily, so the length check runs before any column is read.
                        // Characters 1–3 and 5–7 of the first field give major and minor.
                        if (p.Length < 8 || p[0].Length != 8 || p[1] != "16") continue;
                        var key = (int.Parse(p[0][1..4]), int.Parse(p[0][5..]));
                        if (!_thresholds.TryGetValue(key, out var rows)) _thresholds[key] = rows = new();
                        // Columns 2–4 are the position, 6 is the angle and 7 is the gap. Column 5
                        // is not read.
                        rows.Add((new Vector3(F(2), F(3), F(4)), F(6), F(7)));
                    }
                }
            }
            catch (Exception ex) { Utils.LogError("[WalkMap] palace_actions.txt doors: " + ex.Message); }
        }
        // An unknown key returns an empty list, never null.
        return _thresholds.TryGetValue((major, minor), out var r) ? r : Array.Empty<(Vector3, float, float)>();
        }
    }
}
