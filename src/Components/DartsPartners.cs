namespace p5r.accessibility.Components;

/// <summary>
/// The darts partner list that CALL_DARTS_MEMB_LIST opens (BattleTest's "dartslist"). Nothing in
/// src locates the list's task or rows, so this has no reader yet.
/// </summary>
internal sealed class DartsPartners
{
    internal DartsPartners() { }
}
