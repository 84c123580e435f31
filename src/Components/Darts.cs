namespace p5r.accessibility.Components;

/// <summary>
/// The darts minigame. While <see cref="Active"/> holds, PadKeys gives the pad its darts context:
/// the stick is the mod's only with LT held, and without it up and down send I and K. Nothing in
/// src locates the darts screen (no task name, nor the aim, the target, the score or the round),
/// so Active is never set and there is no aim tone yet.
/// </summary>
internal sealed class Darts
{
    /// <summary>Read every 10 ms on PadKeys' thread.</summary>
    internal static volatile bool Active;

    internal Darts() { }
}
