using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

/// <summary>
/// Battle text helpers that do not depend on the comment recorder.
/// </summary>
internal static class BattleText
{
    /// <summary>
    /// The current actions remaining. Zero when it is unknown.
    /// </summary>
    internal static int Actions;

    /// <summary>
    /// An action has been chosen until the play changes the screen.
    /// </summary>
    internal static volatile bool ActionInFlight;

    /// <summary>
    /// The member whose bonus action is open, zero until the dialogue names her.
    /// </summary>
    internal static long OneMoreUser;

    /// <summary>
    /// The member whose turn is open, zero until the dialogue names her.
    /// </summary>
    internal static long TurnMember;

    /// <summary>
    /// When the skill wheel first drew, round clock.
    /// </summary>
    internal static long CommandSeenAt;

    /// <summary>
    /// When the turn line announcing her opened, zero while it stands unsaid.
    /// </summary>
    internal static long TurnSaidAt;

    /// <summary>
    /// Hold-ups already announced.
    /// </summary>
    internal static int HoldUpsEnded;

    /// <summary>
    /// The target chosen.
    /// </summary>
    internal static volatile Aim Aimed;

    /// <summary>
    /// The target of the last action. Several graphics announce an action, so
    /// each carries the target and the second repeat is cancelled.
    /// </summary>
    internal static volatile Aim LastAimed;

    /// <summary>
    /// The listed item, set when the cursor moves and read when its read-out
    /// runs.
    /// </summary>
    internal static volatile ShownItem ListItem;

    /// <summary>
    /// The listed skill and its effect sentence, as <see cref="ListItem"/>.
    /// </summary>
    internal static volatile ShownSkill ListSkill;

    /// <summary>
    /// How many batons a unit holds, zero when none has reached her.
    /// </summary>
    internal static int BatonOf(nint participate)
    {
        // A unit with no entry reads as zero batons.
        return Baton.TryGetValue(participate, out var level) ? level : 0;
    }

    /// <summary>
    /// The damage bonus of a baton level.
    /// </summary>
    internal static string BatonBonus(int level)
    {
        // Any level other than 1 or 2 falls to the top bonus, zero and negatives included.
        return level switch
        {
            1 => "Damage up",
            2 => "Damage up ++",
            _ => "Skill Cost 0. Damage up ++++",
        };
    }

    /// <summary>
    /// How many baton levels the dialogues have taken.
    /// </summary>
    internal static int BatonLanded;

    /// <summary>
    /// The baton level of each unit.
    /// </summary>
    internal static readonly ConcurrentDictionary<nint, int> Baton = new();

    /// <summary>
    /// The system message that states who took a baton and the level.
    /// </summary>
    internal const int BatonMessage = 313;

    /// <summary>
    /// Describes a battle participant's name, health, ailments, whether she is
    /// sent or down, and her buffs and debuffs.
    /// </summary>
    internal static string Describe(BattleState.Unit u, string mark = null)
    {
        var parts = Head(u, mark, false);
        parts.AddRange(Status(u));
        parts.AddRange(StateWords(u));
        return string.Join(", ", parts);
    }

    /// <summary>The name and the health of a unit.</summary>
    /// <remarks>
    /// An enemy is a percentage and nothing else.
    /// </remarks>
    internal static List<string> Head(BattleState.Unit u, string mark = null, bool ammo = false)
    {
        var parts = new List<string> { BattleState.Name(u) ?? "Unknown" };
        if (u.IsEnemy)
        {
            // An enemy's health is left out when its percentage is null. The mark follows it.
            var hp = BattleState.HpPercent(u);
            if (hp != null)
            {
                parts.Add(hp + " percent");
            }
            if (mark != null)
            {
                parts.Add(mark);
            }
            return parts;
        }
        // The gauge is preferred, since it carries the HP maximum. The raw values give only the
        // current numbers, and SP has no gauge.
        var gauge = BattleState.Gauge(u.Dat);
        if (gauge != null)
        {
            parts.Add($"HP {gauge.Value.Current} of {gauge.Value.Limit}");
            parts.Add($"SP {u.Sp}");
        }
        else
        {
            parts.Add($"HP {u.Hp}");
            parts.Add($"SP {u.Sp}");
        }
        // A negative ammo count is never spoken.
        if (ammo && u.Ammo >= 0)
        {
            parts.Add(Ammo(u.Ammo));
        }
        return parts;
    }

    /// <summary>
    /// The ailments, incapacitation, the sent and the down of one unit.
    /// </summary>
    internal static List<string> Status(BattleState.Unit u)
    {
        var parts = new List<string>();
        // Incapacitated is said only for party members.
        if (!u.IsEnemy && u.IsDead)
        {
            parts.Add("incapacitated");
        }
        if (u.IsSent)
        {
            parts.Add("sent");
        }
        if (u.IsDown)
        {
            parts.Add("down");
        }
        parts.AddRange(AilmentWords(u.Ailments));
        return parts;
    }

    /// <summary>The rounds a unit has left.</summary>
    internal static string Ammo(int bullets)
    {
        return bullets + " ammo";
    }

    /// <summary>
    /// The element of a skill and what it meets on its target.
    /// </summary>
    /// <returns>
    /// Blocked, weak, technical or unknown, or null.
    /// </returns>
    internal static string Mark(BattleState.Unit t, int skill, bool gun,
        bool melee = false, bool allTargets = false)
    {
        // Party members never get a mark. A plain skill needs an id above zero.
        if (!t.IsEnemy || (!gun && !melee && skill <= 0))
        {
            return null;
        }
        // Gun wins over melee when both are set. Gun reads as element 1 and melee as element 0.
        // Outside 0 to 9, the blocked and unknown checks are skipped, but weak and technical are
        // still tried.
        var element = gun ? 1 : melee ? 0 : BattleState.Element(skill);
        if (element is >= 0 and < 10)
        {
            var row = BattleState.EnemyAffinity(t, element);
            // Blocked is said only when the affinity row exists, one of its low three bits is set,
            // and confidant ability 30 reports true. A null from Active counts as off, the same as
            // false.
            if (row != null && (row.Value & 0x7) != 0 && ConfidantAbility.Active(30) == true)
            {
                return "blocked";
            }
        }
        if (BattleState.KnownWeak(t, element))
        {
            return "weak";
        }
        if (BattleState.KnownTechnical(t, skill, gun, melee))
        {
            return "technical";
        }
        // Unknown comes last, so blocked, weak and technical all win over it. It is never said for
        // a skill that hits all targets.
        if (!allTargets && element is >= 0 and < 10 && BattleState.EnemyAffinity(t, element) == null
            && ConfidantAbility.Active(21) == true)
        {
            return "unknown";
        }
        return null;
    }

    /// <summary>
    /// The same lines, kept apart, so an announcement can stop between them.
    /// </summary>
    internal static List<PanelCursor.Row> Rows(BattleState.Unit u, string mark = null, bool ammo = false)
    {
        var head = Head(u, mark, ammo);
        var status = Status(u);
        var state = StateItems(u);
        // Each row keeps its parts apart, so an announcement can stop between them. An empty
        // status or state still says a sentence, with no parts.
        var rows = new List<PanelCursor.Row>
        {
            new(string.Join(", ", head) + ".", head),
            new(status.Count > 0 ? Capital(string.Join(", ", status)) + "." : "No ailments.", status),
            new(state.Count > 0 ? string.Join(" ", state.Select(s => Capital(s) + ".")) : "No buffs or debuffs.",
                state),
        };
        if (u.IsEnemy)
        {
            var description = PersonaDescriptions.Row(PersonaDescriptions.Enemy(u.Id));
            if (description != null)
            {
                rows.Add(description.Value);
            }
        }
        // The challenge and battle goal rows follow the enemy's description, and are shown for
        // party members too.
        var goal = ChallengeRow();
        if (goal != null)
        {
            rows.Add(goal.Value);
        }
        var goals = BattleGoals.Row();
        if (goals != null)
        {
            rows.Add(goals.Value);
        }
        return rows;
    }

    /// <summary>
    /// The whole description of a unit on one line, her rounds included for a
    /// party member.
    /// </summary>
    internal static string Full(BattleState.Unit u)
    {
        var parts = Head(u, null, !u.IsEnemy);
        parts.AddRange(Status(u));
        // Each buff or debuff becomes its own capitalised sentence after the first line.
        return string.Join(", ", parts) + "." + string.Concat(StateItems(u).Select(s => " " + Capital(s) + "."));
    }

    /// <summary>
    /// The buffs and debuffs of a unit as list items, guarding first.
    /// </summary>
    internal static List<string> StateItems(BattleState.Unit u)
    {
        var items = u.States.Items();
        if (u.IsGuarding)
        {
            items.Insert(0, "guarding");
        }
        return items;
    }

    /// <summary>
    /// The buffs and debuffs of a unit as words, guarding first.
    /// </summary>
    internal static List<string> StateWords(BattleState.Unit u)
    {
        var words = u.States.Words();
        if (u.IsGuarding)
        {
            words.Insert(0, "guarding");
        }
        return words;
    }

    static string Capital(string s)
    {
        // An empty string goes back as it is, since s[0] would throw.
        if (s.Length <= 0)
        {
            return s;
        }
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    internal sealed record Aim(
        nint Participate, int Skill, bool Gun, bool Melee = false);

    /// <summary>
    /// A listed item, what is owned, its place in the list and the list's length.
    /// </summary>
    internal sealed record ShownItem(int Item, int Owned, int Index, int Count);

    /// <summary>
    /// A listed skill, its parts, its help text and the persona that holds it.
    /// </summary>
    internal sealed record ShownSkill(
        string Key, IReadOnlyList<string> Parts, string Help, string Persona);

    /// <summary>
    /// The result sentence of a challenge battle, from where it stood the one
    /// before, so a score that passed a reward says it won one.
    /// </summary>
    /// <remarks>
    /// Null when no challenge is current or its score is unknown.
    /// </remarks>
    internal static List<PanelCursor.Row> ChallengeResultRows()
    {
        var id = ChallengeData.Current;
        // With no current challenge or no known score, there is no result at all.
        if (id <= 0 || ChallengeData.Score is not { } score)
        {
            return null;
        }
        // A start record left from another challenge is ignored. Without a matching one, no new
        // high score and no "won" are said.
        var began = ChallengeBegan is { } b && b.Id == id ? b : null;
        var parts = new List<string>
        {
            ChallengeData.Title(id) + " result",
            $"Score {score:N0}",
        };
        // The score must be strictly above the starting high. Matching it only repeats the high
        // score.
        if (began != null && score > began.High)
        {
            parts.Add($"New high score, was {began.High:N0}");
        }
        else if (ChallengeData.HighScore(id) is { } high)
        {
            parts.Add($"High score {high:N0}");
        }
        var rewards = ChallengeData.Rewards(id)
            .Select(r => r.Won && began != null && !began.Won.Contains(r.Index)
                ? $"{r.Item}, required score {r.Score:N0}, won"
                : ChallengeData.Words(r)).ToList();
        var rows = new List<PanelCursor.Row>
        {
            new(string.Join(". ", parts) + ".", parts),
        };
        if (rewards.Count > 0)
        {
            rows.Add(new PanelCursor.Row("Rewards. " + string.Join(". ", rewards) + ".", rewards));
        }
        return rows;
    }

    /// <summary>The past score, the next reward, and how close the goal is.</summary>
    /// <remarks>
    /// Null when the battle is no challenge, or every fact about it is unknown.
    /// </remarks>
    internal static PanelCursor.Row? ChallengeRow()
    {
        if (!BattleState.IsChallenge || ChallengeData.Current <= 0)
        {
            return null;
        }
        var id = ChallengeData.Current;
        var parts = new List<string>();
        if (ChallengeData.Score is { } score)
        {
            parts.Add($"Score {score:N0}");
            if (ChallengeData.NextReward(id, score) is { } next)
            {
                parts.Add($"Next reward at {next.Score:N0}, {next.Item}");
            }
        }
        if (ChallengeData.ActionGoal(id) is { } goal
            && ChallengeData.ActionsUsed(BattleState.Package) is { } used)
        {
            // Example: a goal of 5 actions with 3 used says "Win in 2 actions". From 5 used on,
            // the bonus is said to be gone.
            parts.Add(used < goal.Actions
                ? $"Win in {goal.Actions - used} actions for plus {goal.Reward:N0}"
                : $"No actions left for the plus {goal.Reward:N0}");
        }
        parts.AddRange(ChallengeData.Bonuses(id));
        var rounds = ChallengeData.Rounds(id).Count;
        // The round is left out when the challenge lists no rounds, so "Round 1 of 0" is never
        // said.
        if (ChallengeData.Round is { } round && rounds > 0)
        {
            parts.Add($"Round {round} of {rounds}");
        }
        // Null rather than a bare "Challenge." when nothing is known.
        return parts.Count > 0 ? new PanelCursor.Row("Challenge. " + string.Join(". ", parts) + ".", parts) : null;
    }

    /// <summary>
    /// The high score and won reward indices as they stood when the challenge began, compared in
    /// the result.
    /// </summary>
    internal sealed record ChallengeStart(int Id, uint High, IReadOnlySet<int> Won);

    /// <summary>
    /// A battle of the challenge, at the turn its package arrives.
    /// </summary>
    internal static volatile ChallengeStart ChallengeBegan;

    internal const uint PaintedBit = 1u << 18;

    /// <summary>Every ailment bit defined, as a mask of its own.</summary>
    internal const uint AilmentMask = 0xFFFu | PaintedBit;

    /// <summary>
    /// Bit i names Ailments[i] for bits 0 to 11, in bit order, then bit 18 as painted. Other bits
    /// say nothing. Example: 0x5 gives burning, then shocked.
    /// </summary>
    internal static IEnumerable<string> AilmentWords(uint ailments)
    {
        for (var i = 0; i < Ailments.Length; i++)
        {
            if ((ailments & (1u << i)) != 0)
            {
                yield return Ailments[i];
            }
        }
        if ((ailments & PaintedBit) != 0)
        {
            yield return "painted, weak to all affinities";
        }
    }

    static readonly string[] Ailments =
    [
        "burning",
        "frozen",
        "shocked",
        "dizzy",
        "confused",
        "afraid",
        "forgetful",
        "hungry",
        "asleep",
        "enraged",
        "in despair",
        "brainwashed",
    ];

    /// <summary>
    /// The story's own abbreviation, said as the word it stands for.
    /// </summary>
    /// <remarks>
    /// "dmg" is "damage" with three letters left out, and the voice reads it
    /// letter by letter.
    /// </remarks>
    internal static string Spoken(string text)
    {
        // The word boundaries leave "dmg" inside longer words alone. The match is case-sensitive,
        // so "DMG" stays.
        return Regex.Replace(text, @"\bdmg\b", "damage");
    }
}
