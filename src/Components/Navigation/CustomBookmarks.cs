namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The one remembered spot: a single mark at a time, kept in memory only.
/// </summary>
internal static class CustomBookmarks
{
    /// <summary>
    /// Volatile so other threads see the latest mark. Each method reads it once into a local, so
    /// checks and logging use the same mark.
    /// </summary>
    private static volatile Mark _mark;

    /// <summary>A spot: the field it is in, where in it, and its name.</summary>
    internal sealed record Mark(int Major, int Minor, int Div, float X, float Y, float Z, string Name);

    internal static Mark Current => _mark;

    /// <summary>The mark as a list when it belongs to this field, else an empty list.</summary>
    internal static List<Mark> For(int major, int minor, int div)
    {
        var m = _mark;
        return m is null || m.Major != major || m.Minor != minor || m.Div != div
            ? [] : [m];
    }

    /// <summary>
    /// Replaces any earlier mark. m must not be null, since the log line reads its fields after
    /// storing it.
    /// </summary>
    internal static void Set(Mark m)
    {
        _mark = m;
        Utils.Log($"[Bookmarks] set '{m.Name}' in {m.Major}_{m.Minor} div {m.Div} at ({m.X:F0}, {m.Y:F0}, {m.Z:F0})");
    }

    internal static void Clear()
    {
        var m = _mark;
        if (m is null) return;
        _mark = null;
        Utils.Log($"[Bookmarks] removed '{m.Name}'");
    }

    /// <summary>Drops the mark when the given field is not the one it belongs to.</summary>
    internal static void Forget(int major, int minor, int div)
    {
        var m = _mark;
        // The mark survives only while the given field matches all three of its parts.
        if (m is null || (m.Major == major && m.Minor == minor && m.Div == div)) return;
        _mark = null;
        Utils.Log($"[Bookmarks] '{m.Name}' forgotten: {m.Major}_{m.Minor} div {m.Div} left for {major}_{minor} div {div}");
    }
}
