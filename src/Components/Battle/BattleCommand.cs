using System.Collections.Concurrent;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

/// <summary>
/// Reads the battle command menu on a worker thread and speaks whose turn it
/// is, what is being aimed at, and the prompts the menu steps through.
/// </summary>
internal class BattleCommand
{
    // Command steps, as BattleState.CommandPhase reports them.
    private const int SkillTarget   = 4;
    private const int ItemList      = 6;
    private const int BatonPass     = 8;
    private const int GuardPrompt   = 11;
    private const int SwitchIn      = 12;
    private const int SwitchConfirm = 13;
    private const int SwitchOut     = 14;
    private const int SwitchMember  = 21;
    private const int SwitchReserve = 23;
    private const int Intel         = 24;
    private const int ShowtimeOffer = 28;
    private const int Showtime      = 29;

    // Key binding actions.
    private const int DownShotKey = 74;
    private const int ShowtimeKey = 75;

    private readonly System.Threading.Thread _thread;

    internal BattleCommand()
    {
        _thread = new System.Threading.Thread(Poll)
                      {
                          IsBackground = true,
                          Name = "P5RAccess.BattleCommand",
                      };
        _thread.Start();
    }

    /// <summary>
    /// The Down Shot hint, worded with the key bound to it, or Tab when
    /// nothing is bound. Built per use, since the binding may change.
    /// </summary>
    private static string DownShotLine => $"Down Shot: {KeyBindings.Keys(DownShotKey) ?? "Tab"}.";

    /// <summary>
    /// The switch prompt's line for this step, with a key that changes when
    /// its subject does, or two nulls when there is nothing to say.
    /// </summary>
    private static (string? Gate, string? Line) SwapLine(int phase, nint gui)
    {
        var targets = BattleState.Targets(gui);
        // An actor only when the single target is an ally.
        var actor   = targets is {Count: 1} && !targets[0].IsEnemy ? (BattleState.Unit?) targets[0] : null;

        if (phase == SwitchOut)
        {
            // The member switching out, with their place in the line-up.
            if (actor is { } m)
            {
                // Id 1 is left out of both the position and the count: slot 0 of three others
                // reads "1 of 3".
                var party = Party.LineUp().Where(id => id != 1).ToList();
                var slot  = party.IndexOf(m.Id);
                // The gate names the member, so moving to another one speaks again.
                return ($"out|{m.Participate}",
                        $"{BattleText.Describe(m)}{(slot >= 0 ? $", {slot + 1} of {party.Count}." : ".")}");
            }
        }
        else if (phase == SwitchIn)
        {
            if (BattleState.SwapIn(gui) is (var main, var idx, var count) &&
                Party.BattleName(main) is { } name)
            {
                // Stats are left out when they can't be read.
                var stats = Party.Stats(main) is (var level, var hp, var sp) ? $", level {level}, HP {hp}, SP {sp}" : "";
                return ($"in|{main}", $"{name}{stats}, {idx + 1} of {count}.");
            }
        }
        else if (phase == SwitchConfirm)
        {
            if (actor is { } m && BattleState.SwapIn(gui) is (var main, _, _) &&
                BattleState.Name(m) is { } name && Party.BattleName(main) is { } incoming)
            {
                return ($"confirm|{m.Participate}|{main}", $"Switch out? {name} for {incoming}.");
            }
        }

        return (null, null);
    }

    /// <summary>All enemies, with who among them is weak, technical or blocked.</summary>
    private static string AllEnemiesLine(List<BattleState.Unit> targets, bool gun, int skill, bool melee)
    {
        var names = new Dictionary<string, List<string>>();
        foreach (var e in BattleState.InScreenOrder(targets))
        {
            // Units without a mark are skipped; units with a mark outside weak, technical and
            // blocked are gathered but never spoken.
            if (BattleText.Mark(e, skill, gun, melee, true) is not {} tag)
                continue;
            names.TryGetValue(tag, out var tagNames);
            (names[tag] = tagNames ??= []).Add(BattleState.Name(e) ?? "Unknown");
        }

        var line = "All enemies.";
        foreach (var tag in (string[]) ["weak", "technical", "blocked"])
        {
            if (!names.TryGetValue(tag, out var named))
                continue;
            // "weak" with A and B gives " Weak: A, B."
            line += $" {char.ToUpperInvariant(tag[0])}{tag[1..]}: {string.Join(", ", named)}.";
        }

        return line;
    }

    /// <summary>
    /// The speakable target line: the selected unit with its mark, or the
    /// group when several are selected. With <paramref name="excludeActor"/>
    /// an ally is told as already acted or, while still to act, as able to
    /// hit a weakness, and the actor is left out of the position count.
    /// </summary>
    private static string TargetLine(nint package, BattleState.Unit member, List<BattleState.Unit> targets, bool gun,
                                     int skill, bool withPosition, bool excludeActor = false, bool melee = false)
    {
        if (targets.Count > 1)
            return targets.All(a => a.IsEnemy) ? AllEnemiesLine(targets, gun, skill, melee) : "All allies.";

        var t    = targets[0];
        var line = BattleText.Describe(t, BattleText.Mark(t, skill, gun, melee));
        // Already acted is told in place of weak.
        if (excludeActor && !t.IsEnemy)
            line += !t.StillToAct ? ", already acted" :
                    BattleState.CanHitWeakness(package, t) ? ", weak" : "";
        if (withPosition)
        {
            // Position counts living units, enemies only when they are combatants, and leaves out
            // the actor when asked.
            var order = BattleState.InScreenOrder(BattleState.Units(package, t.IsEnemy)
                                                             .Where(u => !u.IsDead                             &&
                                                                         (!u.IsEnemy || u.IsCombatant)         &&
                                                                         !(excludeActor && u.Participate == member.Participate)).ToList());
            var pos = order.FindIndex(u => u.Participate == t.Participate);
            // A target not found in that order gets no position.
            if (pos >= 0)
                line += $", {pos + 1} of {order.Count}";
        }

        return line + ".";
    }

    private void Poll()
    {
        nint actorId        = 0;     // Participant whose turn was last declared
        int  turn           = -1;    // Action count at that declaration
        int  cuts           = -1;    // Hold-ups ended, as of the last acting frame
        string? turnLine    = null;  // Turn declaration still to be spoken
        long turnSeenAt     = 0;     // When turnLine was decided
        string? lastTargets = null;  // Target key read last frame
        string? lastAim     = null;  // Target key last spoken
        bool gunned         = false; // The gun's opening line was spoken
        bool warned         = false; // "Guard?" was spoken
        bool downed         = false; // The Down Shot hint was spoken
        int  phase          = -1;
        bool reannounce     = false; // The step changed and wants its target read again
        string memberLine   = "";    // Lead-in voiced with the next target line
        int  batonArms      = 0;     // Baton Pass level this command sets, 0 none
        int  batonAt        = -1;    // The action count that level was set at
        HashSet<int> logged = [];    // Unknown command steps already logged, once each
        nint intelShown     = 0;     // Unit last read on the intel screen
        nint intelNext      = 0;     // First unit the intel screen opened on
        bool rushOn         = false; // Rush mode active
        bool rushEnded      = false; // Rush ended; told with the next turn
        int  showtimeCaller = 0;     // Member who was offered a Showtime
        string? swapGate    = null;  // Switch prompt key read last frame
        string? swapSaid    = null;  // Switch prompt key last spoken
        int  swapPhase      = -1;    // The step that switch line was spoken for
        while (true)
        {
            // 40 ms a poll, about 25 a second; "a frame" in these comments means one poll.
            Thread.Sleep(40);
            try
            {
                // Without focus nothing is reset, so state carries on when focus returns.
                if (!Utils.GameHasFocus())
                    continue;

                var package = BattleState.InBattle ? BattleState.Package : 0;
                if (package == 0)
                {
                    actorId     = 0;
                    cuts        = -1;
                    turn        = -1;
                    turnLine    = null;
                    lastAim     = null;
                    lastTargets = null;
                    warned      = false;
                    gunned      = false;
                    Volatile.Write(ref BattleText.TurnMember, 0);
                    BattleText.Aimed = null;
                    batonArms        = 0;
                    BattleText.Baton.Clear();
                    Volatile.Write(ref BattleText.BatonLanded, 0);
                    rushEnded = false;
                    rushOn    = false;
                    continue;
                }

                var gui = BattleState.Gui(package);

                // Rush mode: announced as it starts, its end told with the
                // next turn.
                var rushNow = BattleState.RushOn(gui);
                if (rushNow && !rushOn)
                {
                    Speech.SayAsync("Rush.", true);
                    rushEnded = false;
                }
                else if (!rushNow && rushOn)
                    rushEnded = true;
                rushOn = rushNow;

                // The party member whose command this is, or nobody.
                var member = BattleState.Actor(gui);

                // A follow-up action of the last declared member reads the
                // gun's targets as theirs.
                var turnMember = Volatile.Read(ref BattleText.TurnMember);
                // With no command shown, the gun's targets are read as a follow-up only when the
                // last declared member is the one holding 1 More.
                var turnGun    = member == null && turnMember != 0 &&
                                 Volatile.Read(ref BattleText.OneMoreUser) == turnMember;
                var guns       = BattleState.GunTargets(gui, turnGun);

                // A held gun aim with no command behind it: spoken once it has
                // stayed put for a frame.
                if (member == null && guns == null && turnMember != 0 && lastAim != null &&
                    BattleState.GunTargets(gui, true) is {Count: 1} held &&
                    BattleState.UnitOf((nint) turnMember) is {IsEnemy: false} shooter)
                {
                    var resolved = held[0].Participate.ToString();
                    if (resolved == lastTargets && resolved != lastAim)
                    {
                        lastAim = resolved;
                        var aim = new BattleText.Aim(held[0].Participate, 0, true, false);
                        BattleText.Aimed     = aim;
                        BattleText.LastAimed = aim;
                        Speech.SayAsync(TargetLine(package, shooter, held, true, 0, true), true);
                    }

                    // Stored even when nothing is spoken, so the next poll can compare against it.
                    lastTargets = resolved;
                    continue;
                }

                if (member == null && guns == null)
                {
                    // The Showtime offered earlier has started: name it.
                    if (phase == Showtime && showtimeCaller != 0)
                    {
                        var pair = Showtimes.Identify(showtimeCaller, Party.LineUp(),
                                                      s => GameFlags.IsSet(Showtimes.UnlockBit(s)).GetValueOrDefault());
                        if (pair != null)
                            Speech.SayAsync(Showtimes.Line(pair, Looks.Take($"battle.showtime.{pair.Skill}")), true);
                        else
                            Speech.SayAsync("Showtime.", true);
                        showtimeCaller = 0;
                        phase          = -1;
                    }

                    lastTargets      = null;
                    warned           = false;
                    gunned           = false;
                    BattleText.Aimed = null;
                    continue;
                }

                var turnUnit = member == null && turnGun ? BattleState.UnitOf((nint) turnMember) : null;
                var actor    = member ?? turnUnit.GetValueOrDefault();
                var acting   = member != null || turnUnit != null;
                if (acting)
                    Volatile.Write(ref BattleText.CommandSeenAt, Environment.TickCount64);

                var ordinal = Volatile.Read(ref BattleText.Actions);
                var ended   = Volatile.Read(ref BattleText.HoldUpsEnded);

                // The acting member's turn, declared once per action.
                if (acting)
                {
                    // A new declaration comes with a new actor, a new action count, or hold-ups
                    // ended since the last acting frame; cuts of -1 right after a reset doesn't
                    // count as a change.
                    if (actor.Participate != actorId || ordinal != turn || (ended != cuts && cuts >= 0))
                    {
                        var name = BattleState.Name(actor) ?? "Unknown";
                        // "1 More" only when the same member is declared again and is the one
                        // holding it.
                        turnLine = actor.Participate == actorId &&
                                   Volatile.Read(ref BattleText.OneMoreUser) == actor.Participate
                                       ? $"{name}, 1 More."
                                       : $"{name}'s turn.";
                        if (actor.Participate != actorId)
                        {
                            // Read and cleared in one step, so a landing written in between is
                            // never lost, and each one is handed to one turn only.
                            var tip = Interlocked.Exchange(ref BattleText.BatonLanded, 0);
                            // A Baton Pass set on this same action hands its level on.
                            var chained = batonArms > 0 && ordinal == batonAt;
                            // Without a landing or a pass set on this same action, the level is
                            // set to 0, clearing what this member held before.
                            BattleText.Baton[actor.Participate] = tip > 0 ? tip : chained ? batonArms : 0;
                            batonArms = 0;
                        }

                        // Baton level 3 makes skills free, which is told with the turn.
                        if (BattleText.BatonOf(actor.Participate) == 3)
                            turnLine += " Skill Cost 0.";

                        if (rushEnded)
                        {
                            turnLine  = $"Rush stopped. {turnLine}";
                            rushEnded = false;
                        }

                        turnSeenAt = Environment.TickCount64;
                        actorId    = actor.Participate;
                        Volatile.Write(ref BattleText.TurnMember, (long) actorId);
                        turn       = ordinal;
                        lastAim    = null;
                    }
                }

                // Updated only on acting frames, so hold-ups that end between turns still trigger
                // a fresh declaration on the next one.
                if (acting)
                    cuts = ended;

                var (phaseNow, overPhase) = BattleState.CommandPhase(gui);
                if (phaseNow != phase)
                {
                    // Command steps this reader knows; any other is logged once.
                    var known = phaseNow is -1 or >= 2 and <= 8 or >= 10 and <= 18 or >= 20 and <= 24 or
                                            ShowtimeOffer or Showtime;
                    // These steps, and any unknown one, have their target read again even if it
                    // hasn't changed.
                    reannounce = phaseNow is SkillTarget or BatonPass or Showtime || !known;

                    memberLine = "";

                    // A Showtime on offer: told with the turn, or on its own.
                    if (phaseNow == ShowtimeOffer && member != null)
                    {
                        showtimeCaller = actor.Id;
                        var key = KeyBindings.Keys(ShowtimeKey);
                        var tip = key == null ? "Showtime." : $"Showtime: {key}.";
                        // Joined to a pending turn declaration so both are spoken together.
                        if (turnLine != null)
                            turnLine += $" {tip}";
                        else
                            Speech.SayAsync(tip, true);
                    }

                    if (phaseNow == Showtime && member != null)
                        memberLine = "Showtime. ";

                    if (phaseNow == BatonPass && member != null)
                    {
                        // Capped at 3: level 2 gives 3, and 3 stays 3.
                        batonArms  = Math.Min(3, BattleText.BatonOf(actor.Participate) + 1);
                        batonAt    = ordinal;
                        memberLine = $"Baton Pass: {BattleText.BatonBonus(batonArms)}. ";
                    }

                    if (!known && logged.Add(phaseNow))
                        Utils.Log($"[BattleCommand] command step {phaseNow} (from {overPhase}) — first seen, its target is read");

                    phase = phaseNow;
                }

                if (member != null && phaseNow == GuardPrompt)
                {
                    BattleText.Aimed = null;
                    if (!warned)
                    {
                        warned = true;
                        Speech.SayAsync("Guard?", true);
                    }

                    continue;
                }

                // Any other step rearms the prompt for next time.
                warned = false;

                // Battle Intel: each unit as the cursor reaches it.
                if (member != null && phaseNow == Intel)
                {
                    if (BattleState.IntelSelection(gui) is (var unit, var index, var count))
                    {
                        BattleText.Aimed = new BattleText.Aim(unit.Participate, 0, false, false);
                        if (unit.Participate != intelShown)
                        {
                            // The first unit shown after opening is the one marked as next.
                            if (intelShown == 0)
                                intelNext = unit.Participate;
                            var parts = BattleText.Describe(unit).Split(", ").ToList();
                            if (unit.IsEnemy && !BattleState.StatsHidden(unit) &&
                                BattleState.EnemyRecord(unit.Id) is {Item2: > 0} known)
                                parts.Insert(1, $"level {known.Item2}");
                            // Inserted after level, so "next" ends up ahead of it, straight after
                            // the first part.
                            if (unit.Participate == intelNext)
                                parts.Insert(1, "next");
                            // The screen's name leads only the first unit after it opens.
                            Speech.SayAsync($"{(intelShown != 0 ? "" : "Battle Intel. ")}{string.Join(", ", parts)}, {index + 1} of {count}.", true);
                            intelShown = unit.Participate;
                        }
                    }
                    else
                        BattleText.Aimed = null;

                    continue;
                }

                // Leaving Intel resets this, so reopening speaks the screen's name again.
                intelShown = 0;

                // The switch prompts: each line once it has held for a frame.
                if (member != null && phaseNow is >= SwitchIn and <= SwitchOut or SwitchMember or SwitchReserve)
                {
                    BattleText.Aimed = null;
                    var (gate, text) = SwapLine(phaseNow, gui);
                    // Spoken only when this key matches last poll's and differs from the one last
                    // spoken; the lead-in is only used when the step differs from the one last
                    // spoken for.
                    if (gate != null && gate == swapGate && gate != swapSaid)
                    {
                        var lead = phaseNow == swapPhase
                                       ? ""
                                       : phaseNow switch
                                         {
                                             SwitchOut => "Switch out. ",
                                             SwitchIn  => "Switch in. ",
                                             _         => "",
                                         };
                        Speech.SayAsync(lead + text, true);
                        swapSaid  = gate;
                        swapPhase = phaseNow;
                    }

                    // Kept even when nothing is spoken, so the next poll can tell whether it held.
                    swapGate = gate;
                    continue;
                }

                // Leaving the switch prompts clears these, so coming back speaks the prompt again
                // with its lead-in.
                swapGate  = null;
                swapSaid  = null;
                swapPhase = -1;

                var targets = guns ?? BattleState.Targets(gui);
                var targetKey = targets != null ? string.Join("|", targets.Select(t => t.Participate)) : null;
                // The same targets two frames running: the pick has settled.
                var settled = targetKey != null && targetKey == lastTargets;
                lastTargets = targetKey;

                var aimPhase      = (guns != null || BattleState.IsCommandScreen(phaseNow)) ||
                                    phaseNow is SkillTarget or BatonPass or Showtime || reannounce;
                var commandScreen = guns == null && BattleState.IsCommandScreen(phaseNow);

                // A skill is read only for a settled pick off the command screen; from the item
                // list it is the shown item's skill.
                var skill = settled && guns == null && !commandScreen
                                ? overPhase == ItemList && BattleText.ListItem is { } shown
                                      ? ItemData.Skill(shown.Item)
                                      : BattleState.ListSkill(actor)
                                : 0;

                // Set only for one settled target in an aiming step; anything else clears it.
                BattleText.Aimed = settled && aimPhase && targets!.Count == 1
                                       ? new BattleText.Aim(targets[0].Participate, skill, guns != null, commandScreen)
                                       : null;
                // A group pick clears the last aim, while a single one replaces it.
                if (settled && aimPhase && targets!.Count > 1)
                    BattleText.LastAimed = null;
                else if (BattleText.Aimed is { } aimed)
                    BattleText.LastAimed = aimed;

                // The turn declaration, with the target once it has settled.
                if (turnLine != null && acting)
                {
                    var since = Environment.TickCount64 - turnSeenAt;
                    // While an action is still playing out, the declaration waits up to 4 seconds
                    // (100 polls) so it isn't spoken over it.
                    if (BattleText.ActionInFlight && since < 4000)
                        continue;
                    // Without a settled target it waits up to 400 ms (10 polls), then the turn is
                    // spoken alone.
                    if (!settled && since < 400)
                        continue;

                    Speech.SayAsync(settled
                                        ? $"{turnLine} {TargetLine(package, actor, targets!, guns != null, skill, false, false, commandScreen)}"
                                        : turnLine,
                                    !Speech.FeedProtected);
                    Volatile.Write(ref BattleText.TurnSaidAt, Environment.TickCount64);
                    turnLine   = null;
                    // Marks the spoken target, so the aim branch below doesn't say it again.
                    lastAim    = settled ? targetKey : null;
                    reannounce = false;
                    if (guns != null)
                        gunned = true;
                    continue;
                }

                // Leaving the gun resets these, so the next gun opens with its ammo line again.
                if (guns == null)
                {
                    downed = false;
                    gunned = false;
                }

                var gunFresh = guns != null && !gunned;
                // Baton Pass only speaks for allies.
                var anyEnemy = phaseNow == BatonPass && targets != null && targets.Any(t => t.IsEnemy);

                // Speaks on a new target key, on the gun's first line, or when a step change asked
                // for a reread.
                if (settled && aimPhase && !anyEnemy && (targetKey != lastAim || gunFresh || reannounce))
                {
                    lastAim    = targetKey;
                    reannounce = false;
                    var said = memberLine + TargetLine(package, actor, targets!, guns != null, skill, true,
                                                       phaseNow == BatonPass, commandScreen);
                    memberLine = "";
                    var downShot = gunFresh && BattleState.GunSpecial(gui) ? $"{DownShotLine} " : "";
                    if (downShot.Length > 0)
                        downed = true;
                    // A negative ammo count gives the line without a number.
                    Speech.SayAsync(!gunFresh       ? said :
                                    actor.Ammo < 0 ? $"Gun. {downShot}{said}" :
                                                     $"Gun, {BattleText.Ammo(actor.Ammo)}. {downShot}{said}",
                                    true);
                    if (guns != null)
                        gunned = true;
                }
                else if (gunned && guns != null && !downed && BattleState.GunSpecial(gui))
                {
                    downed = true;
                    Speech.SayEventAsync(DownShotLine);
                }
            }
            catch (Exception e)
            {
                Utils.LogError($"[BattleCommand] poll failed: {e.GetType().Name}: {e.Message}");
                // A failure that repeats is logged at most about once a second instead of every
                // poll.
                Thread.Sleep(1000);
            }
        }
    }
}
