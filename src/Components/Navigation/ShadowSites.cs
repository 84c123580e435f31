namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The field part of the extra note "where am I" ends with (FieldNavigator.WhereAmI): the cut of
/// a field that <see cref="Orbit"/> looks up. Nothing in src holds what a cut is beyond the field's
/// numbers, so the cut is the field itself.
/// </summary>
internal static class ShadowSites
{
    internal static (int Major, int Minor) ClampCut(int major, int minor) => (major, minor);
}
