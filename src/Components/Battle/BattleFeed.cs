using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using p5r.accessibility.Native;
using Unit = p5r.accessibility.Native.BattleState.Unit;

namespace p5r.accessibility.Components.Battle;

/// <summary>
/// Speaks what happens in battle: the banner of a skill or item, what each hit
/// did to its target, misses, nulls, status changes, ammunition and challenge
/// points. Banners and results arrive as display objects whose vtable says
/// what they are; the rest is read from the unit records.
/// </summary>
internal class BattleFeed
{
    // Vtables of the battle display objects in the shipping binary.
    private const long SkillNameVtable = 0x14198BD28;
    private const long MessageUiVtable = 0x14198BD88;
    private const long DamageVtable = 0x14198BB58;

    private const int NumberDamage = 0;
    private const int NumberHeal = 7;
    private const int BannerItem = 2;
    // How soon after a command screen a nameless item banner is given to the
    // unit whose turn it is.
    private const long ItemAfterCommandMs = 400;
    private const int PopupMiss = 1;
    private const int PopupNull = 4;
    // State flags that have no word of their own: the skill's name stands in.
    private const uint UnnamedStateBits = 0xF6180000;
    // Ailment bits that are spoken, the knocked-down bit, the ailments that
    // count as a change, and the state flags that count as a change.
    private const uint AilmentBits = 0x40FFF;
    private const uint DownBit = 0x100000;
    private const uint StatusAilments = 0x140FFF;
    private const uint StateGainFlags = 0xFFF80000;

    // The thread that polls for changes, running for the process lifetime.
    private readonly Thread _thread;

    // State accumulated for the action currently playing out.

    private readonly HashSet<(nint Element, long Vtable, long Text)> _elements = [];
    /// <summary>
    /// The baseline each unit is compared against, taken at the end of each action and while idle.
    /// </summary>
    private readonly Dictionary<nint, (int Hp, int Sp, uint Ailments, UnitStates States, string Name)> _before = [];
    private Pending? _action;
    /// <summary>
    /// Each unit's first target at the last baseline, compared in MovedTarget.
    /// </summary>
    private readonly Dictionary<nint, nint> _targets = [];
    /// <summary>
    /// Null means there is no baseline total yet.
    /// </summary>
    private uint? _scoreTold;
    private long _scoreMovedAt;
    private readonly HashSet<nint> _unknownLogged = [];
    // Ammo last spoken for a gun, so only a count that fell is said.
    private readonly Dictionary<nint, int> _ammoSaid = [];

    // SP at the previous poll: a unit that spent SP names the user.
    private readonly Dictionary<nint, int> _lastSp = [];

    // When each unit first appeared acting; the latest is the current user.
    private readonly Dictionary<nint, long> _actingSince = [];
    // Per unit: the definition id and disaster flag the listed name was read
    // for, and that name.
    private readonly Dictionary<nint, (int Id, bool Disaster, string Name)> _names = [];
    // HP at the previous poll, to see an action still moving.
    private readonly Dictionary<nint, int> _lastHp = [];
    // When status changes outside an action were first seen, so they are
    // spoken once they settle.
    private long _idleMovedAt;

    /// <summary>
    /// What one victim took during an action.
    /// </summary>
    private sealed class Hit
    {
        public nint Unit;
        public bool Heal;
        public readonly List<int> Amounts = [];
        public readonly List<string> Words = [];
    }

    /// <summary>
    /// One action, from its banner or first result until Flush.
    /// </summary>
    private sealed class Pending
    {
        public bool Banner;
        public int Kind;               // 1 skill, 2 item
        public int Skill;
        public Unit? User;
        public readonly List<Hit> Hits = [];
        public readonly List<string> Messages = [];
        public int Misses;
        public int Nulls;
        public readonly List<nint> Nulled = [];
        public readonly Dictionary<nint, int> HpDrops = [];
        public bool BannerSaid;
        public bool MultiHit;
        public bool SawActing;
        public nint BannerElement;
        public long BannerGoneAt;
        public long StartedAt;
        public long LastAt;
        public long ChangedAt;
    }

    internal BattleFeed()
    {
        // As a background thread, it does not keep the process alive at exit.
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.BattleFeed" };
        _thread.Start();
    }

    // 25 checks a second.
    private void Poll()
    {
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                // A package of zero means no battle. All state is cleared so the next battle
                // starts with no baseline.
                var package = BattleState.InBattle ? BattleState.Package : 0;
                if (package == 0)
                {
                    _action = null;
                    BattleText.ActionInFlight = false;
                    _elements.Clear();
                    _before.Clear();
                    _targets.Clear();
                    _names.Clear();
                    _unknownLogged.Clear();
                    _lastSp.Clear();
                    _lastHp.Clear();
                    _actingSince.Clear();
                    _ammoSaid.Clear();
                    _scoreTold = null;
                    _idleMovedAt = 0;
                    continue;
                }
                // One read of the roster per frame; everything below takes from it.
                Dictionary<nint, Unit> roster = [];
                // A unit listed on both sides is kept once, as first read.
                foreach (var unit in BattleState.Units(package, false).Concat(BattleState.Units(package, true)))
                    roster.TryAdd(unit.UnitPtr, unit);

                var now = Environment.TickCount64;
                // A unit that stops acting loses its start time, so acting again stamps it anew
                // and makes it the latest user.
                foreach (var unit in roster.Values)
                    if (!unit.IsActing) _actingSince.Remove(unit.UnitPtr);
                    else _actingSince.TryAdd(unit.UnitPtr, now);
                Scan(BattleState.Gui(package), roster);
                // The clock again, after the scan.
                var poll = Environment.TickCount64;
                if (_action != null)
                {
                    // Each poll where a unit's HP fell adds one to its count of drops, and any HP
                    // change keeps the action open.
                    foreach (var unit in roster.Values)
                        if (_lastHp.TryGetValue(unit.UnitPtr, out var hp) && unit.Hp != hp)
                        {
                            _action.LastAt = poll;
                            if (unit.Hp < hp)
                                _action.HpDrops[unit.UnitPtr] =
                                    _action.HpDrops.GetValueOrDefault(unit.UnitPtr) + 1;
                        }
                    // The acting unit can show up late: taken whenever there
                    // is one.
                    if (_action.User == null)
                    {
                        if (ActingUser(roster) is { } named)
                            _action.User = named;
                    }
                    // The banner waits for its user, or for 300 ms, and is
                    // then said bare.
                    if (_action.Banner && !_action.BannerSaid &&
                        (_action.User != null || poll - _action.StartedAt > 300))
                    {
                        SayBanner(_action);
                        if (_action.User == null)
                            Utils.Log($"[BattleFeed] no user for banner kind {_action.Kind} id {_action.Skill} after {poll - _action.StartedAt} ms, rush {BattleState.RushOn(BattleState.Gui(package))}: " +
                                string.Join("; ", roster.Values.Select(Describe)));
                    }
                    // The action is held while results are still arriving or
                    // its user is still acting.
                    var exchange = _action.Hits.Count > 0 || _action.Messages.Count > 0
                        || _action.Misses > 0 || _action.Nulled.Count > 0 || _action.Nulls > 0;
                    var acting = _action.User != null
                        && roster.TryGetValue(_action.User.Value.UnitPtr, out var user) && user.IsActing;
                    if (acting) _action.SawActing = true;
                    var doneActing = _action.SawActing && !acting;
                    // The banner element has been gone for a second.
                    var bannerStuck = _action.BannerGoneAt > 0 && poll - _action.BannerGoneAt > 1000;
                    var quiet = poll - _action.LastAt;
                    var settled = poll - _action.StartedAt;
                    // Status moved while no result was shown.
                    if (!exchange && _action.ChangedAt == 0 && StatusMoved(roster))
                        _action.ChangedAt = poll;
                    var changed = _action.ChangedAt > 0 && poll - _action.ChangedAt > 300;
                    // The action closes on one of these. Results arrived and have been quiet for
                    // 1000 ms if multi-hit, else 300 ms with a banner or 400 ms without. Results
                    // arrived and status has moved for over 300 ms. Results arrived, the user has
                    // stopped acting, it has been quiet for 300 ms, and the banner has been gone a
                    // second or never existed. No results arrived and the user was never seen
                    // acting, and either the banner has been gone a second or there was no banner
                    // and 3 s have passed. No results after 8 s. Anything at all after 20 s.
                    if (exchange && quiet > (_action.MultiHit ? 1000 : _action.Banner ? 300 : 400)
                        || exchange && changed
                        || exchange && doneActing && quiet > 300 && (bannerStuck || _action.BannerElement == 0)
                        || !exchange && !_action.SawActing && (bannerStuck || _action.BannerElement == 0 && settled > 3000)
                        || !exchange && settled > 8000 || settled > 20000)
                        Flush(roster);
                }
                // Changes outside any action are spoken on their own.
                if (_action == null)
                    Idle(roster);
                // These are written after Flush and Idle, so during those calls they still hold
                // the previous poll's values.
                foreach (var unit in roster.Values)
                {
                    _lastSp[unit.UnitPtr] = unit.Sp;
                    _lastHp[unit.UnitPtr] = unit.Hp;
                }
                PointsLate();
            }
            catch (Exception ex)
            {
                // Nothing may escape the loop: a dead poll thread silences the
                // feed for the rest of the run.
                Utils.LogError($"[BattleFeed] poll failed: {ex.GetType().Name}: {ex.Message}");
                // After a failure the loop pauses for a second, so a repeating error is logged
                // once a second rather than 25 times.
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// Ailments and states gained while no action is open, spoken once they
    /// have held for 300 ms.
    /// </summary>
    private void Idle(Dictionary<nint, Unit> roster)
    {
        var lines = new List<string>();
        var fresh = false;
        foreach (var unit in roster.Values)
            if (_before.TryGetValue(unit.UnitPtr, out var b) && !unit.IsDead)
            {
                var gained = BattleText.AilmentWords(unit.Ailments & ~b.Ailments & AilmentBits).ToList();
                if (unit.IsDown && (b.Ailments & DownBit) == 0)
                {
                    gained.Insert(0, "knocked down");
                    if (unit.IsEnemy) fresh = true;
                }
                gained.AddRange(UnitStates.Changes(b.States, unit.States, true));
                if (gained.Count > 0)
                {
                    var name = BattleState.Name(unit);
                    if (name != null) lines.Add(name + ": " + string.Join(", ", gained));
                }
            }
        // With nothing gained, the baseline follows the roster, so ailments that were lost move it
        // silently.
        if (lines.Count == 0) { _idleMovedAt = 0; Snapshot(roster); return; }
        // Wait for the change to settle.
        var now = Environment.TickCount64;
        // The first poll that finds gains only starts the clock. The lines are built again each
        // poll against the same baseline until 300 ms have passed.
        if (_idleMovedAt == 0) { _idleMovedAt = now; return; }
        if (now - _idleMovedAt < 300) return;
        _idleMovedAt = 0;
        // An enemy knocked down outside an action gives the turn member the one-more turn, but
        // only if that member is not an enemy.
        if (fresh && BattleState.UnitOf((nint)Volatile.Read(ref BattleText.TurnMember)) is { IsEnemy: false } turn)
            Volatile.Write(ref BattleText.OneMoreUser, turn.Participate);
        Speech.SayFeedAsync(string.Join(". ", lines) + ".", 3500);
        Snapshot(roster);
    }

    // The listed name of a unit, read once per definition.
    private string? NameOf(Unit unit)
    {
        // A changed definition id or disaster flag on the same unit forces a new read.
        if (_names.TryGetValue(unit.UnitPtr, out var cached) &&
            cached.Id == unit.Id && cached.Disaster == unit.IsDisaster)
            return cached.Name;
        var name = BattleState.Name(unit);
        // "Unknown" is not cached, so the name is read again on the next call.
        if (name == null) return "Unknown";
        _names[unit.UnitPtr] = (unit.Id, unit.IsDisaster, name);
        return name;
    }

    private void Snapshot(Dictionary<nint, Unit> roster)
    {
        foreach (var unit in roster.Values)
        {
            _before[unit.UnitPtr] = (unit.Hp, unit.Sp, unit.Ailments, unit.States, NameOf(unit)!);
            _targets[unit.Participate] = BattleState.FirstTarget(unit.Participate);
            // TryAdd keeps the first ammo count seen; only Flush moves it later.
            if (unit.Ammo >= 0) _ammoSaid.TryAdd(unit.UnitPtr, unit.Ammo);
        }
    }

    /// <summary>
    /// The points a challenge battle gained since the last mention, or null.
    /// </summary>
    private string? Points()
    {
        if (!BattleState.IsChallenge || ChallengeData.Score is not { } now) { _scoreTold = null; return null; }
        var prev = _scoreTold;
        _scoreTold = now;
        // The first reading only sets the baseline. A fall in the total moves the baseline down
        // without being spoken.
        if (prev is not { } before || now <= before) return null;
        return $"Plus {now - before:N0} points";
    }

    // Points earned after the action's own words are gone: once the total has
    // stood still for 600 ms, the gain is spoken. A total that went down is a
    // correction and passes unsaid.
    private void PointsLate()
    {
        if (_action != null || !BattleState.IsChallenge || ChallengeData.Score is not { } now) return;
        // The run is over: the counter is only counting down.
        if (BattleState.ChallengeEnded(BattleState.Package))
        {
            _scoreTold = now;
            _scoreMovedAt = 0;
            return;
        }
        if (_scoreTold is not { } before) { _scoreTold = now; return; }
        // A fall resets the baseline and the timer, so only gains from the new lower total are
        // said.
        if (now <= before) { _scoreTold = now; _scoreMovedAt = 0; return; }
        var ticks = Environment.TickCount64;
        if (_scoreMovedAt == 0) { _scoreMovedAt = ticks; return; }
        // The 600 ms run from the first rise that was seen. Example: told 1200, now 1500 once 600
        // ms have passed, which says "Plus 300 points".
        if (ticks - _scoreMovedAt < 600) return;
        _scoreMovedAt = 0;
        if (Points() is { } line) Speech.SayFeedAsync(line + ".", 3500);
    }

    // Any ailment, state value or state flag that appeared since the last
    // snapshot.
    private bool StatusMoved(Dictionary<nint, Unit> roster)
    {
        // Ailments and flags count only when gained. Any difference in state values counts, in
        // either direction.
        return roster.Values.Any(u => _before.TryGetValue(u.UnitPtr, out var b) && !u.IsDead &&
            ((u.Ailments & ~b.Ailments & StatusAilments) != 0 ||
             u.States.Values != b.States.Values ||
             u.States.ValuesHigh != b.States.ValuesHigh ||
             (u.States.Flags & ~b.States.Flags & StateGainFlags) != 0));
    }

    /// <summary>
    /// Finds display objects created since the last poll. The gui's list is
    /// at +0x28; each node holds its element at +0x10 and the next node at
    /// +0x30.
    /// </summary>
    private unsafe void Scan(nint gui, Dictionary<nint, Unit> roster)
    {
        nint list = 0, node = 0;
        // Pointers below 0x10000 are treated as empty.
        if (gui == 0 || !Utils.TryReadRaw(gui + 0x28, &list, 8) || list < 0x10000 || !Utils.TryReadRaw(list, &node, 8))
            return;
        var current = new HashSet<(nint Element, long Vtable, long Text)>();
        // At most 64 nodes are walked, which also ends the loop if the list links back on itself.
        for (var i = 0; node >= 0x10000 && i < 64; i++)
        {
            nint element = 0, next = 0;
            long vtable = 0;
            if (!Utils.TryReadRaw(node + 0x10, &element, 8) || !Utils.TryReadRaw(node + 0x30, &next, 8)) break;
            // The walk moves to the next node before the checks below, so a node that is skipped
            // with continue still advances the loop.
            node = next;
            if (element < 0x10000 || !Utils.TryReadRaw(element, &vtable, 8)) continue;
            if (vtable != SkillNameVtable && vtable != MessageUiVtable && vtable != DamageVtable) continue;
            long text = 0;
            // For a message, the key is the pointer to its text.
            if (vtable == MessageUiVtable)
                Utils.TryReadRaw(element + 0x20, &text, 8);
            else
            {
                long lo = 0, hi = 0;
                Utils.TryReadRaw(element + (vtable == SkillNameVtable ? 0x28 : 0x20), &lo, 8);
                // Damage also keys on its victim at +0x78.
                if (vtable == DamageVtable) Utils.TryReadRaw(element + 0x78, &hi, 8);
                // The victim is shifted before mixing so that two damage objects whose amount and
                // victim words are swapped still get different keys.
                text = lo ^ (hi << 1);  // the same pair in the other order is another line
            }
            // The key holds the content as well as the address, so an element reused at the same
            // address for a new line counts as new.
            var el = (element, vtable, text);
            current.Add(el);
            if (!_elements.Contains(el))
                OnNew(element, vtable, roster);
        }
        // The seen set is replaced, not grown: an element that leaves the list and comes back is
        // handled again.
        _elements.Clear();
        _elements.UnionWith(current);
        // Note when the banner's element leaves the list.
        var pending = _action;
        if (pending != null && pending.BannerElement != 0)
        {
            if (current.Any(k => k.Element == pending.BannerElement && k.Vtable == SkillNameVtable))
                pending.BannerGoneAt = 0;
            else if (pending.BannerGoneAt == 0)
                pending.BannerGoneAt = Environment.TickCount64;
        }
    }

    private unsafe void OnNew(nint el, long vtable, Dictionary<nint, Unit> roster)
    {
        var now = Environment.TickCount64;
        if (vtable == SkillNameVtable)
        {
            int bannerKind = 0, id = 0;
            if (!Utils.TryReadRaw(el + 0x28, &bannerKind, 4) || !Utils.TryReadRaw(el + 0x2C, &id, 4)) return;
            // A new banner closes the open action first and takes a new baseline, so the new
            // action's changes are measured from here.
            if (_action != null) { Flush(roster); Snapshot(roster); }
            _action = new Pending
            {
                Banner = true, Kind = bannerKind, Skill = id, StartedAt = now, LastAt = now,
                BannerElement = el,
                // A multi-hit skill's results arrive further apart.
                MultiHit = bannerKind == 1 && BattleState.MaxHits(id) > 1,
            };
            _action.User = UserOf(roster);
            // An item banner with nobody named shortly after a command screen
            // belongs to the unit whose turn it is.
            var sinceCommand = now - Volatile.Read(ref BattleText.CommandSeenAt);
            // Example: a nameless item banner 250 ms after a command screen goes to the turn
            // member; at 400 ms or later it waits for a user in the poll.
            if (_action.User == null && bannerKind == 2 && sinceCommand < ItemAfterCommandMs)
                _action.User = BattleState.UnitOf((nint)Volatile.Read(ref BattleText.TurnMember));
            BattleText.ActionInFlight = true;
            // Each action starts with no one-more user; Flush or Idle may set one.
            Volatile.Write(ref BattleText.OneMoreUser, 0);
            Interlocked.Increment(ref BattleText.Actions);
            // With a user the banner is said now; otherwise the poll waits a
            // moment for one.
            if (_action.User != null) SayBanner(_action);
            if (bannerKind is not (BannerItem or 1)) Utils.Log($"[BattleFeed] banner kind {bannerKind} id {id} — not worded yet");
            else if (bannerKind == BannerItem)
                Utils.Log($"[BattleFeed] item banner 0x{id:X}: {ItemText.ItemName(id) ?? "no name"}, {sinceCommand} ms after a command screen, user {(_action.User is { } u ? BattleState.Name(u) : "none")}");
            return;
        }
        // The first display object of an action with no banner (enemy actions)
        // opens the action here.
        if (_action == null)
        {
            // An action opened by a result has no banner, kind or skill, so Prefix gives nothing
            // for it.
            _action = new Pending { StartedAt = now };
            Volatile.Write(ref BattleText.OneMoreUser, 0);
            Interlocked.Increment(ref BattleText.Actions);
        }
        // Each new display object keeps the action open.
        _action.LastAt = now;
        BattleText.ActionInFlight = true;
        if (vtable == MessageUiVtable)
        {
            nint ptr = 0;
            if (Utils.TryReadRaw(el + 0x20, &ptr, 8) && ptr >= 0x10000)
            {
                // Battle messages are short; the cap keeps the read from
                // running into whatever follows.
                var text = ItemText.Decode(ptr, 256);
                if (!string.IsNullOrEmpty(text)) _action.Messages.Add(text);
            }
            return;
        }
        int kind = 0, amount = 0; nint victimPtr = 0;
        if (!Utils.TryReadRaw(el + 0x20, &kind, 4) || !Utils.TryReadRaw(el + 0x24, &amount, 4) ||
            !Utils.TryReadRaw(el + 0x78, &victimPtr, 8)) return;
        var victim = victimPtr;
        // A damage or heal number with no victim matches neither branch below and goes to the log.
        if (kind is NumberDamage or NumberHeal && victim >= 0x10000)
        {
            // One Hit per victim. Repeated damage numbers add amounts. A heal only sets the flag,
            // because the amount healed is later measured from HP.
            var hit = _action.Hits.FirstOrDefault(h => h.Unit == victim);
            if (hit == null) { hit = new Hit { Unit = victim }; _action.Hits.Add(hit); }
            if (kind == NumberHeal) hit.Heal = true;
            else hit.Amounts.Add(amount);
        }
        else if (kind == PopupNull)
        {
            // A null with no victim is only counted.
            if (victim >= 0x10000) { if (!_action.Nulled.Contains(victim)) _action.Nulled.Add(victim); }
            else _action.Nulls++;
        }
        else if (PopupWords.TryGetValue(kind, out var word))
        {
            // Words join the last hit; a miss is counted.
            var last = _action.Hits.LastOrDefault();
            // A word joins the last hit once. A word that arrives before any hit is dropped,
            // except a miss, which is always counted.
            if (last != null && kind != PopupMiss && !last.Words.Contains(word)) last.Words.Add(word);
            else if (kind == PopupMiss) _action.Misses++;
        }
        else
            Utils.Log($"[BattleFeed] display kind {kind} amount {amount} — not worded yet");
    }

    // The acting unit, or else the one unit that spent SP.
    private System.Nullable<Unit> UserOf(Dictionary<nint, Unit> roster) =>
        ActingUser(roster) ?? (roster.Values.Where(u => _lastSp.TryGetValue(u.UnitPtr, out var was) && u.Sp < was).ToList() is { Count: 1 } spent
            ? spent[0] : (Unit?)null);

    private System.Nullable<Unit> ActingUser(Dictionary<nint, Unit> roster) =>
        roster.Values.Where(u => u.IsActing).OrderByDescending(u => _actingSince.GetValueOrDefault(u.UnitPtr)).ToList() is [var acting, ..] ? acting : null;

    private void Flush(Dictionary<nint, Unit> roster)
    {
        // The action is detached before its words are built, so the next poll starts without it.
        var action = _action!;
        _action = null;
        _idleMovedAt = 0;
        var lines = new List<string>();
        var fresh = false;
        var downedEnemy = false;
        // Per unit: the ailments and states it gained.
        var effects = new Dictionary<nint, List<string>>();
        Dictionary<nint, int> drained = [];
        string? logged = null;
        foreach (var unit in roster.Values)
        {
            if (_before.TryGetValue(unit.UnitPtr, out var b) && !unit.IsDead)
            {
                // A rise in SP since the baseline is kept per unit. A heal line takes its share
                // below, and any SP left over gets its own line.
                if (unit.Sp > b.Sp) drained[unit.UnitPtr] = unit.Sp - b.Sp;
                // Ailments first, then state changes.
                var gained = BattleText.AilmentWords(unit.Ailments & ~b.Ailments & AilmentBits).ToList();
                // Hit units get knocked down in their own hit line, so here it is added only for
                // units with no hit.
                if (unit.IsDown && (b.Ailments & DownBit) == 0 &&
                    action.Hits.All(h => h.Unit != unit.UnitPtr))
                {
                    gained.Insert(0, "knocked down");
                    if (unit.IsEnemy) fresh = downedEnemy = true;
                }
                gained.AddRange(UnitStates.Changes(b.States, unit.States, false));
                // State bits with no word of their own are named by the skill.
                var value = unit.States;
                if ((value.Flags & ~b.States.Flags & UnnamedStateBits) != 0 && action.Skill > 0 &&
                    ItemText.Name(1, action.Skill) is { } skillName)
                {
                    gained.Add(skillName);
                    logged = $"[BattleFeed] state bits 0x{value.Flags & ~b.States.Flags & UnnamedStateBits:X} from skill {action.Skill} ({skillName}) — named by the skill";
                }
                if (gained.Count > 0) effects[unit.UnitPtr] = gained;
            }
        }
        foreach (var hit in action.Hits)
        {
            var named = _before.TryGetValue(hit.Unit, out var b);
            var live = roster.TryGetValue(hit.Unit, out var unit);
            if (!named && !live)
            {
                if (_unknownLogged.Add(hit.Unit))
                    Utils.Log($"[BattleFeed] a hit on an unknown unit {hit.Unit:X} — not spoken");
                continue;
            }
            var name = (live ? BattleState.Name(unit) : null) ?? b.Name ?? "Unknown";
            var target = new List<string>();
            if (hit.Heal)
            {
                // Healing is the HP rise from the baseline. Example: HP 120 to 180 and SP 30 to 40
                // gives "recovered 60 HP and 10 SP". If neither rose, the line is skipped.
                var hp = named && live ? unit.Hp - b.Hp : 0;
                drained.Remove(hit.Unit, out var sp);
                if (hp <= 0 && sp <= 0) continue;
                target.Add(name + " recovered " + Recovered(hp, sp));
                if (effects.Remove(hit.Unit, out var es)) target.AddRange(es);
            }
            else
            {
                var dead = !live || unit.IsDead;
                // The user's own HP is not measured against the action.
                var mine = action.User is { } mineUser && mineUser.UnitPtr == hit.Unit;
                var lost = named && live && !mine ? b.Hp - unit.Hp : 0;
                target.Add(name + " took " +
                    DamageWords.Taken(hit.Amounts, !action.Banner, lost,
                        action.HpDrops.GetValueOrDefault(hit.Unit), dead));
                target.AddRange(hit.Words);
                var down = named && live && unit.IsDown && (b.Ailments & DownBit) == 0;
                if (down) target.Add("knocked down");
                if (dead) target.Add("defeated");
                if (effects.Remove(hit.Unit, out var es)) target.AddRange(es);
                if (down || hit.Words.Contains("weak") || hit.Words.Contains("critical") || hit.Words.Contains("technical"))
                    fresh = true;
            }
            // A lone hit's parts become sentences, e.g. "Pixie took 40. Weak. Knocked down".
            // Several hits join their parts with commas instead.
            lines.Add(action.Hits.Count == 1 ? string.Join(". ", target.Select(Capital)) : string.Join(", ", target));
        }
        // With no user recorded, the unit whose turn it is acted when only
        // enemies were hit, or when an enemy went down with no hit.
        var user = action.User;
        // Without a banner, the turn member is taken as the user only if every hit landed on an
        // enemy still in the roster. It is also taken when an enemy went down with no hit at all.
        if (user == null &&
            (!action.Banner && action.Hits.Count > 0 && action.Hits.All(h => roster.TryGetValue(h.Unit, out var hu) && hu.IsEnemy)
             || downedEnemy && action.Hits.Count == 0))
            user = BattleState.UnitOf((nint)Volatile.Read(ref BattleText.TurnMember));
        if (fresh && user is { IsEnemy: false } turn)
            Volatile.Write(ref BattleText.OneMoreUser, turn.Participate);
        // SP restored to units with no heal line.
        foreach (var r in drained)
            if (roster.TryGetValue(r.Key, out var unit) && BattleState.Name(unit) is { } name)
            {
                var line = $"{name} recovered {r.Value} SP";
                if (effects.Remove(r.Key, out var es)) line += ", " + string.Join(", ", es);
                lines.Add(line);
            }
        // State changes on units without a line of their own.
        foreach (var e in effects)
            if (roster.TryGetValue(e.Key, out var unit) && BattleState.Name(unit) is { } name)
                lines.Add(name + ": " + string.Join(", ", e.Value));
        // Nulls on named units.
        var nulled = false;
        foreach (var unit in action.Nulled)
            if ((roster.TryGetValue(unit, out var live) ? BattleState.Name(live) : _before.TryGetValue(unit, out var b) ? b.Name : null) is { } name)
                { lines.Add(name + ": null"); nulled = true; }
        // A single null with no victim on an ally's action names the enemy
        // that was last aimed at.
        if (!nulled && action.Nulls == 1 && action.Nulled.Count == 0 && action.Hits.Count == 0 &&
            action.User is { IsEnemy: false } &&
            BattleText.LastAimed is { } aimed && roster.Values.FirstOrDefault(r => r.Participate == aimed.Participate) is { IsEnemy: true } onIt &&
            BattleState.Name(onIt) is { } aimedAt)
        { lines.Add(aimedAt + ": null"); nulled = true; }
        // Nulls that could not be tied to a named unit are spoken as one bare word.
        if (!nulled && (action.Nulls > 0 || action.Nulled.Count > 0)) lines.Add("Null");
        if (action.Misses > 0)
            lines.Add(MissedLine(action, roster));
        // Ammo: a count that fell below the one said before.
        foreach (var unit in roster.Values)
            if (unit.Ammo >= 0 && _ammoSaid.TryGetValue(unit.UnitPtr, out var was) && unit.Ammo != was)
            {
                _ammoSaid[unit.UnitPtr] = unit.Ammo;
                if (unit.Ammo < was) lines.Add(BattleText.Ammo(unit.Ammo));
            }
        if (Points() is { } pointsLine) lines.Add(pointsLine);
        // If the banner was already spoken, the summary leaves it out.
        var prefix = action.BannerSaid ? "" : Prefix(action);
        var text = string.Join(" ", new[] { prefix, lines.Count > 0 ? string.Join(". ", lines) + "." : "" }.Where(s => s.Length > 0));
        if (text.Length > 0) Speech.SayFeedAsync(text, 3500);
        // Battle messages are spoken after the summary, each as its own utterance.
        foreach (var line in action.Messages)
            Speech.SayFeedAsync(line, 3500);
        if (logged != null) Utils.Log(logged);
        BattleText.ActionInFlight = false;
        // The new baseline is taken after speaking, so every later change is measured from the end
        // of this action.
        Snapshot(roster);
    }

    /// <summary>
    /// Speaks the action's banner and marks it said.
    /// </summary>
    private static void SayBanner(Pending action)
    {
        // The banner is marked said even when the line is empty, so it is never tried again.
        action.BannerSaid = true;
        var line = Prefix(action);
        if (line is { Length: > 0 }) Speech.SayFeedAsync(line, 3500);
    }

    private string MissedLine(Pending action, Dictionary<nint, Unit> roster)
    {
        if (action.Hits.Count == 0)
        {
            // Who missed: the recorded user, or for an action without a
            // banner the unit whose turn it is.
            var by = action.User ?? (action.Banner ? null : BattleState.UnitOf((nint)Volatile.Read(ref BattleText.TurnMember)));
            if (by is not { } actor)
            {
                // A single-target skill's one miss names the unit whose
                // target moved.
                if (action is { Misses: 1, Nulls: 0, Nulled.Count: 0, Banner: true, Kind: 1 } &&
                    BattleState.SingleTarget(action.Skill) && MovedTarget(roster) is { } moved &&
                    BattleState.Name(moved) is { } movedName)
                    return "Missed " + movedName;
                return "Missed";
            }
            // The standing units on the other side; one alone is the one missed.
            var foes = roster.Values.Where(u => u.IsEnemy != actor.IsEnemy && !u.IsDead && (!u.IsEnemy || u.IsCombatant)).ToList();
            if (foes.Count == 1 && BattleState.Name(foes[0]) is { } only)
                return "Missed " + only;
            // Otherwise a single miss names the user's target.
            if (action is { Misses: 1, Nulls: 0, Nulled.Count: 0 })
            {
                var dat = BattleState.FirstTarget(actor.Participate);
                if (dat != 0)
                {
                    var aimed = foes.FirstOrDefault(f => f.Dat == dat);
                    // A Dat of zero means no foe matched the target.
                    if (aimed.Dat != 0 && BattleState.Name(aimed) is { } aimedName)
                        return "Missed " + aimedName;
                }
            }
            return "Missed";
        }
        // A hit on a unit missing from the roster gives a null side, so the line falls back to the
        // bare word.
        var sides = action.Hits.Select(h => roster.TryGetValue(h.Unit, out var u) ? u.IsEnemy : (bool?)null).Distinct().ToList();
        if (sides.Count != 1 || sides[0] is not { } enemies)
            return "Missed";
        var missed = roster.Values.Where(u => u.IsEnemy == enemies && !u.IsDead && _before.ContainsKey(u.UnitPtr) &&
            action.Hits.All(h => h.Unit != u.UnitPtr)).ToList();
        // The names are used only if the number of unhit units equals the number of misses.
        if (missed.Count != action.Misses) return "Missed";
        return "Missed " + string.Join(" and ", missed.Select(u => BattleState.Name(u) ?? "Unknown"));
    }

    // The one unit some other unit's target moved to, while nobody's status
    // changed; null if there is not exactly one.
    private System.Nullable<Unit> MovedTarget(Dictionary<nint, Unit> roster)
    {
        nint from = 0; var n = 0;
        foreach (var u in roster.Values)
        {
            // Any change of ailment, state flag or state value means no target is named.
            if (_before.TryGetValue(u.UnitPtr, out var b) &&
                (u.Ailments != b.Ailments || u.States.Flags != b.States.Flags ||
                 u.States.Values != b.States.Values))
                return null;
            var t = BattleState.FirstTarget(u.Participate);
            if (t != 0 && _targets.TryGetValue(u.Participate, out var was) && was != t)
            {
                from = t; n++;
            }
        }
        // Example: if two units' targets moved, n is 2 and null is returned.
        return n != 1 ? null : roster.Values.Where(u => u.Dat == from && !u.IsDead).Select(u => (Unit?)u).FirstOrDefault();
    }

    private static string Prefix(Pending a)
    {
        if (!a.Banner) return "";
        // Kind 1 with a skill id reads a skill name, and kind 2 reads an item name. Kind 1 with id
        // 0 is a plain attack.
        var name = a.Kind == 1 && a.Skill > 0 ? ItemText.Name(1, a.Skill) :
            a.Kind == BannerItem && a.Skill > 0 ? ItemText.ItemName(a.Skill) : null;
        var bare = a.Kind == 1 && a.Skill == 0;
        var userName = a.User is { } u ? BattleState.Name(u) : null;
        if (userName == null)
            return name != null ? Sentence(name) : "";
        if (name == null)
            return bare ? userName + " attacks." : userName + ".";
        // With user and skill both named, this gives e.g. "X used Y.", and no full stop is added
        // if the name already ends with one.
        return Sentence(userName + " used " + name);
    }

    private static string Sentence(string s) =>
        s.EndsWith('!') || s.EndsWith('?') || s.EndsWith('.') ? s : s + ".";

    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string Recovered(int hp, int sp) =>
        hp > 0 && sp > 0 ? $"{hp} HP and {sp} SP" : hp <= 0 ? $"{sp} SP" : $"{hp} HP";

    /// <summary>
    /// Kind 4, null, is absent here because OnNew handles it before this table.
    /// </summary>
    private static readonly Dictionary<int, string> PopupWords = new()
    {
        [PopupMiss] = "missed", [2] = "weak", [3] = "critical", [5] = "resisted", [6] = "technical",
    };

    // A unit's status on one line, for the log only.
    private string Describe(Unit u) => (BattleState.Name(u) ?? u.Id.ToString())
        + $" {(u.IsEnemy ? "E" : "P")} hp {u.Hp} sp {u.Sp}" + (_lastSp.TryGetValue(u.UnitPtr, out var was) ? $" (was {was})" : "")
        + (u.IsActing ? " ACTING" : "") + $" acting 0x{u.Acting:X}" + (u.IsDead ? " dead" : "");
}
