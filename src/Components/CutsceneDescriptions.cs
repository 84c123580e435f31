/*
 * A background thread ticks every 100 ms and decides which scene is running. That is a movie from
 * Movie.Now, an event from SequenceTracker's serial, or an event with no numbers found in the
 * event task. Each scene's description sheet is loaded once and cached. Its timed lines are spoken
 * as the scene clock passes them. For events the clock is the event task's frame counter divided
 * by 30 while it matches the scene; otherwise a local clock advances while the game has focus. An
 * event ends once Joker has been free to move for 1.5 s or its clock has been gone for 1 s. A
 * movie that starts inside an event parks the event's state and restores it when the movie ends.
 */
using System.Runtime.InteropServices;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>Speaks each event's and movie's description from its timed sheet, following the game's event clock where it has one and our own clock where it has none.</summary>
internal sealed class CutsceneDescriptions
{
    internal const string EnabledKey = "cutscene_descriptions";

    internal static bool Enabled => ModSettings.GetBool(EnabledKey, true);


    /// <summary>
    /// Missing sheets are cached as null, so each file is looked for at most once.
    /// </summary>
    readonly Dictionary<string, SceneScript.Script> _scripts = new();
    string _scene = "";
    SceneScript.Script _script;
    /// <summary>
    /// Index of the next timed cue not yet spoken.
    /// </summary>
    int _next;
    bool _firstLook;
    int _afterSerial;
    bool _afterWindowSeen;
    bool _clockMoving;
    double _eventClock;
    (int Major, int Minor) _event;
    bool _ownClockSeen;
    /// <summary>
    /// 0 means the event clock has not been lost.
    /// </summary>
    long _ownClockLostAt;
    const long OwnClockGoneEndsMs = 1000;
    const double SkipJumpSeconds = 2.0;
    const string EventTask = "event_proc";
    const double EventFps = 30.0;
    /// <summary>
    /// 0 before the first tick, so the first delta is 0.
    /// </summary>
    long _lastTick;
    int _eventSeen;
    bool _quietSeen;
    long _freeSince;
    (string, SceneScript.Script, int)? _beforeMovie;
    const long FreeEndsEventMs = 1500;

    internal CutsceneDescriptions() =>
        new Thread(() =>
        {
            while (true)
            {
                Thread.Sleep(100);
                try
                {
                    Tick();
                }
                #pragma warning disable CA1031 // Background loop: one bad read must not stop the rest.
                catch (Exception ex)
                {
                    Utils.LogError($"[Cutscene] {ex.GetType().Name}: {ex.Message}");
                    Thread.Sleep(1000);
                }
                #pragma warning restore CA1031
            }
        })
        { IsBackground = true, Name = "P5RAccess.Cutscenes" }.Start();

    void Tick()
    {
        long now = Environment.TickCount64;
        long delta = _lastTick == 0 ? 0 : now - _lastTick;
        _lastTick = now;
        if (!Enabled)
        {
            // _eventSeen is left alone, so turning descriptions back on does not restart the event
            // already running.
            _scene = ""; _script = null; _beforeMovie = null; SceneCues.Clear();
            return;
        }
        if (Movie.Now() is var movie && movie != null)
        {
            if (movie.Value.File != _scene)
            {
                // Only an event scene with a sheet is parked; a movie following another movie
                // replaces it outright.
                if (_script != null && _scene.StartsWith("E", StringComparison.Ordinal))
                {
                    // A movie inside a scene: park the scene until the movie ends.
                    _beforeMovie = (_scene, _script, _next);
                    SceneCues.Pause(true);
                }
                else if (_beforeMovie == null)
                {
                    // With a scene parked, its cues stay paused rather than cleared.
                    SceneCues.Clear();
                }
                Begin(movie.Value.File);
            }
            Play(movie.Value.Seconds);
            return;
        }
        // The movie has just ended: restore a parked event or fall through with no scene.
        if (_scene.StartsWith("MOV", StringComparison.Ordinal) || _scene == "OPENING")
        {
            _scene = ""; _script = null;
            if (_beforeMovie is var (scene, script, next))
            {
                _scene = scene; _script = script; _next = next;
                SceneCues.Pause(false);
                _freeSince = 0;
                Utils.Log($"[Cutscene] {_scene}: on after the movie, at {_eventClock:F1} s");
            }
            _beforeMovie = null;
        }
        var current = SequenceTracker.LastEvent;
        if (current.Serial != _eventSeen)
        {
            _eventSeen = current.Serial; _beforeMovie = null;
            // Major 5, minor 12 gives the sheet code "E005_012".
            Begin($"E{current.Major:000}_{current.Minor:000}"); _eventClock = 0;
            _event = (current.Major, current.Minor);
        }
        string quiet = QuietEventNow();
        // Begins only when a numberless event first appears, not on every tick while it runs.
        if (quiet != null && !_quietSeen)
        {
            _beforeMovie = null; Begin(quiet); _eventClock = 0; _event = (-1, -1);
        }
        _quietSeen = quiet != null;
        // Only event scenes with a sheet go on to clocks and endings.
        if (_script == null || !_scene.StartsWith("E", StringComparison.Ordinal))
        {
            return;
        }
        if (Field.JokerCanMove())
        {
            if (_freeSince == 0)
            {
                _freeSince = now;
            }
            else if (now - _freeSince >= FreeEndsEventMs)
            {
                End("Joker free"); _freeSince = 0;
                return;
            }
        }
        else
        {
            _freeSince = 0;
        }
        // A null reading, from a different event or a failed read, falls to the branches below.
        if (EventSeconds(_event.Major, _event.Minor, _scene) is var own && own != null)
        {
            double scene = own.Value;
            if (scene - _eventClock > SkipJumpSeconds)
            {
                // A jump forward means the scene was skipped ahead: say what was passed together, as on a first look.
                _firstLook = true;
            }
            _clockMoving = scene > _eventClock;
            _eventClock = scene;
            _ownClockSeen = true;
            _ownClockLostAt = 0;
        }
        else if (_ownClockSeen)
        {
            // The event's clock has gone: wait a moment in case the read failed, then treat the scene as ended.
            if (_ownClockLostAt == 0)
            {
                _ownClockLostAt = now;
            }
            else if (now - _ownClockLostAt >= OwnClockGoneEndsMs)
            {
                End("its scene ended"); _ownClockSeen = false;
                return;
            }
        }
        else if (Utils.GameHasFocus())
        {
            _eventClock += delta / 1000.0;
            _clockMoving = true;
        }
        Play(_eventClock);
        AfterLeft();
    }

    void Begin(string code)
    {
        _scene = code;
        _next = 0;
        _freeSince = 0;
        _firstLook = true;
        _ownClockSeen = false;
        _ownClockLostAt = 0;
        // Uses the cached sheet when the code has been seen before, even if that entry is null.
        if (!_scripts.TryGetValue(code, out _script))
        {
            string path = Utils.DataPath($"{code}.txt", "scenes");
            _script = File.Exists(path) ? SceneScript.Parse(File.ReadAllText(path)) : null;
            _scripts[code] = _script;
        }
        if (code.StartsWith("E", StringComparison.Ordinal))
        {
            // Cues start only for event scenes and are given null when there is no sheet.
            SceneCues.Start(_script?.Anchored);
        }
        _afterSerial = 0;
        int before = _script?.Anchored.Count(a => a.Before) ?? 0;
        Utils.Log($"[Cutscene] {code}: {(_script == null ? "no description" : $"{_script.Timed.Count} timed, {before} before-line, {_script.Anchored.Count - before} after-line")}");
    }

    void End(string why)
    {
        string after = SceneCues.AfterSerial != 0 ? ", an after-line description left unsaid" : "";
        // Reached only with a sheet loaded, because Tick returns earlier when _script is null.
        Utils.Log($"[Cutscene] {_scene}: over ({why}), {_script.Timed.Count - _next} timed lines left unsaid{after}");
        _script = null;
        _scene = "";
        SceneCues.Clear();
    }

    /// <summary>Speaks every line whose time has come.</summary>
    void Play(double seconds)
    {
        if (_script == null)
        {
            return;
        }
        // Due returns the cues now due and the new index; _firstLook is passed once and then
        // cleared.
        var (due, next) = SceneScript.Due(_script.Timed, _next, seconds, _firstLook);
        _firstLook = false;
        _next = next;
        foreach (SceneScript.Cue cue in due)
        {
            Say(cue.Text);
        }
    }

    /// <summary>Says the scene's after-the-dialogue description once the dialogue window it belongs to has been seen and closed, while the clock is still moving.</summary>
    void AfterLeft()
    {
        int serial = SceneCues.AfterSerial;
        if (serial == 0)
        {
            return;
        }
        // A new after-line description needs its own dialogue window to be seen again.
        if (serial != _afterSerial)
        {
            _afterSerial = serial;
            _afterWindowSeen = false;
        }
        if (DialogueReader.DialogueOnScreen)
        {
            _afterWindowSeen = true;
            return;
        }
        // Spoken only after the window has closed while the event clock is running.
        if (_afterWindowSeen && _clockMoving && SceneCues.TakeAfter(serial) is { } text)
        {
            Speech.SayDescriptionAsync(text);
        }
    }

    static void Say(string text)
    {
        // Nothing is spoken when Render returns null.
        if (SceneCues.Render(text) is { } now)
        {
            Speech.SayDescriptionAsync(now);
        }
    }

    /// <summary>The running event's clock in seconds, only while the running event is the one given; null otherwise.</summary>
    private static unsafe double? EventSeconds(int major, int minor, string scene)
    {
        nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(EventTask));
        if (work == 0)
        {
            return null;
        }
        long head = 0;
        int idx = 0;
        // The eight bytes at +4 hold the major number in the low half and the minor in the high
        // half. A numberless event must also match by scene code. The frame count at +1064 is
        // divided by 30, so 90 frames gives 3.0 s.
        return Utils.TryReadRaw(work + 4, (byte*)&head, 8) && (int)head == major && (int)(head >> 32) == minor
            && (major >= 0 || FileCode(work) == scene)
            && Utils.TryReadRaw(work + 1064, (byte*)&idx, 4) && idx >= 0
            ? idx / EventFps : null;
    }

    /// <summary>The running event's scene code when the event carries no major and minor number, or null.</summary>
    private static unsafe string QuietEventNow()
    {
        nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(EventTask));
        long head = 0;
        // A head of -1 means both halves are -1, so the event has no numbers.
        return work != 0 && Utils.TryReadRaw(work + 4, (byte*)&head, 8) && head == -1
            ? FileCode(work)
            : null;
    }

    private static unsafe string FileCode(nint work)
    {
        byte* buf = stackalloc byte[64];
        if (!Utils.TryReadRaw(work + 12, buf, 64))
        {
            return null;
        }
        int len = 0;
        // The name ends at the first zero byte, or after all 64 bytes when there is none.
        while (len < 64 && buf[len] != 0)
        {
            len++;
        }
        return SceneScript.CodeFromEventPath(System.Text.Encoding.ASCII.GetString(buf, len));
    }

    internal static unsafe (int Major, int Minor)? EventNow()
    {
        nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(EventTask));
        long head = 0;
        // Returns the two halves of the head as they stand, with no checks on their values.
        return work != 0 && Utils.TryReadRaw(work + 4, (byte*)&head, 8)
            ? ((int)head, (int)(head >> 32))
            : null;
    }

}
