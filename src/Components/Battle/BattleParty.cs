using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

// The party at a glance, on demand in battle: each member in the order of the party panels, with
// HP, SP, rounds, ailments and buffs. The key is O, which the pad sends on a right stick click in
// battle, the stick whose I/J/K/L browse the units one at a time.
internal class BattleParty
{
    internal BattleParty()
    {
        Hotkeys.Register("party status", (int)KeyCode.VK_O, () => Speech.SayAsync(Line(), true), false, true);
    }

    internal static string Line()
    {
        var members = BattleState.PartyInPanelOrder(BattleState.Package);
        return members.Count > 0 ? string.Join(" ", members.Select(BattleText.Full)) : "No party.";
    }
}
