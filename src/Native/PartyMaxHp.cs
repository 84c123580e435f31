using p5rpc.lib.interfaces;

namespace p5r.accessibility.Native;

/// <summary>
/// The party members' maximum HP and SP, as the game reports them.
/// </summary>
/// <remarks>
/// The group fetches the live maximums from the game (GET_MAXHP / GET_MAXSP) and keeps the latest
/// answer per member. "HP 458" alone doesn't say injured-or-full; "HP 458 of 458" does.
/// </remarks>
internal static class PartyMaxHp
{
    // Slots 1-10; anything else isn't in it.
    private const int LastMember = 10;
    /// <summary>
    /// An answer of 0 or less, or 100000 or more, is taken as a bad read and leaves the old value
    /// in place.
    /// </summary>
    private const int MaxValue = 100_000;
    /// <summary>
    /// Sized LastMember + 1 so the member id indexes directly; index 0 stays unused.
    /// </summary>
    private static readonly int[] Known = new int[LastMember + 1];
    /// <summary>
    /// Only HP answers are timestamped, because Since covers HP alone.
    /// </summary>
    private static readonly long[] AnsweredAt = new long[LastMember + 1];
    private static readonly int[] KnownSp = new int[LastMember + 1];

    /// <summary>
    /// Fetch one member's live maximum HP. An answer outside the plausible range is dropped.
    /// </summary>
    internal static void Ask(int member)
    {
        if (member is < 1 or > LastMember)
        {
            return;
        }

        Flow.TryPostQuiet((IFlowCaller f) =>
        {
            var max = f.GET_MAXHP(member);
            Flow.Settle();
            if (max is > 0 and < MaxValue)
            {
                Volatile.Write(ref Known[member], max);
                // The value is written before its timestamp. So when Since sees a new enough
                // timestamp, the maximum it reads is at least that new.
                Volatile.Write(ref AnsweredAt[member], Environment.TickCount64);
            }
        });
    }

    // Same fetch for every member the roster has, HP and SP both, in one flow call.
    internal static void AskAll()
    {
        Flow.TryPostQuiet((IFlowCaller f) =>
        {
            for (var member = 1; member <= LastMember; member++)
            {
                // Members whose record fails the Stats check cost no flow calls.
                if (Party.Stats(member) is null)
                {
                    continue;
                }
                var max = f.GET_MAXHP(member);
                Flow.Settle();
                var maxSp = f.GET_MAXSP(member);
                Flow.Settle();
                // HP and SP are checked separately, so a bad HP answer does not stop a good SP
                // answer from being stored.
                if (max is > 0 and < MaxValue)
                {
                    Volatile.Write(ref Known[member], max);
                    Volatile.Write(ref AnsweredAt[member], Environment.TickCount64);
                }
                if (maxSp is > 0 and < MaxValue)
                {
                    Volatile.Write(ref KnownSp[member], maxSp);
                }
            }
        });
    }

    /// <summary>
    /// Phrase HP now with its maximum, without ever quoting a maximum below the current value.
    /// </summary>
    internal static string OfHp(int member, int now) => Of(Known, member, now);

    /// <summary>Phrase SP now with its maximum, sharing the HP group's fetch and guards.</summary>
    internal static string OfSp(int member, int now) => Of(KnownSp, member, now);

    private static string Of(int[] known, int member, int now)
    {
        // A stored maximum below the current value is stale, so nothing is quoted. HP 470 against
        // a stored 458 gives "".
        if (member is >= 1 and <= LastMember
            && Volatile.Read(in known[member])
                is var max and > 0
            && now <= max)
        {
            return " of " + max;
        }
        return "";
    }

    /// <summary>
    /// The newest maximum HP answer at or after <paramref name="since"/>, or null when none has
    /// arrived.
    /// </summary>
    internal static int? Since(int member, long since) => member is >= 1 and <= LastMember
        && Volatile.Read(in AnsweredAt[member]) >= since
        && Volatile.Read(in Known[member]) is var max and > 0 ? max : null;
}
