using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

/// <summary>
/// The Order and Cooperate dialogs: the yes/no question and the member list, read by polling.
/// </summary>
internal partial class SpecialOrder
{
    private const long GuiOrderVtable = 0x14198BC68;
    private const long GuiCooperateVtable = 0x14198BA88;
    private const int StepQuestion = 2;
    private const int StepMembers = 3;
    private const long KeysAfterMs = 400;
    private readonly Thread _thread;

    internal SpecialOrder()
    {
        _thread = new Thread(Poll)
        {
            IsBackground = true,
            Name = "P5RAccess.SpecialOrder",
        };
        _thread.Start();
    }

    /// <summary>
    /// Either dialog is a display element of the battle GUI; which step it is on is the battle
    /// mouse work's mode, and the member list is the battle's mouse list.
    /// </summary>
    private void Poll()
    {
        var spoken = "";
        long questionAt = 0;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus())
                    continue;
                nint gui = BattleState.InBattle ? BattleState.Gui(BattleState.Package) : 0;
                nint el = BattleState.GuiElement(gui, GuiOrderVtable);
                if (el == 0)
                    el = BattleState.GuiElement(gui, GuiCooperateVtable);
                int step = el == 0 ? -1 : BattleState.MenuMode();
                if (step == StepQuestion)
                {
                    // The question's own words come with the message window; the keys follow once
                    // it has stood KeysAfterMs, queued behind them, once a visit.
                    long now = Environment.TickCount64;
                    if (questionAt == 0)
                        questionAt = now;
                    else if (spoken != "question" && now - questionAt >= KeysAfterMs)
                    {
                        spoken = "question";
                        Speech.SayAsync(YesNo(), false);
                    }
                    continue;
                }
                questionAt = 0;
                if (step != StepMembers)
                {
                    spoken = "";
                    continue;
                }
                if (VelvetData.MouseList(TaskRegistry.FindNode("battle"), 64) is not (int count, int cursor)
                    || Member(el, cursor, count) is not { } line)
                    continue;
                // The element is part of the key, so the same row in the other dialog is said too.
                var key = $"{el}|{cursor}";
                if (key == spoken)
                    continue;
                spoken = key;
                Speech.SayAsync(line);
            }
            catch (Exception exception)
            {
                Utils.LogError($"[SpecialOrder] poll failed: {exception.GetType().Name}: {exception.Message}");
                // A failure that repeats is logged once a second rather than every 40 ms.
                Thread.Sleep(1000);
            }
        }
    }

    private static string YesNo()
    {
        // Falls back to the action's name when the key lookup returns null.
        var yes = KeyBindings.Keys(KeyBindings.Confirm) ?? "Confirm";
        var no = KeyBindings.Keys(KeyBindings.Cancel) ?? "Back";
        return $"{yes}: yes. {no}: no.";
    }

    /// <summary>
    /// The member row under the cursor. The rows are linked from offset 56 of the panel,
    /// each entry's unit at offset 40. Null when the row is not a party member.
    /// </summary>
    private static unsafe string? Member(nint el, int cursor, int count)
    {
        // Accepts only counts 1 to 8 and a cursor inside the count.
        if (count is < 1 or > 8 || cursor < 0 || cursor >= count) { return null; }
        nint anchor = 0, unit = 0;
        if (!Utils.TryReadRaw(el + 56, &anchor, 8)) { return null; }
        // Each entry's first 8 bytes link to the next. Values below 0x10000 are taken as no
        // pointer and end the walk.
        for (var i = 0; i < cursor && anchor >= 0x10000; i++)
        {
            if (!Utils.TryReadRaw(anchor, &anchor, 8)) { return null; }
        }
        if (anchor < 0x10000 || !Utils.TryReadRaw(anchor + 40, &unit, 8)
            || BattleState.UnitOf(unit) is not { } battler || battler.IsEnemy)
        {
            return null;
        }
        var parts = BattleText.Head(battler);
        // The level goes second.
        if (Party.Stats(battler.Id) is { } stats) { parts.Insert(1, $"level {stats.Item1}"); }
        // The position is 1-based, so cursor 1 with count 4 reads "2 of 4."
        return $"{string.Join(", ", parts)}, {cursor + 1} of {count}.";
    }
}
