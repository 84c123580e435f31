using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using p5r.accessibility.Components.Voice;

namespace p5r.accessibility
{
    internal static class Speech
    {
        // Everything this class said, in order, for >repeat and <,>
        private static readonly List<string> _hist = new List<string>();
        private static int _navIdx = -1;
        private const int Max = 100;
        private static readonly object _lock = new object();

        // While this returns true, a line repeated within the spam window is dropped.
        internal static Func<bool> InBattle = () => false;
        private const long SpamWindowMs = 300;
        private static readonly Dictionary<string, long> _recentSaid = new Dictionary<string, long>();

        // A lone ".." becomes "."; "..." is left as an ellipsis. '\u3000' (ideographic space) becomes a plain space.
        private static string Normalize(string s)
        {
            if (s.IndexOf('\u3000') >= 0) s = s.Replace('\u3000', ' ');
            // The Contains test skips the regex for the common text with no doubled period.
            return s.Contains("..") ? DoubledPeriod.Replace(s, ".") : s;
        }
        private static readonly Regex DoubledPeriod = new Regex(@"(?<!\.)\.\.(?!\.)", RegexOptions.Compiled);

        private static readonly BlockingCollection<(string Text, bool Interrupt, Out Vox)> _queue
            = new BlockingCollection<(string, bool, Out)>();
        private enum Out { Say, Replay, Braille }
        private static Thread _worker;

        private static void EnsureWorker()
        {
            // This is checked once without the lock and again inside it, so concurrent first
            // callers start only one worker thread.
            if (_worker != null) return;
            lock (_lock)
            {
                if (_worker != null) return;
                _worker = new Thread(() =>
                {
                    foreach (var u in _queue.GetConsumingEnumerable())
                    {
                        // Failures are swallowed so one failed output does not end the loop and
                        // silence all later speech.
                        try
                        {
                            // Queued Say items go through Say, which normalizes, drops battle spam
                            // and records. Replay items skip history, and braille text was already
                            // recorded by its caller.
                            if (u.Vox == Out.Say) Say(u.Text, u.Interrupt);
                            else if (u.Vox == Out.Braille) PrismOutput.Braille(u.Text);
                            else
                            {
                                PrismOutput.Output(u.Text, u.Interrupt);
                                Utils.LogDebug("[Say] " + u.Text);
                            }
                        }
                        catch { }
                    }
                }) { IsBackground = true, Name = "P5RAccess.Speech" };
                _worker.Start();
            }
        }

        // suppressIfBusy keeps the line from cutting off one the feed still protects; push queues it
        // behind whatever is being said.
        internal static void SayAsync(string text, bool interrupt = true, bool suppressIfBusy = false, bool push = false)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            EnsureWorker();
            _queue.Add((text, interrupt && !push && !(suppressIfBusy && FeedProtected), Out.Say));
        }

        // No Record here — a replay is spoken as it is and leaves the history untouched.
        private static void Replay(string text)
        {
            EnsureWorker();
            _queue.Add((text, true, Out.Replay));
        }

        // Records the text, then sends it to braille only.
        internal static void RecordForBraille(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            Record(text);
            EnsureWorker();
            _queue.Add((Normalize(text), false, Out.Braille));
        }

        // Game events (item gains, demand changes) — never an interrupt; >repeat and >history still reach them.
        internal static void SayEventAsync(string text) { SayAsync(text, false); }

        // Protect a confirmation utterance from being cut off by rapid-fire game events. The protect window
        // is 400ms plus 55ms per character, at least 1200ms and at most maxGraceMs.
        internal static void SayFeedAsync(string text, long maxGraceMs = 3500)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // Only the opening interrupts. A second SayFeedAsync inside the protect window extends
            // it but does not kill what is already being said — which is what lets a sentence with
            // clauses arrive as clauses, separated by pauses, instead of the fourth cutting off the
            // second 200ms in.
            var open = FeedProtected;
            // For 20 characters the window is 400 + 20×55 = 1500ms. Math.Max keeps the upper bound
            // at or above 1200, because Math.Clamp throws when its minimum exceeds its maximum.
            var grace = Math.Clamp((long)(400 + text.Length * 55), 1200, Math.Max(1200, maxGraceMs));
            Volatile.Write(ref _protectedUntil, Environment.TickCount64 + grace);
            SayAsync(text, !open);
        }

        private static long _protectedUntil;
        internal static bool FeedProtected => Environment.TickCount64 < Volatile.Read(ref _protectedUntil);

        // A description of what is under the cursor, spoken without interrupting. It opens a hold window
        // of 400ms plus 55ms per character, between 1200ms and 6000ms; TakeDescriptionHold() reports
        // whether that window is still open and closes it.
        private static long _descriptionUntil;
        internal static void SayDescriptionAsync(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // For 100 characters this is 5900ms; 200 characters caps at 6000ms.
            Volatile.Write(ref _descriptionUntil, Environment.TickCount64 + Math.Clamp((long)(400 + text.Length * 55), 1200L, 6000L));
            SayAsync(text, false);
        }
        internal static bool TakeDescriptionHold()
            => Environment.TickCount64 < Interlocked.Exchange(ref _descriptionUntil, 0);

        internal static void Say(string text, bool interrupt = true)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            text = Normalize(text);

            if (InBattle())
            {
                lock (_lock)
                {
                    // InBattle is checked first (hot path), then this is the only place a rapid-repeat is suppressed.
                    var now = Environment.TickCount64;
                    // A repeat inside 300ms is dropped but its time is refreshed, so a line
                    // arriving every 200ms stays silent. A dropped line is also never recorded.
                    if (_recentSaid.TryGetValue(text, out var last) && now - last < SpamWindowMs)
                    { _recentSaid[text] = now; return; }
                    _recentSaid[text] = now;
                    // Past 48 entries, anything not said for 1200ms is pruned.
                    if (_recentSaid.Count > 48)
                    {
                        var stale = new List<string>();
                        foreach (var kv in _recentSaid) if (now - kv.Value > SpamWindowMs * 4) stale.Add(kv.Key);
                        foreach (var k in stale) _recentSaid.Remove(k);
                    }
                }
            }

            Record(text);
            PrismOutput.Output(text, interrupt);
            Utils.LogDebug("[Say" + (interrupt ? "" : "+") + "] " + text);
        }

        internal static void Record(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            text = Normalize(text);
            lock (_lock)
            {
                // An exact repeat of the newest entry is not stored again, but browsing still
                // resets to now.
                if (_hist.Count > 0 && _hist[_hist.Count - 1] == text) { _navIdx = _hist.Count; return; }
                _hist.Add(text);
                // History holds at most 100 entries; the oldest is dropped first.
                if (_hist.Count > Max) _hist.RemoveAt(0);
                _navIdx = _hist.Count; // every new utterance resets browsing to "now"
            }
        }

        internal static void Silence()
        {
            // Drain queued speech first, then stop what is being spoken.
            while (_queue.TryTake(out _)) { }
            PrismOutput.Stop();
        }

        // Re-speak the last utterance without recording it again; browsing moves to the newest entry.
        internal static void RepeatLast()
        {
            lock (_lock)
            {
                // This message goes through Replay, so it never enters the history.
                if (_hist.Count == 0) { Replay("No history."); return; }
                _navIdx = _hist.Count - 1;
                Replay(_hist[_hist.Count - 1]);
            }
        }

        internal static void Step(int dir)
        {
            lock (_lock)
            {
                if (_hist.Count == 0) { Replay("No history."); return; }
                // An index of Count means now, so stepping back by one from it reaches the newest
                // entry. The starting value of -1 is treated the same way.
                if (_navIdx < 0 || _navIdx > _hist.Count - 1) _navIdx = _hist.Count;
                var i = _navIdx + dir;
                if (i < 0) { _navIdx = 0; Replay("Start of history. " + _hist[0]); return; }
                if (i > _hist.Count - 1) { _navIdx = _hist.Count - 1; Replay("Newest. " + _hist[_hist.Count - 1]); return; }
                _navIdx = i;
                Replay(_hist[_navIdx]);
            }
        }
    }
}
