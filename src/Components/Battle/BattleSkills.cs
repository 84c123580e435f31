using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

// Your own turn's skill list, the twin of BattleItems: each row is said with its cost, its place
// in the list and its description, and left in BattleText.ListSkill for the panel keys. A row
// count that does not match the Persona's skills is logged once and left silent.
internal class BattleSkills
{
    private readonly Thread _thread;

    internal BattleSkills()
    {
        _thread = new Thread(Poll)
        {
            IsBackground = true,
            Name = "P5RAccess.BattleSkills",
        };
        _thread.Start();
    }

    private void Poll()
    {
        var spoken = "";
        var logged = "";
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus())
                    continue;
                nint package = BattleState.InBattle ? BattleState.Package : 0;
                nint gui = BattleState.Gui(package);
                // Leaving the list clears spoken, so the next visit opens with "Skills." again.
                if (
                    package == 0
                    || BattleState.MenuMode() != BattleState.SkillMenu
                    || BattleState.CommandPhase(gui).Phase != BattleState.PhaseSkillList
                )
                {
                    spoken = "";
                    BattleText.ListSkill = null;
                    continue;
                }
                if (
                    VelvetData.MouseList(TaskRegistry.FindNode("battle"), 64) is not (int list, int row)
                    || BattleState.Actor(gui) is not { } actor
                    || BattleState.PersonaSlot(actor) is not var (persona, known)
                )
                    continue;
                // The rows are the Persona's skills in order, as BattleState.ListSkill takes them.
                if (list != known.Count)
                {
                    var status = $"{list}|{known.Count}";
                    if (status != logged)
                    {
                        logged = status;
                        Utils.Log($"[BattleSkills] rows do not match: the list has {list} rows, the Persona {known.Count} skills — silent");
                    }
                    continue;
                }
                var skill = known[row];
                // The member's maximum HP turns an HP cost from a percentage into points; it is
                // asked for once a visit and any answer so far is used.
                if (spoken == "")
                    PartyMaxHp.Ask(actor.Id);
                List<string> parts = [ItemText.Name(1, skill) ?? $"Skill {skill}"];
                if (PersonaSkillCursor.Cost(skill, PartyMaxHp.Since(actor.Id, 0)) is { } cost)
                    parts.Add(cost);
                parts.Add($"{row + 1} of {list}");
                var help = MessagePanel.ReadMessage(8, skill) is { Length: > 0 } text ? BattleText.Spoken(text) : null;
                // The actor is part of the key, so the next member landing on the same row and
                // skill hears it too.
                string key = $"{actor.Participate}|{row}|{skill}";
                BattleText.ListSkill = new BattleText.ShownSkill(key, parts, help, ItemText.Name(4, persona));
                if (key == spoken)
                    continue;
                string line = string.Join(", ", parts) + "." + (help != null ? " " + help : "");
                if (spoken == "")
                    line = "Skills. " + line;
                spoken = key;
                Speech.SayAsync(line);
            }
            catch (System.Exception exception)
            {
                Utils.LogError($"[BattleSkills] poll failed: {exception.GetType().Name}: {exception.Message}");
                // A failure that repeats is logged once a second rather than every 40 ms.
                Thread.Sleep(1000);
            }
        }
    }
}
