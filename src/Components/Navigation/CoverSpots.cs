/*
 * Caches the hiding spots of one field at a time, behind a lock, and reparses only when the field
 * key changes. Spots beside palace doors are left out. Fields outside the Metaverse and missing
 * files give an empty list.
 */
namespace p5r.accessibility.Components.Navigation;

internal static class CoverSpots
{
    private static readonly object _lock = new();
    private static (int Major, int Minor, int Div) _key = (-1, -1, -1);
    private static IReadOnlyList<CoverParse.Cover> _covers = [];

    internal static IReadOnlyList<CoverParse.Cover> For(int major, int minor, int div)
    {
        lock (_lock)
        {
            if (_key != (major, minor, div))
            {
                try
                {
                    // For example, (5, 2, 1) reads F005_002_01.FBN.
                    string path = Path.Combine(Utils.Config.ExtractedDataRoot, "BASE", "FIELD", "DATA",
                                               $"F{major:D3}_{minor:D3}_{div:D2}.FBN");
                    var all = Native.Field.IsMetaverse(major) && File.Exists(path)
                        ? CoverParse.Parse(File.ReadAllBytes(path)) : [];
                    var doors = FieldTargets.PalaceDoors(major, minor);
                    _covers = all.Where(c => !CoverParse.ByDoor(c, doors)).ToList();
                    Utils.Log($"[Covers] F{major:D3}_{minor:D3}_{div:D2}: {_covers.Count} hiding spots ({all.Count - _covers.Count} beside doors left out)");
                }
                catch (Exception e)
                {
                    Utils.LogError($"[Covers] F{major:D3}_{minor:D3}: {e.GetType().Name}: {e.Message}");
                    _covers = [];
                }
                // The key is set even after a failure, so a broken file caches an empty list and
                // is not reread until the field changes.
                _key = (major, minor, div);
            }
            return _covers;
        }
    }
}
