namespace p5r.accessibility.Components.Navigation;

internal sealed partial class WalkMap
{
    /// <summary>
    /// Underlying values follow declaration order: Street is 0, Crossing 1.
    /// </summary>
    internal enum RegionKind
    {
        Street,
        Crossing,
    }
}
