using System.Text.RegularExpressions;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// What we've learned about a door by trying it. One whose locked line he heard ("This door
/// seems to be locked.") routes around in the other direction next time; one somebody walked
/// through is taken as tried. Session-only: keyed by the door's place, and the locked ones
/// are forgotten once the story moves on.
/// </summary>
internal static class DoorStates
{
    internal enum State
    {
        Unknown,   
        Passed,
        Locked,
        /// <summary>Never stored: a place not looked up here at all, such as stairs.</summary>
        Unwatched
    }

    private const float Zone = 150;

    /// <summary>Must match <see cref="Navigation.RouteFinding.DoorLink"/>'s — what counts as the same link.</summary>
    private const float SameFloor = 150;

    /// <summary>How far past the door's line he has to be before his side counts.</summary>
    private const float SideMargin = 20;

    private static readonly object _lock = new();
    private static readonly Dictionary<(int, int, int, int), State> _states = [];

    /// <summary>The door whose zone he is inside, if any.</summary>
    private static (int, int, int, int)? _inZone;

    /// <summary>
    /// The side of the door's line he was last clear on: 0 until he's past the margin either
    /// way, then ±1. A change of sign is a walk-through.
    /// </summary>
    private static int _entrySide;

    /// <summary>The last line's timestamp already read, so each line is read once.</summary>
    private static long _lineSeen;

    /// <summary>The flowchart counter seen last — when it changes, the locked list is cleared.</summary>
    private static int _goals;

    /// <summary>
    /// Coordinates round to whole centimetres. 119.6 and 120.4 share a key, so callers must pass
    /// the same recorded place values each time.
    /// </summary>
    private static (int, int, int, int) Key(int major, int minor, float x, float z)
      => (major, minor, (int)MathF.Round(x), (int)MathF.Round(z));

    internal static State Of(int major, int minor, float x, float z)
    {
        lock (_lock)
        {
            return _states.TryGetValue(Key(major, minor, x, z), out State s) ? s : State.Unknown;
        }
    }

    /// <summary>
    /// Records a door walked through (crossing its line inside its zone) or one whose locked
    /// line he just heard. <paramref name="places"/> is the room's at read time — empty between
    /// rooms, in battle, at the title.
    /// </summary>
    internal static void Observe(int major, int minor, float x, float y, float z, FieldNavigator.Place[] places)
    {
        // One door at a time: the nearest on his floor.
        FieldNavigator.Place?near = null;
        float best = float.MaxValue;

        foreach (FieldNavigator.Place p in places)
        {
            // Doors more than 150 cm above or below him are never candidates. An empty places
            // array leaves near null, which clears the zone.
            if (!p.IsDoor || MathF.Abs(p.Y - y) > SameFloor)
            {
                continue;
            }

            float dx = p.X - x, dz = p.Z - z, dist = MathF.Sqrt(dx * dx + dz * dz);

            if (dist < best)
            {
                best = dist;
                near = p;
            }
        }

        // A locked-door line from the last three seconds, read once.
        long line = Volatile.Read(ref DialogueReader.LastLineAt);
        bool fresh = line != _lineSeen && Environment.TickCount64 - line < 3000 && WontOpen.IsMatch(DialogueReader.LastLine);
        // The timestamp is marked seen even when the line doesn't match or no door is near. A
        // locked line that arrives before he reaches a door is never counted later.
        _lineSeen = line;

        lock (_lock)
        {
            // The story moved on: forget the locks.
            if (DayChange.GoalsSeen != _goals)
            {
                _goals = DayChange.GoalsSeen;
                // Keys are copied first, because removing from the dictionary while enumerating it
                // would throw.
                foreach ((int, int, int, int) k in _states.Where(d => d.Value == State.Locked).Select(d => d.Key).ToList())
                {
                    _states.Remove(k);
                }
            }

            // Only the single nearest door counts, and only within 150 cm horizontally.
            if (near is FieldNavigator.Place d && best < Zone)
            {
                (int, int, int, int) key = Key(major, minor, d.X, d.Z);
                // Entering a different door's zone resets the side, so a crossing must start and
                // finish within one zone visit.
                bool newZone = _inZone != key;

                if (newZone)
                {
                    _inZone = key;
                    _entrySide = 0;
                }

                float dot = (x - d.X) * d.NX + (z - d.Z) * d.NZ;
                // Inside ±20 cm of the line the side is 0. A door with a zero normal never yields
                // a side, so it is never marked Passed.
                int side = d.NX == 0 && d.NZ == 0 ? 0 : dot > SideMargin ? 1 : dot < -SideMargin ? -1 : 0;

                if (_entrySide == 0)
                {
                    _entrySide = side;
                }
                else if (side != 0 && side != _entrySide)
                {
                    _entrySide = side;            // the flag: once per crossing
                    // Passing overwrites Locked, so a door once heard locked and later walked
                    // through counts as Passed.
                    if (!_states.TryGetValue(key, out State s) || (s != State.Passed))
                    {
                        _states[key] = State.Passed;
                        Utils.Log($"[Doors] {major}_{minor} door at ({d.X:F0}, {d.Z:F0}) walked through");
                    }
                }

                // This runs after the crossing check, so a locked line in the same call wins over
                // Passed.
                if (fresh && (!_states.TryGetValue(key, out State l) || l != State.Locked))
                {
                    _states[key] = State.Locked;
                    Utils.Log($"[Doors] {major}_{minor} door at ({d.X:F0}, {d.Z:F0}) is LOCKED (\"{DialogueReader.LastLine}\")");
                }
            }
            else
            {
                _inZone = null;
            }
        }
    }

    /// <summary>The game's lines for a door that won't open.</summary>
    private static readonly Regex WontOpen = new(
        @"\block|ain't openin|won't open|not open|sealed|won't budge|can't get in|can't get through|can't go in|can't go that way|no way to open|seem to be opening|this way will be impossible",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
