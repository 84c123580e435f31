using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

// The Hold Up: while the negotiation's buttons are up, this says which foe is held up and describes the next one
// when the negotiation moves on. An All-Out choice is announced, and its finish is announced once every foe shows
// the finish pose and none it hurt is left standing. The money or item a negotiation hands over is read out too.
internal class BattleHoldUp
{
    private readonly Thread _thread;

    internal BattleHoldUp()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.BattleHoldUp" };
        _thread.Start();
    }

    // The negotiation choice that is the All-Out.
    private const int AllOutChoice = 1;

    // The talk state while the negotiation's buttons wait for a choice.
    private const long ButtonsState = 0x140B50E40;

    // The talk states the All-Out choice leaves behind.
    private const long AllOutState = 0x140B50060;
    private const long AllOutNextState = 0x140B50050;

    // Offset 0xA0: in the talk job, the choice made (0 while the buttons wait); in a foe's unit, the pose flag,
    // SceneFinish while it takes the finish.
    private const int UnitScene = 0xA0;
    private const int SceneFinish = 1;

    // The finish check has a limited lifetime: if the finish is not seen within this window the check is abandoned
    // and nothing is said.
    private const long FinishWindowMs = 12000;

    // Offsets in the talk job: the message shown, the reward's kind, the yen, its doubling flag and the item id.
    private const int TalkMessage = 456;
    private const int RewardKind = 476;
    private const int RewardYen = 636;
    private const int RewardDouble = 664;
    private const int RewardItem = 640;
    private const int KindYen = 1;
    private const int KindItem = 2;

    // When the All-Out was chosen (Environment.TickCount64); 0 while no finish is watched for.
    private long _allOutAt;
    // The foes standing at the choice, with their HP then.
    private List<(nint Ptr, nint Participate, int Hp)> _foes = [];
    // The party member whose turn it was at the choice.
    private int _leaderId;
    private string? _leaderName;
    // The moment of the All-Out choice for the other components; cleared when the battle ends.
    internal static long AllOutChosenAt;

    private unsafe nint _rewardCtx;
    private bool _rewardSaid;
    private int _talkState = -1;
    private string _probe = "";

    // The personality type in the enemy talk table.
    private static readonly nint TalkInfo = unchecked((nint)0x142345B00);
    private const int TalkInfoStride = 0x18;
    private const int TalkInfoPersonalityOffset = 1;

    // Each poll watches the finish and the reward, then the negotiation: the buttons coming up say Hold Up and the
    // held foe, another foe taking its place is described with its position, and the choice, or the state the
    // buttons end in, tells an All-Out.
    private unsafe void Poll()
    {
        bool atButtons = false;
        bool fresh = false;
        nint announced = 0;
        nint job = 0;
        while (true)
        {
            // Polls fastest while the buttons are up, so the choice and the state after it are
            // caught quickly.
            Thread.Sleep(atButtons ? 15 : _allOutAt != 0 ? 30 : 60);
            try
            {
                if (!Native.BattleState.InBattle)
                {
                    // Leaving battle drops every watch, and a zero AllOutChosenAt makes
                    // AllOutPlaying false.
                    atButtons = false;
                    _allOutAt = 0;
                    _talkState = -1;
                    _rewardCtx = 0;
                    Volatile.Write(ref AllOutChosenAt, 0);
                    continue;
                }
                WatchFinish();
                (long state, int choice, nint ctx) = State();
                WatchReward(ctx);
                // State 0 here means the talk job vanished since the last poll while the buttons
                // were up, so the remembered job is read directly to see what ended them.
                if (atButtons && state == 0)
                {
                    long lastState = 0;
                    int lastChoice = 0;
                    bool read = Utils.TryReadRaw(job + 0x88, &lastState, 8) && Utils.TryReadRaw(job + UnitScene, &lastChoice, 4);
                    if (read && (lastState == AllOutNextState || lastState == AllOutState) && lastChoice == AllOutChoice)
                        AllOut();
                    else if (read && lastChoice == 0 && lastState == ButtonsState)
                    {
                        Utils.Log($"[BattleHoldUp] ended from the buttons, choice not seen (context says {lastChoice}, state 0x{lastState:X}): the All-Out");
                        AllOut();
                    }
                    else
                        Utils.Log($"[BattleHoldUp] ended from the buttons (read {read}, context says {lastChoice}, state 0x{lastState:X}) — not an All-Out: nothing said");
                }
                // The buttons count as up only while no choice is recorded in the job.
                bool buttons = state == ButtonsState && choice == 0;
                if (buttons && !atButtons)
                {
                    fresh = true;
                    announced = 0;
                }
                if (buttons)
                {
                    job = ctx;
                    List<Native.BattleState.Unit> foes = Native.BattleState.Foes(Native.BattleState.Package);
                    nint held = HeldShadow();
                    // When the held foe cannot be read and only one foe remains, that foe is taken
                    // to be the one held.
                    if (held == 0 && foes.Count == 1)
                        held = foes[0].Participate;
                    if (fresh)
                    {
                        fresh = false;
                        announced = held;
                        Speech.SayAsync(("Hold Up! " + Describe(held, false)).TrimEnd(), !Speech.FeedProtected);
                    }
                    else if (held != 0 && held != announced)
                    {
                        bool first = announced == 0;
                        announced = held;
                        Speech.SayAsync(Describe(held, true).TrimEnd(), !first);
                    }
                }
                else if (atButtons && choice > 0)
                {
                    Utils.Log($"[BattleHoldUp] choice {choice}");
                    if (choice == AllOutChoice)
                        AllOut();
                }
                // Each time the buttons go down, one finished Hold Up is counted for BattleText.
                if (atButtons && !buttons)
                    Interlocked.Increment(ref BattleText.HoldUpsEnded);
                atButtons = buttons;
            }
            catch (Exception e)
            {
                Utils.LogError("[BattleHoldUp] poll failed: " + e.GetType().Name + ": " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }

    // True from the All-Out choice until a turn is announced after it.
    internal static bool AllOutPlaying
    {
        get
        {
            long chosen = Volatile.Read(ref AllOutChosenAt);
            // Zero means no All-Out; a turn announced after the choice ends the playing period.
            return chosen > 0 && Volatile.Read(ref BattleText.TurnSaidAt) < chosen;
        }
    }

    // The All-Out choice: says it, records the foes and the leader, and starts watching for the finish.
    private void AllOut()
    {
        Interlocked.Increment(ref BattleText.Actions);
        Volatile.Write(ref BattleText.OneMoreUser, 0);
        // The game's All-Out is wordless, so this line describes it.
        Speech.SayFeedAsync(Looks.Take("battle.allout")
                ? "All-Out Attack. The party leaps over the fallen foes as black silhouettes on a red screen that cracks like glass, their portraits flash by in red shards, then a dark red cloud of slashes and sparks swallows the enemies."
                : "All-Out Attack.",
            9000);
        // The foes and their HP at the choice are kept so the finish check can tell which foes the
        // attack hurt.
        _foes = Native.BattleState.Foes(Native.BattleState.Package).Select(u => (u.UnitPtr, u.Participate, u.Hp)).ToList();
        Native.BattleState.Unit? turn = Native.BattleState.UnitOf((nint)Volatile.Read(ref BattleText.TurnMember));
        _leaderId = turn is { IsEnemy: false } leader ? leader.Id : 0;
        // On an enemy's turn or an unknown member, the id is 0 and the name null, so the finish
        // uses the plain line.
        _leaderName = turn is { IsEnemy: false } member ? Native.BattleState.Name(member) : null;
        _allOutAt = Environment.TickCount64;
        Volatile.Write(ref AllOutChosenAt, _allOutAt);
        Utils.Log($"[BattleHoldUp] All-Out led by {_leaderName ?? "nobody known"} ({_leaderId}), {_foes.Count} enemies standing");
    }

    // Says the money or the item a negotiation hands over, once per talk job.
    private unsafe void WatchReward(nint ctx)
    {
        if (ctx == 0)
        {
            _talkState = -1;
            return;
        }
        // A new talk job resets the reward state, so each job can speak at most one reward.
        if (ctx != _rewardCtx)
        {
            _rewardCtx = ctx;
            _talkState = -1;
            _rewardSaid = false;
        }
        int message = -1;
        int kind = 0;
        // Only a change of the shown message is examined; a failed read leaves the state as it
        // was, so the next poll tries again.
        if (!Utils.TryReadRaw(ctx + TalkMessage, &message, 4) || !Utils.TryReadRaw(ctx + RewardKind, &kind, 4) ||
            message == _talkState)
            return;
        // The message is recorded even when it carries no reward, so it is not examined again.
        _talkState = message;
        if (_rewardSaid || kind is not (KindYen or KindItem))
            return;
        string? line = null;
        if (kind == KindYen)
        {
            int yen = 0;
            byte doubled = 0;
            if (!Utils.TryReadRaw(ctx + RewardYen, &yen, 4) || !Utils.TryReadRaw(ctx + RewardDouble, &doubled, 1))
                return;
            if (doubled != 0)
                yen *= 2;
            if (yen > 0)
                line = $"Obtained {yen:N0} yen.";
        }
        else
        {
            ushort item = 0;
            if (!Utils.TryReadRaw(ctx + RewardItem, &item, 2))
                return;
            string? name = ItemText.ItemName(item);
            if (name != null)
                line = "Obtained " + name + ".";
            else
                Utils.Log($"[BattleHoldUp] reward item 0x{item:X} has no name — not worded");
        }
        // Marked as said even for zero yen or an unnamed item, so nothing more is said for this
        // job.
        _rewardSaid = true;
        if (line != null)
            Speech.SayAsync(line, false);
    }

    // After the All-Out choice: the finish is announced once every recorded foe shows the finish pose and no foe
    // it hurt is left standing.
    private unsafe void WatchFinish()
    {
        if (_allOutAt == 0)
            return;
        // The pose flag and HP of each recorded foe, logged when they change.
        List<string> reads = new List<string>();
        foreach ((nint ptr, nint participate, int _) in _foes)
        {
            int scene = -9;
            bool readScene = Utils.TryReadRaw(ptr + UnitScene, &scene, 4);
            Native.BattleState.Unit? u = Native.BattleState.UnitOf(participate);
            reads.Add($"{(readScene ? scene : -1)}/{((u is { } p) ? (p.IsDead ? "dead" : p.Hp.ToString()) : "gone")}");
        }
        string probe = string.Join(" ", reads);
        if (probe != _probe)
        {
            _probe = probe;
            Utils.Log($"[FinishProbe] +{Environment.TickCount64 - _allOutAt} ms: {probe}");
        }
        // The window is checked after the probe, so the last state seen is still logged before the
        // watch ends silently.
        if (Environment.TickCount64 - _allOutAt > FinishWindowMs || _foes.Count == 0)
        {
            Utils.Log("[BattleHoldUp] All-Out: no finish (the battle goes on)");
            _allOutAt = 0;
            return;
        }
        // Every recorded foe must show the finish pose; otherwise the check repeats next poll.
        foreach ((nint ptr, nint _, int _) in _foes)
        {
            int scene = 0;
            // A failed read already refuses the finish.
            if (!Utils.TryReadRaw(ptr + UnitScene, &scene, 4) || scene != SceneFinish)
                return;
        }
        // Cleared before the HP test, so a finish refused below is never tried again.
        _allOutAt = 0;
        // A dead foe reads 0, a gone one -1, a living one at least 1.
        List<int> now = _foes.Select(f => Native.BattleState.UnitOf(f.Participate) is { } p
            ? (p.IsDead ? 0 : Math.Max(p.Hp, 1)) : -1).ToList();
        string goalposts = $"HP {string.Join(", ", _foes.Select(f => f.Hp))} at the choice, {string.Join(", ", now)} now";
        if (!AllOutFinish.IsFinish(_foes.Select(f => f.Hp).ToList(), now))
        {
            Utils.Log($"[BattleHoldUp] All-Out: the pose flag is up on a foe it hurt and left standing ({goalposts}) — no finish");
            return;
        }
        string? leaderName = _leaderName;
        Speech.SayFeedAsync(leaderName is not null
                ? AllOutLooks.FinishLine(_leaderId, leaderName)
                : "All-Out finish.",
            FinishWindowMs);
        Utils.Log($"[BattleHoldUp] All-Out: the pose flag is up, no foe hurt and standing ({goalposts}): the finish");
    }

    // The enemy unit whose negotiation is running, or 0, read through the enemy talk task's job.
    private static unsafe nint HeldShadow()
    {
        nint work = Native.TaskRegistry.WorkOf(Native.TaskRegistry.FindNode("enemytalk"));
        nint action = 0;
        nint actor = 0;
        nint part = 0;
        return work != 0
            && Utils.TryReadRaw(work + 0x20, &action, 8) && action >= 0x10000
            && Utils.TryReadRaw(action + 0x10, &actor, 8) && actor >= 0x10000
            && Utils.TryReadRaw(actor + 0x60, &part, 8)
            && Native.BattleState.UnitOf(part) is { IsEnemy: true }
                ? part
                : 0;
    }

    // One foe for the announcement: its name, level and personality, and with withPosition its place among the
    // foes in screen order.
    private static unsafe string Describe(nint part, bool withPosition)
    {
        if (Native.BattleState.UnitOf(part) is not { IsEnemy: true } u)
            return "";
        byte personality = byte.MaxValue;
        // The read result is ignored; on failure the personality stays 255, so no personality is
        // worded and the type is logged.
        Utils.TryReadRaw(TalkInfo + (nint)u.Id * TalkInfoStride + TalkInfoPersonalityOffset, &personality, 1);
        string? coWords = personality switch
        {
            0 => "Timid",
            1 => "Irritable",
            2 => "Upbeat",
            3 => "Gloomy",
            _ => null,
        };
        if (coWords == null)
            Utils.Log($"[BattleHoldUp] personality type {personality} for enemy {u.Id} — not worded yet");
        // The level only when the game shows the foe's stats.
        string level = !Native.BattleState.StatsHidden(u)
            && Native.BattleState.EnemyRecord(u.Id) is { Item2: > 0 } e
                ? $", level {e.Item2}"
                : "";
        string said = $"{Native.BattleState.Name(u)}{level}{(coWords != null ? ", " + coWords : "")}";
        if (withPosition)
        {
            List<Native.BattleState.Unit> foes = Native.BattleState.InScreenOrder(Native.BattleState.Foes(Native.BattleState.Package));
            int index = foes.FindIndex(x => x.Participate == part);
            // The second of three foes adds ", 2 of 3"; a foe not found among them gets no
            // position.
            if (index >= 0)
                said += $", {index + 1} of {foes.Count}";
        }
        // The trailing ". " lets callers append text directly; they trim it, so an unknown foe
        // leaves just "Hold Up!".
        return said + ". ";
    }

    // The enemy talk task's job: its talk state, the choice made and the job itself; (0, -1, 0) when there is none.
    private static unsafe (long, int, nint) State()
    {
        nint work = Native.TaskRegistry.WorkOf(Native.TaskRegistry.FindNode("enemytalk"));
        nint job = 0;
        long state = 0;
        int choice = -1;
        // Any failed read yields state 0, which Poll treats as the talk job having ended.
        if (work == 0 || !Utils.TryReadRaw(work + 0x20, &job, 8) || job < 0x10000
            || !Utils.TryReadRaw(job + 0x88, &state, 8) || !Utils.TryReadRaw(job + UnitScene, &choice, 4))
            return (0, -1, 0);
        return (state, choice, job);
    }
}
