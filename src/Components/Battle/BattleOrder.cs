using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Reloaded.Memory.SigScan.ReloadedII.Interfaces;
using Reloaded.Mod.Interfaces;
using IReloadedHooks = Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

// Your turn: the order and each party member's tactic.
internal partial class BattleOrder
{
    private const int StepOrder = 5;
    private const int StepTactics = 18;

    private static readonly string[] Tactics =
    [
        "Act Freely",
        "Full Assault",
        "Conserve SP",
        "Heal/Support",
        "Direct Commands",
    ];

    private readonly Thread _thread;

    internal BattleOrder()
    {
        _thread = new Thread(Poll)
        {
            IsBackground = true,
            Name = "P5RAccess.BattleOrder",
        };
        _thread.Start();
    }

    /// <summary>
    /// Logs only when the message differs from the last one.
    /// </summary>
    private static void LogOnce(ref string logged, string what)
    {
        if (what == logged)
            return;
        logged = what;
        Utils.Log($"[BattleOrder] rows not as measured ({what}) — silent");
    }

    /// <summary>
    /// Leaves out the unit whose Id is 1 and reverses the order Units gives.
    /// </summary>
    private static List<BattleState.Unit> Members(nint package) =>
        [
            .. BattleState
                .Units(package, false)
                .Where(u => u.Id != 1)
                .Reverse(),
        ];

    /// <summary>
    /// One byte at offset 658 picks the tactic. A failed read or a value of 5 or more gives null.
    /// </summary>
    private static unsafe string? TacticOf(BattleState.Unit member)
    {
        byte tactic = 0;
        if (
            !Utils.TryReadRaw(member.Dat + 658, &tactic, 1)
            || tactic >= Tactics.Length
        )
            return null;
        return Tactics[tactic];
    }
}
