/*
 * Polls the fishing scene's work block on a background thread and turns what it reads into speech,
 * a tone and chimes. Each pass copies the block into one buffer, and the small readers at the end
 * of the class pull ints, floats and pointers out of that copy. The phase value picks which step
 * runs: aiming, the cast bar, the landing report, the bite or the reel. Poll keeps its own locals
 * across passes, such as the previous phase, the fish pointed at and the last panel text. A phase
 * counts as new only when it differs from the previous pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using p5r.accessibility.Audio;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

// Voices the fishing minigame. While aiming it lists the fish around the aim.
// During the cast a tone follows the cast power, and a chime comes ahead of the
// right moment. It then reports where the bait landed, marks the bite and guides
// the reel. Every value is read from the game's own work block.
internal sealed class Fishing
{
    private const string TaskName = "FishingSceneCreate";
    /// <summary>
    /// The number of bytes copied from the work block on each pass, so every offset read below must
    /// fall inside it.
    /// </summary>
    private const int Read = 7376;
    private const int FishCount = 10;
    private const int SlotBase = 0x1F0;
    private const int SlotSize = 0xC0;
    private const int ScenePlay = 18;
    private const int PhaseAim = 0;
    private const int PhaseBar = 1;
    private const int PhaseWait = 3;
    private const int PhaseBite = 4;
    private const int PhaseReel = 5;
    private const int PhaseLost = 8;

    // The cast reaches CastBase + CastSpan * power units, with power running from 0 to 1.
    private const float CastBase = 58.0f;
    private const float CastSpan = 751.0f;

    // How far the aim may turn to either side. A fish within PointIn of the line is
    // picked up, and it stays picked until it leaves PointOut.
    private const float AimLimit = 0.785f;
    private const float PointIn  = 40.0f;
    private const float PointOut = 70.0f;

    // Used when the game's own reach can't be read.
    private const float DefaultReach = 90.0f;

    // The cast chime comes early by the player's reaction time plus the output delay.
    private const float Reaction    = 0.27f;
    private const float OutputDelay = 0.12f;

    /// <summary>
    /// The one tone is shared by the cast bar and the reel, and it is turned off in every other
    /// phase and on every early exit.
    /// </summary>
    private readonly AimTone _tone = new AimTone();
    private readonly byte[] _buf = new byte[Read];
    private readonly Vector2[] _fish = new Vector2[FishCount];
    private readonly bool[] _seen = new bool[FishCount];
    private readonly int[] _order = new int[FishCount];

    /// <summary>
    /// Forget is how long, in milliseconds, a fish the arrow just left stays quiet if the arrow
    /// comes back to it. AimSettle is how long aiming must last before the fish are counted and
    /// listed.
    /// </summary>
    private const long Forget     = 1500;
    private const long AimSettle  = 1500;

    internal Fishing()
    {
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.Fishing" }.Start();
    }

    private unsafe void Poll()
    {
        nint work = 0;
        int phase = -1, heard = -1, last = -1, overCandidate = -1;
        int ordered = 0, looked = 0, breaks = 0;
        long sweptAt = 0, lingered = 0, lastAimChange = 0;
        float dwell = float.NaN;
        float triggerGuard = -1f;
        string shown = "";
        bool wasReeling = false, swept = false;

        while (true)
        {
            // The cast bar and the reel are polled every 10 ms so the tone can keep up; other
            // phases every 30 ms.
            Thread.Sleep(wasReeling ? 10 : 30);
            try
            {
                if (!Utils.GameHasFocus())
                {
                    _tone.Off();
                    wasReeling = false;
                    continue;
                }

                nint node = TaskRegistry.FindNode(TaskName);
                nint fish = TaskRegistry.WorkOf(node);
                bool alive;
                fixed (byte* p = _buf)
                    alive = fish != 0 && Utils.TryReadRaw(fish, p, Read);
                if (!alive)
                {
                    _tone.Off();
                    wasReeling = false;
                    // The panel is cleared only once, and the empty shown string records that
                    // nothing is on it.
                    if (shown.Length > 0) { MenuPanel.Clear(this); shown = ""; }
                    work = 0;
                    continue;
                }

                // A new cast is a new work block: nothing of the last one carries over.
                if (fish != work)
                {
                    work = fish;
                    // heard is reset as well, so a new cast never aims at a fish picked during an
                    // earlier one.
                    overCandidate = heard = phase = last = -1;
                    looked = 0;
                    dwell = float.NaN;
                }

                if (I(2520) != ScenePlay || TutorialText.Showing())
                {
                    _tone.Off();
                    wasReeling = false;
                    // Setting phase to -1 makes the first phase after the scene returns count as a
                    // change.
                    phase = -1;
                    if (shown.Length > 0) { MenuPanel.Clear(this); shown = ""; }
                    continue;
                }

                int now = I(0x9DC);
                int before = phase;
                bool changed = now != phase;
                phase = now;
                wasReeling = now == PhaseBar || now == PhaseReel;
                if (now != PhaseAim && shown.Length > 0) { MenuPanel.Clear(this); shown = ""; }
                if (!wasReeling) _tone.Off();

                Vector2 tip = new Vector2(F(0x1310), F(0x1318));
                float aim = F(0x9E4);
                float reach = Reach();
                long nowMs = Environment.TickCount64;
                ReadFish();

                if (now == PhaseAim)
                {
                    if (changed) { sweptAt = nowMs; swept = false; }

                    List<PanelCursor.Row> candidates;
                    bool selectable;
                    int at;
                    float dist;
                    int fi;
                    if (!swept)
                    {
                        // Until the aim has settled, the loop skips the rest of aiming, so no
                        // panel is built and no fish is pointed at.
                        if (nowMs - sweptAt < AimSettle) continue;
                        swept = true;

                        ordered = 0;
                        for (fi = 0; fi < FishCount; fi++)
                            if (_seen[fi]) _order[ordered++] = fi;
                        // The fish nearest the aim come first.
                        Array.Sort(_order, 0, ordered, Comparer<int>.Create((a, b) =>
                            MathF.Abs(Against(_fish[a] - tip, aim).Item1).CompareTo(
                            MathF.Abs(Against(_fish[b] - tip, aim).Item1))));

                        looked++;
                        last = overCandidate = -1;
                        dwell = aim;

                        string lead = ordered > 0 ? $"Aim the cast. {ordered} fish." : "Aim the cast.";
                        // The controls help is added only on the first sweep of a work block, and
                        // only when Looks.Take allows it.
                        if (looked == 1 && Looks.Take("fishing")) lead += " " + Look();
                        Speech.SayEventAsync(lead);
                    }

                    candidates = new(ordered);
                    for (int k = 0; k < ordered; k++)
                    {
                        int t = _order[k];
                        // A fish sorted at sweep time may have gone since then, so it is checked
                        // again here.
                        if (!_seen[t]) continue;
                        (float rel, float m) = Against(_fish[t] - tip, aim);
                        string size = Size(SlotFlags(t));
                        string clock = Clock(rel), away = Meters(m);
                        string name = $"{size}, {clock}, {away}" + (Reachable(_fish[t] - tip, reach) ? "." : ", out of reach.");
                        candidates.Add(new(name, [size, clock, away]));
                    }

                    string state = string.Join("|", candidates.Select(r => r.Text));
                    // The panel is rebuilt only when the row text changes. The key holds the work
                    // block and the sweep count, so each new sweep gets a key of its own.
                    if (state != shown)
                    {
                        if (candidates.Count > 0)
                        {
                            string key = $"fishing:{work}:{looked}";
                            MenuPanel.Set(this, key, candidates, null, false);
                        }
                        else MenuPanel.Clear(this);
                        shown = state;
                    }

                    // lastAimChange marks the last pass on which the aim angle moved.
                    if (aim != dwell) lastAimChange = nowMs;
                    dwell = aim;

                    // The fish the arrow points at: the last one holds until it leaves the wider band.
                    float side;
                    selectable = last >= 0 && _seen[last] && OnLine(_fish[last] - tip, aim, PointOut, out side);
                    at = selectable ? last : -1;
                    dist = float.MaxValue;
                    // A new fish is searched for only when the held one has left the PointOut
                    // band, and the fish closest to the aim line within PointIn wins.
                    for (int i = 0; selectable == false && i < FishCount; i++)
                    {
                        float nearness;
                        if (!_seen[i] || !OnLine(_fish[i] - tip, aim, PointIn, out nearness)) continue;
                        if (nearness < dist) { at = i; dist = nearness; }
                    }
                    if (at != last)
                    {
                        if (last >= 0)
                        {
                            overCandidate = last;
                            lingered = nowMs;
                        }
                        last = at;
                        if (at >= 0)
                        {
                            MinigameCue.Tick?.Play();
                            string cue = Size(SlotFlags(at)) + ", " + Meters(Against(_fish[at] - tip, aim).Item2) + ".";
                            // A fish the arrow left less than Forget ago gets only the tick when
                            // the arrow comes back to it. Otherwise it is spoken with
                            // Speech.SayAsync while the aim moved in the last 400 ms, and as an
                            // event after that.
                            bool returned = at == overCandidate && nowMs - lingered < Forget;
                            if (!returned && nowMs - lastAimChange < 400)
                                Speech.SayAsync(cue, true);
                            else if (!returned)
                                Speech.SayEventAsync(cue);
                        }
                    }

                    // The fish pointed at when aiming ends becomes the cast target for the later
                    // phases.
                    heard = last;
                    continue;
                }

                if (now == PhaseBar)
                {
                    // The power follows |sin| of the sweep. The chime sounds once per
                    // crossing where the bait would land by the chosen fish.
                    if (changed) triggerGuard = -1f;
                    float sweep = F(0x12C8);
                    float power = MathF.Abs(MathF.Sin(sweep));
                    float cast = CastBase + CastSpan * power;
                    bool onFish = false;
                    if (heard >= 0 && _seen[heard])
                    {
                        Vector2 to = _fish[heard] - tip;
                        // The landing point is the cast length along the aim direction (-sin aim,
                        // -cos aim). It counts as on the fish within three quarters of the reach.
                        onFish = Vector2.Distance(new Vector2(-MathF.Sin(aim), -MathF.Cos(aim)) * cast, to) <= reach * 0.75f;
                        (float rel, float m) = Against(to, aim);
                        // want is the power whose cast covers the fish's distance along the aim. A
                        // fish 400 units straight ahead needs (400 - 58) / 751, about 0.455.
                        float want = (m * MathF.Cos(rel) - CastBase) / CastSpan;
                        if (want > 0.02f && want < 0.98f)
                        {
                            float rise = MathF.Asin(want);
                            float cycle = MathF.Floor(sweep / MathF.PI) * MathF.PI;
                            // Within each span of pi, |sin| reaches want once rising, at rise, and
                            // once falling, at pi - rise. The next of these ahead of sweep is
                            // taken, or else the rising one of the next span.
                            float hit = cycle + rise > sweep ? cycle + rise
                                : cycle + MathF.PI - rise > sweep ? cycle + MathF.PI - rise
                                : cycle + MathF.PI + rise;
                            // The chime fires once sweep comes within 0.39 of the hit on the
                            // sweep's own scale. The guard then blocks it until sweep passes hit +
                            // 0.1, so each crossing chimes once.
                            if (sweep >= hit - Reaction - OutputDelay && sweep > triggerGuard)
                            {
                                MinigameCue.Cue?.Play();
                                triggerGuard = hit + 0.1f;
                            }
                        }
                    }
                    _tone.Set(power, 0f, onFish);
                    continue;
                }

                if (now == PhaseWait && changed && heard >= 0 && _seen[heard])
                {
                    nint hook = Q(0x48);
                    Vector3 land = default;
                    // The landing point is read as X and Z from the hook object. If the pointer or
                    // the read fails, nothing is said.
                    if (hook > 0x10000 && Utils.TryReadRaw(hook + 80, &land, 12))
                    {
                        (float rel, float m) = Against(new Vector2(land.X, land.Z) - _fish[heard], aim);
                        // The miss is split into a part across the aim and a part along it, and
                        // the larger part names the verdict.
                        float across = m * MathF.Sin(rel), along = m * MathF.Cos(rel);
                        string verdict = m <= reach ? "Landed in the fish's reach."
                            : MathF.Abs(along) < MathF.Abs(across)
                                ? $"Landed {Meters(MathF.Abs(across))} to the fish's {(across > 0 ? "left" : "right")}."
                                : $"Landed {Meters(MathF.Abs(along))} {(along > 0 ? "past" : "short of")} the fish.";
                        Speech.SayEventAsync(verdict);
                    }
                    continue;
                }

                if (now == PhaseBite)
                {
                    if (changed) MinigameCue.Cue?.Play();
                    continue;
                }

                if (now == PhaseReel)
                {
                    if (changed) breaks = 0;
                    float tug = F(0x12D0);
                    float width = 0f;
                    nint feel = Q(0x978);
                    if (feel > 0x10000)
                        Utils.TryReadRaw(feel + 0x7C, (byte*)&width, 4);
                    bool center = tug >= 0.495f - width && tug <= 0.505f + width;
                    // The tone grows with the distance from the middle. Its second value carries
                    // the side by its sign: a tug of 0.74 gives 0.5 and 0.5, and 0.26 gives 0.5
                    // and -0.5.
                    _tone.Set(MathF.Abs(tug - 0.5f) / 0.48f, (tug - 0.5f) / 0.48f, center);

                    int used = I(0x132C), allowed = I(0x1330);
                    // The warning is spoken only when the wall count rises and some walls are
                    // still left. breaks follows the count every pass.
                    if (used > breaks && allowed - used > 0)
                        Speech.SayAsync($"Hit the wall! {allowed - used} left.", true);
                    breaks = used;
                    continue;
                }

                if (now == PhaseLost && changed)
                    Speech.SayAsync(before == PhaseReel ? "The line broke. It got away." : "Too late. It got away.", true);
            }
            catch (Exception exception)
            {
                _tone.Off();
                Utils.LogError($"[Fishing] poll failed: {exception.GetType().Name}: {exception.Message}");
                // After a failure the loop waits a second before trying again.
                Thread.Sleep(1000);
            }
        }
    }

    private unsafe void ReadFish()
    {
        for (int i = 0; i < FishCount; i++)
        {
            // Each slot holds a pointer to a fish object, and the fish's X and Z are read as a
            // point on the plane. When a read fails, the slot is marked unseen and its last
            // position stays in _fish without being used.
            nint here = Q(SlotBase + i * SlotSize + 8);
            Vector3 p = default; byte* a = (byte*)&p;
            _seen[i] = here > 0x10000 && Utils.TryReadRaw(here + 80, a, 12) && float.IsFinite(p.X) && float.IsFinite(p.Z);
            if (_seen[i]) _fish[i] = new(p.X, p.Z);
        }
    }

    private unsafe float Reach()
    {
        nint handle = Q(0x12c0);
        float r = 0f;
        // The negated range tests also reject NaN, so only a value strictly between 10 and 1000 is
        // used.
        if (handle <= 0x10000 || !Utils.TryReadRaw(handle + 8, (byte*)&r, 4) || !(r > 10f) || !(r < 1000f))
            return DefaultReach;
        return r;
    }

    // ------------------------------------------------------------------
    // geometry
    // ------------------------------------------------------------------

    private static (float rel, float m) Against(Vector2 v, float aim)
        => (MathF.IEEERemainder(MathF.Atan2(-v.X, -v.Y) - aim, MathF.Tau), v.Length());

    /// <summary>
    /// side is the distance from the fish to the aim line. With a fish 100 units out at rel 0.3,
    /// side is about 29.6, so it lies inside PointIn.
    /// </summary>
    private static bool OnLine(Vector2 v, float aim, float width, out float side)
    {
        (float rel, float m) = Against(v, aim);
        side = MathF.Abs(m * MathF.Sin(rel));
        // Only what lies ahead of the tip counts.
        return m * MathF.Cos(rel) > 0 && side <= width;
    }

    private static bool Reachable(Vector2 v, float reach)
    {
        // turn is how far the fish lies from the zero-aim direction, and over is the part of that
        // the aim can't reach.
        float turn = MathF.Abs(MathF.Atan2(-v.X, -v.Y));
        float over = MathF.Max(0, turn - AimLimit);
        float d = v.Length();
        float along = d * MathF.Cos(over);
        // The fish counts as reachable when the nearest line the aim can reach passes within reach
        // of it and the fish is no farther along than the longest cast plus reach. At turn 1.0,
        // 300 units away, over is 0.215 and the miss is about 64, within the default reach of 90.
        return d * MathF.Sin(over) <= reach && along <= CastBase + CastSpan + reach;
    }

    // ------------------------------------------------------------------
    // words
    // ------------------------------------------------------------------

    internal static string Size(uint flags)
    {
        // The upper 16 bits are folded onto the lower ones, and the groups are then checked from
        // the highest bits down.
        uint bits = (flags | (flags >> 16)) & 0xFFFF;

        if ((bits & 0x300) != 0) return "Fish";
        if ((bits & 0xC0) != 0) return "Large fish";
        if ((bits & 0x38) != 0) return "Medium fish";
        if ((bits & 0x7) != 0) return "Small fish";
        return "Fish";
    }

    // 12 o'clock lies straight along the aim.
    internal static string Clock(float rel)
    {
        // Turning clockwise from the aim gives a negative rel. A rel of -pi/2 makes 90 degrees,
        // which is hour 3, and pi/2 makes -3, which wraps to 9.
        int hour = (int)MathF.Round(-rel * 180f / MathF.PI / 30f);
        hour = ((hour % 12) + 12) % 12;
        return $"{(hour == 0 ? 12 : hour)} o'clock";
    }

    // Distances are given to the half meter, at 100 units to the meter.
    internal static string Meters(float units)
    {
        // The units are rounded to the nearest 50 and then halved: 160 units gives round(3.2) = 3,
        // so 1.5 meters.
        float meters = MathF.Round(units / 50f) / 2f;
        if (meters != 1f)
            return $"{meters:0.#} meters";
        return "1 meter";
    }

    private static string Look()
    {
        // Each binding falls back to the letter or key name shown when none can be read.
        string half = KeyBindings.Keys(7) ?? "A",
               turn = KeyBindings.Keys(8) ?? "D", sense = KeyBindings.Keys(0) ?? "Space";
        return $"{half} and {turn} turn the arrow: a tick and the fish's size when it points at one; " +
            $"I and K read every fish. {sense} starts the cast: a tone climbs and falls with its length, " +
            $"steady while the bait would land by the fish, and a chime comes early enough that pressing " +
            $"{sense} on it lands the bait there. A small bait catches only small fish. A bite is the " +
            $"chime: press {sense} at once. Reeling, the tone climbs toward the gauge walls, from the " +
            $"bobber's side: steer back with {half} and {turn}. Low and steady is the red zone: press " +
            $"{sense} rapidly there to reel. Hitting the walls too often breaks the line.";
    }

    /// <summary>
    /// Every reader takes its bytes from the snapshot copied on this pass, not from live game
    /// memory.
    /// </summary>
    private uint SlotFlags(int f) => BitConverter.ToUInt32(_buf, SlotBase + f * SlotSize + 16);
    private int I(int o) => BitConverter.ToInt32(_buf, o);
    private float F(int o) => BitConverter.ToSingle(_buf, o);
    private nint Q(int o) => (nint)BitConverter.ToInt64(_buf, o);
}
