using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

/// <summary>
/// The score breakdown shown after a challenge battle. Polled, and spoken once per battle
/// after the result has had a moment to settle.
/// </summary>
internal sealed class ChallengeResult
{
    private readonly Thread _thread;

    internal ChallengeResult()
    {
        _thread = new Thread(Poll)
        {
            IsBackground = true,
            Name = "P5RAccess.ChallengeResult",
        };
        _thread.Start();
    }

    private void Poll()
    {
        // Holds the package already announced, so each battle's result is spoken only once.
        var spoken = nint.Zero;
        var since = 0L;
        while (true)
        {
            Thread.Sleep(60);
            try
            {
                if (!Utils.GameHasFocus())
                {
                    continue;
                }
                // Outside battle the package counts as zero, so the reset below runs.
                var package = BattleState.InBattle ? BattleState.Package : nint.Zero;
                if (package == nint.Zero || !BattleState.IsChallenge)
                {
                    // Clear the note so it does not carry into the next battle.
                    BattleText.ChallengeBegan = null;
                    spoken = nint.Zero;
                    continue;
                }
                // Note the round, its high score and the rewards already won as the fight begins.
                var round = ChallengeData.Current;
                if (BattleText.ChallengeBegan == null
                    && round > 0
                    && BattleState.Fighting(package))
                {
                    var target = ChallengeData.HighScore(round) ?? 0u;
                    BattleText.ChallengeBegan = new BattleText.ChallengeStart(round,
                        target,
                        ChallengeData.Rewards(round).Where(r => r.Won).Select(r => r.Index).ToHashSet());
                }
                // The wait restarts whenever the result is not showing or was already spoken for
                // this package.
                if (spoken == package || !BattleState.ChallengeEnded(package))
                {
                    since = 0;
                    continue;
                }
                var now = Environment.TickCount64;
                // Zero marks the timer as not yet started. The first poll that sees the result
                // starts it.
                since = since == 0 ? now : since;
                // Waits at least 1200 ms after the result appears, and up to 4000 ms while an
                // action is still in flight.
                if (now - since < 1200
                    || BattleText.ActionInFlight && now - since < 4000)
                {
                    continue;
                }
                var rows = BattleText.ChallengeResultRows();
                if (rows == null || rows.Count == 0)
                {
                    continue;
                }
                // Marked as spoken only once rows were read, so an empty read keeps polling.
                spoken = package;
                Speech.SayAsync(string.Join(" ", rows.Select(r => r.Text)), !Speech.FeedProtected);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[ChallengeResult] poll failed: {ex.GetType().Name}: {ex.Message}");
                // Backs off for a second so a repeating failure is not logged every 60 ms.
                Thread.Sleep(1000);
            }
        }
    }
}
