namespace p5r.accessibility.Components;

/// <summary>
/// The darts rank-up screen. Nothing in src locates it (task, rank or wording), so this has no
/// reader yet.
/// </summary>
internal sealed class DartsRankUp
{
    internal DartsRankUp() { }
}
