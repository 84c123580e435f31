using System;
using System.Text;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Reads the two name-entry screens by their task data: the given and
/// family name lines, or the group name line, as UCS-2 text, with the
/// keyboard box opening and the OK button becoming takeable spoken as
/// they happen, and each typed or deleted letter echoed.
/// </summary>
internal class NameEntry
{
    private const string TaskName = "name_entry";
    private const int OffOuter = 0x14;
    private const int OffInner = 0x18;
    private const int OffPastGiven = 0x24;
    private const int OffBox = 0x27;
    private const int OffOk = 0xC94;

    private const int OffTeam = 0x2D1C;
    private const int OffGiven = 0x24D8;
    private const int OffFamily = 0x26D8;
    private const int OffTeamName = 0x28D8;
    private const int FieldBytes = 0x40;

    private const int Running = 4;
    private const int Typing = 0;

    private const int TeamConfirmAction = 19; // Box Confirm: confirm in the keyboard box, take the team's name outside it

    private readonly byte[] _buf = new byte[FieldBytes];

    internal NameEntry() =>
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.NameEntry" }.Start();

    private unsafe void Poll()
    {
        nint lastWork = 0;
        // What was seen last poll, to say only what a key changed: the grid
        // arrows move the cursor with no data change, and the box updates
        // letter by letter.
        string given = "", family = "", teamName = "";
        bool box = false, ok = false;
        // Which name the OK button confirms.
        int which = 0;

        while (true)
        {
            Thread.Sleep(50);
            try
            {
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                int outer = 0, inner = 0, team = 0;
                // When the task is gone or not running, lastWork is cleared, so the next screen
                // gives its opening words again.
                if (work == 0
                    || !Utils.TryReadRaw(work + OffOuter, &outer, 4) || outer != Running
                    || !Utils.TryReadRaw(work + OffInner, &inner, 4))
                { lastWork = 0; continue; }

                // If this read fails, team stays 0 and the screen is handled as the personal-name
                // one.
                Utils.TryReadRaw(work + OffTeam, &team, 4);
                if (team != 0)
                {
                    // A failed read keeps the last known name, so no false echo is said.
                    string name = Read(work + OffTeamName, spaces: true) ?? teamName;
                    // On a new screen, the baselines are set without echoing anything.
                    if (work != lastWork)
                    {
                        lastWork = work;
                        teamName = name;
                        box = false;
                        string key = KeyBindings.Keys(TeamConfirmAction) ?? "Confirm";
                        Speech.SayAsync(
                            $"A name for the group: {(name.Length > 0 ? name : "empty")}. {key} takes it; " +
                            "Enter opens the keyboard box to type another, and Enter again takes that one.",
                            suppressIfBusy: true);
                        continue;
                    }

                    // The keyboard notice and the echoes are given only in the typing state.
                    if (inner != Typing) continue;      // the confirm dialogue: not ours to say

                    byte tBox = 0;
                    Utils.TryReadRaw(work + OffBox, &tBox, 1);
                    // Only a transition worth saying, not the whole name again.
                    if (tBox == 1 && !box)
                        Speech.SayAsync($"Keyboard. Group name{(name.Length > 0 ? ": " + name : ", empty")}. Use the keyboard to enter a name.", suppressIfBusy: true);

                    // The echo compares against the name from the last poll, so it must run before
                    // teamName is updated.
                    if (name != teamName) Echo(teamName, name);
                    teamName = name;
                    box = tBox == 1;
                    continue;
                }

                if (work != lastWork)
                {
                    lastWork = work;
                    // An unreadable field starts out empty, so its first good read is echoed as
                    // the whole name.
                    given = Read(work + OffGiven) ?? "";
                    family = Read(work + OffFamily) ?? "";
                    box = ok = false;
                    which = 0;
                    string key = KeyBindings.Keys(0) ?? "Confirm";
                    Speech.SayAsync(
                        "Sign your name. Enter opens the keyboard box: type your " +
                        $"given name, then Enter, then {key} on OK. The family name follows the same way.",
                        suppressIfBusy: true);
                    continue;
                }

                if (inner != Typing) continue;

                byte box2 = 0, ok2 = 0, pastGiven = 0;
                Utils.TryReadRaw(work + OffBox, &box2, 1);
                Utils.TryReadRaw(work + OffOk, &ok2, 1);
                Utils.TryReadRaw(work + OffPastGiven, &pastGiven, 1);   // which name OK confirms: advanced and typing
                string given2 = Read(work + OffGiven) ?? given;
                string family2 = Read(work + OffFamily) ?? family;

                if (box2 == 1 && !box)
                {
                    // A pastGiven of 1 means the box is for the family name.
                    which = pastGiven == 1 ? 1 : 0;
                    string target = which == 0 ? given2 : family2;
                    Speech.SayAsync(
                        $"Keyboard. {(which == 0 ? "Given" : "Family")} name{(target.Length > 0 ? ": " + target : ", empty")}. Use the keyboard to enter a name.",
                        suppressIfBusy: true);
                }

                // When both names change in one poll, the given name wins. which follows the name
                // last edited, so the OK notice names that one.
                if (given2 != given) { Echo(given, given2); which = 0; }
                else if (family2 != family) { Echo(family, family2); which = 1; }

                // Only the moment OK becomes takeable is said, not every poll while it stays so.
                if (ok2 == 1 && !ok)
                {
                    string target = which == 0 ? given2 : family2;
                    Speech.SayAsync($"OK. Confirm {(which == 0 ? "given" : "family")} name: {(target.Length > 0 ? target : "empty")}.", suppressIfBusy: true);
                }

                given = given2; family = family2;
                box = box2 == 1; ok = ok2 == 1;
            }
            catch (Exception e)
            {
                Utils.LogError("[NameEntry] poll failed: " + e.GetType().Name + ": " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// What one key did: a letter typed at the end, a delete, or a letter
    /// in the middle of the name.
    /// </summary>
    private static void Echo(string was, string now)
    {
        // "Ann" to "Anna" says "a", and "Anna" to "Ann" says "Deleted a". Any other change says
        // the whole name.
        if (now.Length == was.Length + 1 && now.StartsWith(was))
            Speech.SayAsync(Letter(now[^1]), suppressIfBusy: true);
        else if (was.Length == now.Length + 1 && was.StartsWith(now))
            Speech.SayAsync("Deleted " + Letter(was[^1]), suppressIfBusy: true);
        else
            Speech.SayAsync(now.Length > 0 ? now : "Empty", suppressIfBusy: true);
    }

    /// <summary>
    /// "A" is said as "cap A" and ' ' as "space"; other characters are said as they are.
    /// </summary>
    private static string Letter(char c) => c == ' ' ? "space" : char.IsUpper(c) ? $"cap {c}" : c.ToString();

    /// <summary>
    /// _buf is shared between calls. Read is only called from the poll thread.
    /// </summary>
    private unsafe string Read(nint at, bool spaces = false)
    {
        fixed (byte* b = _buf)
            if (!Utils.TryReadRaw(at, b, FieldBytes)) return null;

        var sb = new StringBuilder();
        // Up to 32 little-endian UTF-16 units are read, stopping at the first zero.
        for (int i = 0; i + 1 < FieldBytes; i += 2)
        {
            char c = (char)(_buf[i] | _buf[i + 1] << 8);
            if (c == 0) break;
            // The wide space is kept only for team names. A full-width form becomes its ASCII
            // counterpart: U+FF21 minus 0xFEE0 is 0x41, 'A'.
            if (c == 0x3000) { if (spaces) sb.Append(' '); }   // the wide space
            else sb.Append(c is >= '\uFF01' and <= '\uFF5E' ? (char)(c - 0xFEE0) : c);
        }

        // A team name's trailing pad isn't part of it.
        return spaces ? sb.ToString().TrimEnd() : sb.ToString();
    }
}
