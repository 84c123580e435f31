using p5r.accessibility.Audio;
using p5r.accessibility.Input;
using p5r.accessibility.Native;
using System.Collections.Concurrent;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The G cursor over the walk map, where the game draws no map of the area and in Mementos (with
/// the minimap option on, MapScreen takes G and hands the press on here when it finds no map).
/// While it is open Joker stands still and I J K L step the cursor over the ground, with a tick
/// from where it is; Home brings it back to you and Escape or G closes it. Hotkeys only queue
/// jobs; the jobs and the close checks run on one background thread.
/// </summary>
internal sealed class MapCursor
{
    /// <summary>Written only on the worker thread; read by hotkey callbacks and MapScreen.</summary>
    internal static volatile bool IsOpen;

    /// <summary>Set by MapScreen when G found no placed map: the press opens this cursor instead.</summary>
    internal static volatile bool WalkMapWanted;

    /// <summary>With it on, G opens MapScreen's cursor over the game's map drawing first.</summary>
    internal static bool MinimapOn => ModSettings.GetBool("mapCursorMinimap", Defaults.MapCursorMinimap);

    /// <summary>
    /// The open and close sounds (ModSound.MapCursor). No sample for them is named in src, only the
    /// tick's mapCursor.wav, so both stay silent.
    /// </summary>
    internal static OneShot? OnSound => null;
    internal static OneShot? OffSound => null;

    private const int NoRepeat = 2_646_000;
    private readonly BeaconVoice _tick;
    private readonly BeaconVoice _bump;
    private readonly BlockingCollection<Action> _jobs = new(new ConcurrentQueue<Action>());
    private long _soundEnds;
    private WalkMap? _walk;
    private (int Major, int Minor) _field;
    private Vector3 _at;
    private Vector2 _heading;
    private bool _moved;
    private Vector2 _lastKey, _blockedKey;
    private long _lastStepAt;

    internal MapCursor()
    {
        _tick = new BeaconVoice(NavAudio.Format, BeaconVoice.TryLoadMono("mapCursor.wav", out var cd) ? cd : [], 0)
        { Muffle = BackMuffle.Strong };
        _bump = new BeaconVoice(NavAudio.Format, BeaconVoice.TryLoadMono("bump3.wav", out var bd) ? bd : [], 0);
        NavAudio.AddInput(_tick);
        NavAudio.AddInput(_bump);
        // G is MapScreen's while the minimap option is on, except to close this cursor.
        Hotkeys.Register("map cursor", 0x47, () =>
        {
            if (IsOpen || (!MinimapOn && !MapScreen.IsOpen)) _jobs.Add(Toggle);
        }, null, false, Hotkeys.KeyMode.Both, false, null);
        Key("map cursor north", 0x49, () => Step(new Vector2(0, -1)), true);
        Key("map cursor west", 0x4A, () => Step(new Vector2(-1, 0)), true);
        Key("map cursor south", 0x4B, () => Step(new Vector2(0, 1)), true);
        Key("map cursor east", 0x4C, () => Step(new Vector2(1, 0)), true);
        Key("map cursor home", 0x24, Home);
        Key("map cursor close", 0x1B, () => Close(true));
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.MapCursor" }.Start();
    }

    /// <summary>A map-mode key; a held step is dropped while three jobs wait, as in MapScreen.</summary>
    private void Key(string name, int vk, Action job, bool repeat = false) =>
        Hotkeys.Register(name, vk, () => { if (IsOpen && (!repeat || _jobs.Count < 3)) _jobs.Add(job); },
            repeat ? false : null, false, Hotkeys.KeyMode.Map, repeat, null);

    private void Run()
    {
        for (; ; )
        {
            try
            {
                if (_jobs.TryTake(out var job, 40)) job();
                Watch();
            }
            catch (Exception e)
            {
                Utils.LogError($"[MapCursor] {e.GetType().Name}: {e.Message}");
                try { Close(false); } catch { }
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>Opens on MapScreen's hand-off; closes on battle, on leaving the field it opened in,
    /// or when the game has focus and Joker cannot move. Switching away does not close it.</summary>
    private void Watch()
    {
        if (_soundEnds != 0 && Environment.TickCount64 >= _soundEnds)
        {
            _tick.Playing = _bump.Playing = false;
            _soundEnds = 0;
            NavAudio.SetWant(this, false);
        }
        if (WalkMapWanted)
        {
            WalkMapWanted = false;
            if (!IsOpen) Open();
        }
        if (!IsOpen) return;
        var here = Field.TryGetCurrent(out var f, out var m, out _) && (f, m) == _field;
        if (BattleState.InBattle || !here || (Utils.GameHasFocus() && !Field.JokerCanMove()))
            Close(false);
    }

    private void Toggle()
    {
        if (IsOpen) Close(true);
        else Open();
    }

    private void Open()
    {
        if (IsOpen || MapScreen.IsOpen || !Field.JokerCanMove()
            || !Field.TryGetCurrent(out var major, out var minor, out var div)) return;
        _field = (major, minor);
        if (!Where(out var you) || WalkMap.For(major, minor) is not { } walk)
        {
            Utils.Log($"[MapCursor] no walk map or position in {major}_{minor} div {div}");
            Speech.SayAsync("No map cursor here.", true);
            return;
        }
        _walk = walk;
        _at = you;
        _moved = false;
        _lastKey = _blockedKey = default;
        IsOpen = true;
        Hotkeys.MapMode = true;
        // Paired with the Release in Close.
        InputBlock.Block(InputBlock.MapCursor);
        OnSound?.Play();
        Speech.SayAsync("Map cursor. Cursor on you.", true);
        Utils.Log($"[MapCursor] opened in {major}_{minor} div {div} at ({you.X:F0}, {you.Y:F0}, {you.Z:F0})");
    }

    private void Close(bool say)
    {
        if (!IsOpen) return;
        IsOpen = false;
        Hotkeys.MapMode = false;
        InputBlock.Release(InputBlock.MapCursor);
        OffSound?.Play();
        _walk = null;
        if (say) Speech.SayAsync("Map cursor closed.", true);
        Utils.Log("[MapCursor] closed");
    }

    /// <summary>Where you stand: the dungeon position on a Mementos floor, as MapScreen reads it.</summary>
    private bool Where(out Vector3 at)
    {
        at = default;
        float x, y, z;
        if (MementosFloor.For(_field.Major, _field.Minor) is not null
            ? !Field.TryGetDungeonPosition(out x, out y, out z)
            : !Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out x, out y, out z)) return false;
        at = new Vector3(x, y, z);
        return true;
    }

    private void Step(Vector2 key)
    {
        if (_walk is null) return;
        var now = Environment.TickCount64;
        // A step counts as held when the same key repeats within 400 ms; a held walk passes the
        // last heading on so it follows the track.
        var held = key == _lastKey && now - _lastStepAt < 400;
        _lastKey = key;
        _lastStepAt = now;
        var move = _walk.CursorStep(_at, key.X, key.Y, held && _moved ? _heading : null);
        // On a Mementos floor, leaving the pieces or entering an unexplored one counts as blocked,
        // as in MapScreen's walk.
        var s = MementosFloor.For(_field.Major, _field.Minor);
        var piece = move.Moved && s is { Pieces.Count: > 0 } ? MementosFloor.PieceAt(s.Pieces, s.Half, move.To.X, move.To.Z) : 0;
        if (!move.Moved || (s is { Pieces.Count: > 0 } && (piece < 0 || !s.Explored.Contains(piece))))
        {
            _moved = false;
            var again = held && _blockedKey == key;
            _blockedKey = key;
            if (!again)
            {
                Bump(key);
                if (move.Moved) Speech.SayAsync("Unexplored.", true);
            }
            return;
        }
        _blockedKey = default;
        _at = move.To;
        _heading = move.Heading;
        _moved = true;
        Tick();
    }

    private void Home()
    {
        if (!Where(out var you)) return;
        _at = you;
        _moved = false;
        _blockedKey = default;
        Tick();
        Speech.SayAsync("On you.", true);
    }

    /// <summary>
    /// The tick from where the cursor is, north up as the keys step: quieter the farther it goes
    /// (never below 0.12 of the 0.5 base), and raised when the cursor stands higher than you.
    /// </summary>
    private void Tick()
    {
        if (SoundSettings.Gain(ModSound.MapCursor) <= 0f || !Where(out var you)) return;
        var d = _at - you;
        var dist = MathF.Sqrt(d.X * d.X + d.Z * d.Z);
        var az = dist < 50f ? 0f : MathF.Atan2(d.X, -d.Z) * 180f / MathF.PI;
        var el = Bearing.Of(0f, d.X, d.Y, d.Z).Elevation;
        var gain = 0.5f * SoundSettings.Gain(ModSound.MapCursor) * MathF.Max(0.12f, 1f / (1f + dist / 700f));
        Play(_tick, gain, az, el);
    }

    private void Bump(Vector2 key)
    {
        if (SoundSettings.Gain(ModSound.Bump) <= 0f) return;
        Play(_bump, 0.6f * SoundSettings.Gain(ModSound.Bump), MathF.Atan2(key.X, -key.Y) * 180f / MathF.PI, 0f);
    }

    private void Play(BeaconVoice v, float gain, float az, float el)
    {
        v.Place(gain, az, el, 1f);
        v.GapFrames = NoRepeat;
        v.Playing = true;
        v.Restart(0);
        _soundEnds = Environment.TickCount64 + v.Frames * 1000L / NavAudio.Format.SampleRate + 150;
        NavAudio.SetWant(this, true);
    }
}
