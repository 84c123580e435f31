using System.Collections.Generic;
using System.Linq;
using System.Threading;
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
    /// The order step says each teammate's tactic once. The tactics step follows its two lists,
    /// the members and then the options, through the battle's mouse list, and says the row under
    /// the cursor once the list has settled.
    /// </summary>
    private void Poll()
    {
        var spoken = "";
        var logged = "";
        int step = -1;
        nint element = 0;
        bool options = false;
        long since = 0, stepSince = 0;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus())
                    continue;
                nint package = BattleState.InBattle ? BattleState.Package : 0;
                int phase = BattleState.CommandPhase(BattleState.Gui(package)).Phase;
                long now = Environment.TickCount64;
                // A new step starts its lists afresh, and its first row opens with its name.
                if (phase != step)
                    (step, stepSince, element, spoken) = (phase, now, 0, "");
                if (package == 0 || phase is not (StepOrder or StepTactics))
                    continue;
                if (phase == StepOrder)
                {
                    if (spoken == "")
                    {
                        spoken = "order";
                        Speech.SayAsync("Order. " + string.Join(" ", Members(package).Select(m => Said(m) + ".")));
                    }
                    continue;
                }
                var members = Members(package);
                nint node = TaskRegistry.FindNode("battle");
                nint current = VelvetData.MouseListElement(node, 64) ?? 0;
                if (VelvetData.MouseList(node, 64) is not (int rows, int cursor))
                    continue;
                if (!TacticsLists.Follow(current, rows, members.Count, now, stepSince,
                        ref element, ref options, ref since, out var problem))
                {
                    if (problem != null)
                        LogOnce(ref logged, problem);
                    continue;
                }
                string key = $"{element}|{options}|{cursor}";
                if (key == spoken)
                    continue;
                // A member row says her tactic; the row past the teammates is said by its place alone.
                string row = options ? Tactics[cursor] + ", "
                    : cursor < members.Count ? $"{Said(members[cursor])}, " : "";
                string line = row + $"{cursor + 1} of {rows}.";
                if (spoken == "")
                    line = "Tactics. " + line;
                spoken = key;
                Speech.SayAsync(line);
            }
            catch (System.Exception exception)
            {
                Utils.LogError($"[BattleOrder] poll failed: {exception.GetType().Name}: {exception.Message}");
                // A failure that repeats is logged once a second rather than every 40 ms.
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// A teammate's name and her tactic.
    /// </summary>
    private static string Said(BattleState.Unit member) =>
        $"{BattleState.Name(member) ?? "Unknown"}, {TacticOf(member) ?? "tactic unknown"}";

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
