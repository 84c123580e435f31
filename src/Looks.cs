using System;
using System.Collections.Generic;

namespace p5r.accessibility
{

    internal static class Looks
    {
        internal const int Always = 0, OncePerSession = 1, OnceEver = 2, Never = 3;
        internal static readonly string[] ModeNames = {
            "always read them", "read once per session", "read once ever", "don't read them" };

        private const string ModeKey = "menu_descriptions";
        private const string SeenKey = "looks_seen";

        private static readonly object _lock = new object();
        private static readonly HashSet<string> _session = new HashSet<string>();
        private static HashSet<string> _ever;

        internal static int Mode
        {
            // A stored value outside 0..3 still reads as a valid mode: 7 reads as Never, -1 as
            // Always.
            get { return Math.Clamp(ModSettings.GetInt(ModeKey, Always), 0, 3); }
            set { ModSettings.SetInt(ModeKey, value); }
        }

        // "LINE" or "LINE LOOK". As a suffix — see FirstBefore.
        internal static string After(string line, string id, string look)
        {
            return Take(id) ? line + " " + look : line;
        }

        // "LOOK LINE" the first time ever, "LINE LOOK" when it is read again, "LINE" when it is not read.
        // For a line that names the selection (a sticky cost does — "Reduces 50% HP cost of Dia" in green
        // can only be what the row names). A suffix would be cut off by anything newer.
        internal static string FirstBefore(string line, string id, string look)
        {
            // firstEver is true only for an id never seen before, so in Always mode every later
            // read puts the look after the line.
            return Take(id, out var firstEver) ? firstEver ? look + " " + line : line + " " + look : line;
        }

        internal static bool Take(string id) { return Take(id, out _); }

        private static bool Take(string id, out bool firstEver)
        {
            var mode = Mode; firstEver = false;
            lock (_lock)
            {
                // The seen set is loaded from settings once, on first use, under the lock so two
                // first calls cannot both load it.
                if (_ever == null) _ever = new HashSet<string>(ModSettings.GetStrings(SeenKey));

                bool fresh;
                switch (mode)
                {
                    case OncePerSession: fresh = !_session.Contains(id); break;
                    case OnceEver:       fresh = !_ever.Contains(id); break;
                    // Never returns before anything is recorded, so lines skipped in this mode do
                    // not count as seen if the mode changes later.
                    case Never:          return false;
                    default:             fresh = true; break;
                }
                if (!fresh) return false;

                _session.Add(id);
                // Ids are added to the ever-seen set in every reading mode, so switching to
                // OnceEver later skips looks already read. Settings are written only when the set
                // actually grows.
                if (_ever.Add(id))
                {
                    firstEver = true;
                    ModSettings.SetStrings(SeenKey, _ever);
                }
                return true;
            }
        }
    }
}
