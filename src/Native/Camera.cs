/*
 * Polls the game about every 40 ms on one background thread, which first follows the player's own
 * turns and tilts off the camera view. Only while a yaw is pinned, or one was requested in the
 * last 500 ms, does it post a yaw read to the flow dispatcher. Inside that posted step a free
 * camera that drifted from the pin is turned back, a settled wind change is spoken, and with no
 * pin the game's own swings are handed to FreeSwing. Values pass between callers, the watcher and
 * the posted step through Volatile reads and writes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Input;

namespace p5r.accessibility.Native;

// The live camera yaw, and the optional pin. A watcher thread polls the camera, speaks the
// player's own turns and tilts, holds a pinned yaw and reports when the game swings a free
// camera; every game call rides the flow dispatcher.
internal static class Camera
{
    // Past this much drift from the pinned yaw the pin rewrites the game's camera.
    private const float Drift = 1.5f;

    // Read back from the game, never composed by adding presses.
    private static float _yaw;
    /// <summary>
    /// Read by Axes, Direction and Relative, so every camera-relative answer rests on the last yaw
    /// written here.
    /// </summary>
    internal static float Yaw => Volatile.Read(ref _yaw);

    // Bumped whenever the player's own view wrote _yaw, so a slower read does not overwrite it.
    private static int _viewWrites;
    /// <summary>
    /// Stamped by Request; Watch counts a yaw read as asked for during the 500 ms that follow.
    /// </summary>
    private static long _requestedAt;

    private static Thread _thread;
    /// <summary>
    /// Each poll that sees the player turning pushes the stand-down 400 ms out. Pin rewrites wait
    /// for it, and the end of a turn is only taken once it has passed.
    /// </summary>
    private const long SettleAfterTurnMs = 400;

    /// <summary>
    /// NaN means no pin.
    /// </summary>
    private static float _heldYaw = float.NaN;
    /// <summary>
    /// Index into Winds of the last wind announced for the pin, or -1 if none has been.
    /// </summary>
    private static int _spokenWind = -1;
    /// <summary>
    /// Wind of the previous posted read, used to demand two agreeing reads before speaking.
    /// </summary>
    private static int _lastWind = -1;
    private static readonly string[] Winds = ["north", "north east", "east", "south east",
        "south", "south west", "west", "north west"];

    /// <summary>
    /// The yaw FreeSwing measures against: the last yaw announced or adopted without a pin, NaN
    /// until one is set.
    /// </summary>
    private static float _freeSaidYaw = float.NaN;
    private static float _freeCandidate = float.NaN;
    private static (int Block, int Major, int Minor) _freeField = (-1, -1, -1);

    private const long FreeSettleMs = 300;
    private const float FreeStillDeg = 3f;                  // two successive reads agreeing to this is settled
    private const float FreeMargin = 30f;                   // more than this off what was said is a swing

    private static long _freeSince;

    // The tilt beyond which the camera counts as up or down rather than level.
    private const float TiltBand = 12f;
    private static bool _playerTurning;
    private static long _standDownUntil;
    private static int _tiltCandidate;
    private static int _tiltPolls;
    private static int _turnWind = -1;
    /// <summary>
    /// int.MinValue means no tilt known yet; the next reading is adopted without speech.
    /// </summary>
    private static int _tiltClass = int.MinValue;
    private static (int Block, int Major, int Minor) _viewField = (-1, -1, -1);

    internal const string AlwaysNorthKey = "always_camera_north";

    private static long _playerTiltUntil;
    // The keys bound to camera tilt, re-read every two seconds.
    private static long _tiltKeysAt;
    private static int[] _tiltVks = [];

    private const int CameraUp = 28, CameraDown = 29;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    internal static void Request()
    {
        Volatile.Write(ref _requestedAt, Environment.TickCount64);
        EnsureThread();
    }

    internal static void Start() => EnsureThread();

    /// <summary>
    /// A negative quarter lifts the pin.
    /// </summary>
    internal static void Hold(int quarter) => HoldYaw(quarter < 0 ? float.NaN : GameYawOf(quarter));

    internal static void HoldYaw(float gameYaw)
    {
        // A pin being lifted remembers where it was left, or the first free swing is its own echo.
        float held = Volatile.Read(ref _heldYaw);
        if (float.IsNaN(gameYaw) && !float.IsNaN(held))
            Volatile.Write(ref _freeSaidYaw, held);
        Volatile.Write(ref _heldYaw, gameYaw);
        Volatile.Write(ref _spokenWind, float.IsNaN(gameYaw) ? -1 : Wind8(gameYaw));
        EnsureThread();
    }

    internal static float HeldYaw => Volatile.Read(ref _heldYaw);

    internal static void Said(float gameYaw) => Volatile.Write(ref _freeSaidYaw, gameYaw);

    /// <summary>
    /// Quarter 0 gives 180, 1 gives 90, 2 gives 0, and 3 gives (-90 % 360 + 360) % 360 = 270; the
    /// second modulo keeps negatives in 0 to 359.
    /// </summary>
    internal static int GameYawOf(int quarter) => ((180 - quarter * 90) % 360 + 360) % 360;

    /// <summary>
    /// A bearing of 350 gives 7.78, rounds to 8, and % 8 folds it back to 0, so the eight winds
    /// wrap.
    /// </summary>
    private static int Wind8(float gameYaw) =>
        (int)MathF.Round(CompassWords.BearingOf(gameYaw) / 45f) % 8;

    private static void EnsureThread()
    {
        if (_thread != null)
            return;
        Thread t = new(Watch) { IsBackground = true, Name = "P5RAccess.Camera" };
        // Two racing callers may each build a thread, but only the one whose thread is stored
        // starts it.
        if (Interlocked.CompareExchange(ref _thread, t, null) == null)
            t.Start();
    }

    private static void Watch()
    {
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus())
                    continue;
                if (!Field.TryGetCurrent(out int block, out int major, out int minor))
                    continue;
                // While the player cannot move, turn and tilt tracking reset, so the tilt on
                // resuming is adopted silently.
                if (!Field.JokerCanMove())
                {
                    _playerTurning = false;
                    _tiltClass = int.MinValue;
                    continue;
                }
                long now = Environment.TickCount64;
                PlayerView((block, major, minor), now);
                float held = Volatile.Read(ref _heldYaw);
                bool requested = now - Volatile.Read(ref _requestedAt) < 500;
                if (float.IsNaN(held) && !requested)
                    continue;
                if (now < _standDownUntil)
                    continue;
                // The posted step runs later; if PlayerView writes the yaw meanwhile, the counter
                // moves and that older game read is not stored.
                int viewWrites = Volatile.Read(ref _viewWrites);
                (int, int, int) field = (block, major, minor);
                Flow.TryPostIfIdle(f =>
                {
                    float yaw = f.FLD_CAMERA_GET_YAW();
                    Flow.Settle();
                    float target = Volatile.Read(ref _heldYaw);
                    // A camera whose mode cannot be read counts as free; the pin rewrites only a
                    // free camera.
                    bool free = !Field.TryGetCamera(out int mode, out _) || Field.CameraIsFree(mode);
                    if (!float.IsNaN(target) && free && MathF.Abs(Delta(yaw, target)) > Drift &&
                        Environment.TickCount64 >= _standDownUntil)
                    {
                        // The target is rounded to whole degrees, so a pin can sit up to half a
                        // degree off, well inside Drift.
                        f.FLD_ROT_WORLD_CAMERA((int)MathF.Round(target), 0);
                        Flow.Settle();
                        yaw = f.FLD_CAMERA_GET_YAW();
                        Flow.Settle();
                    }
                    if (Volatile.Read(ref _viewWrites) == viewWrites)
                        Volatile.Write(ref _yaw, yaw);
                    int wind = Wind8(yaw);
                    // A wind is spoken only after two posted reads agree on it, so a read taken
                    // mid-swing stays silent.
                    bool steady = wind == _lastWind;
                    _lastWind = wind;
                    int spoken = Volatile.Read(ref _spokenWind);
                    bool pinned = free && wind == Wind8(target);
                    if (!float.IsNaN(target) && steady && wind != spoken)
                    {
                        // Speaks on reaching the pin's wind, when nothing has been spoken, or when
                        // the yaw lies more than 30 degrees from the spoken wind's centre, so a
                        // yaw wavering just across a wind border does not chatter.
                        if (pinned || spoken < 0 ||
                            MathF.Abs(Delta(yaw, CompassWords.YawOfBearing(spoken * 45f))) > FreeMargin)
                        {
                            Volatile.Write(ref _spokenWind, wind);
                            Speech.SayEventAsync($"Camera {Winds[wind]}.");
                        }
                    }
                    // With no pin, the game's own swings of a free camera are followed instead.
                    if (float.IsNaN(target))
                        FreeSwing(yaw, field, Environment.TickCount64);
                });
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Camera] {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    // A free camera the game swings by more than FreeMargin, once it has settled, is announced.
    private static void FreeSwing(float yaw, (int Block, int Major, int Minor) field, long now)
    {
        float said = Volatile.Read(ref _freeSaidYaw);
        // A new field, or nothing said yet, adopts the current yaw without speech.
        if (field != _freeField || float.IsNaN(said))
        {
            _freeField = field;
            Volatile.Write(ref _freeSaidYaw, yaw);
            _freeCandidate = float.NaN;
            return;
        }
        if (MathF.Abs(Delta(yaw, said)) <= FreeMargin)
        {
            _freeCandidate = float.NaN;
            return;
        }
        // The candidate must stay within 3 degrees between reads; any bigger move restarts the 300
        // ms wait from this read.
        if (float.IsNaN(_freeCandidate) || MathF.Abs(Delta(yaw, _freeCandidate)) > FreeStillDeg)
        {
            _freeCandidate = yaw;
            _freeSince = now;
            return;
        }
        if (now - _freeSince < FreeSettleMs)
            return;
        int wind = Wind8(yaw);
        // The centre of the wind is stored, not the raw yaw, so the next swing is measured from
        // what was spoken.
        Volatile.Write(ref _freeSaidYaw, CompassWords.YawOfBearing(wind * 45f));
        _freeCandidate = float.NaN;
        Speech.SayEventAsync($"Camera {Winds[wind]}.");
        Utils.LogDebug($"[Camera] free camera swung by the game to {Winds[wind]} (yaw {yaw:F1})");
    }

    // The player's own turns and tilts, read off the game's camera view.
    private static void PlayerView((int Block, int Major, int Minor) field, long now)
    {
        if (!Field.TryGetCameraView(out float tilt, out float yaw, out bool turning, out int mode))
            return;
        if (field != _viewField)
        {
            _viewField = field;
            _tiltClass = int.MinValue;
            _playerTurning = false;
            _turnWind = -1;
        }
        // While turning, each poll writes the yaw straight from the view and bumps the counter, so
        // a pending dispatcher read cannot overwrite it.
        if (turning)
        {
            if (!_playerTurning)
            {
                _playerTurning = true;
                // The wind at the start of a turn is taken silently; only crossing into another of
                // the 16 winds is spoken.
                _turnWind = CompassWords.Wind16(yaw);
            }
            _standDownUntil = now + SettleAfterTurnMs;
            Volatile.Write(ref _yaw, yaw);
            Interlocked.Increment(ref _viewWrites);
            int wind = CompassWords.Wind16(yaw);
            if (wind != _turnWind)
            {
                _turnWind = wind;
                Speech.SayAsync(Capital(CompassWords.Name16(wind)) + ".", true);
            }
        }
        else if (_playerTurning && now >= _standDownUntil)
        {
            // When a turn ends, a pinned free camera is re-pinned where the player left it;
            // otherwise the yaw becomes the said yaw, so FreeSwing does not announce the player's
            // own turn.
            _playerTurning = false;
            Volatile.Write(ref _yaw, yaw);
            Interlocked.Increment(ref _viewWrites);
            if (!float.IsNaN(Volatile.Read(ref _heldYaw)) && Field.CameraIsFree(mode))
                HoldYaw(yaw);
            else
                Volatile.Write(ref _freeSaidYaw, yaw);
            Utils.LogDebug($"[Camera] the player turned to {CompassWords.Name16(CompassWords.Wind16(yaw))} (yaw {yaw:F1}, tilt {tilt:F0})");
        }

        // A tilt of -15 gives -1, which is spoken as up; 12 gives 1, spoken as down; 5 gives 0,
        // level.
        int tiltClass = tilt <= -TiltBand ? -1 : tilt >= TiltBand ? 1 : 0;
        if (_tiltClass == int.MinValue)
        {
            _tiltClass = tiltClass;
            return;
        }
        // Each poll with tilt input extends a 600 ms window in which a new tilt class may be
        // spoken.
        if (TiltInput(now))
            _playerTiltUntil = now + 600;
        // A tilt the player did not ask for is taken in silently.
        if (tiltClass != _tiltClass && now >= _playerTiltUntil)
        {
            _tiltClass = tiltClass;
            _tiltPolls = 0;
            return;
        }
        // Back at the known class, any half-counted candidate is dropped.
        if (tiltClass == _tiltClass)
        {
            _tiltPolls = 0;
            return;
        }
        if (tiltClass != _tiltCandidate)
        {
            _tiltCandidate = tiltClass;
            _tiltPolls = 1;
            return;
        }
        // The new class must be seen on two polls in a row inside the window before it is spoken.
        if (++_tiltPolls < 2)
            return;
        _tiltClass = tiltClass;
        Speech.SayEventAsync(tiltClass < 0 ? "Camera up." : tiltClass > 0 ? "Camera down." : "Camera level.");
    }

    private static string Capital(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // Whether the player is tilting the camera now: a bound tilt key held without shift,
    // or the right stick pushed vertically.
    private static bool TiltInput(long now)
    {
        // Bindings are re-read at most once every 2000 ms.
        if (now >= _tiltKeysAt)
        {
            _tiltKeysAt = now + 2000;
            _tiltVks = KeyBindings.Usages(CameraUp).Concat(KeyBindings.Usages(CameraDown))
                .Select(BumpRules.VkOfHid).Where(v => v != 0).ToArray();
        }
        // In map mode the keys do something else, so they do not count as tilt.
        if (Hotkeys.MapMode)
            return false;
        if ((GetAsyncKeyState(0x10) & 0x8000) == 0)
            foreach (int vk in _tiltVks)
                if ((GetAsyncKeyState(vk) & 0x8000) != 0)
                    return true;
        // A right stick pushed past 0.3 vertically counts as tilting.
        return PadState.TryGet(out _, out _, out _, out float rightY) && MathF.Abs(rightY) > 0.3f;
    }

    /// <summary>
    /// Signed shortest turn from b to a, in -180 up to 180: Delta(10, 350) gives (-340 + 540) % 360
    /// - 180 = 20, and Delta(350, 10) gives -20.
    /// </summary>
    private static float Delta(float a, float b) => ((a - b) % 360f + 540f) % 360f - 180f;

    // The camera's forward and right axes on the ground plane.
    internal static ((float X, float Z) Forward, (float X, float Z) Right) Axes()
    {
        float rad = Volatile.Read(ref _yaw) * MathF.PI / 180f;
        float sin = MathF.Sin(rad), cos = MathF.Cos(rad);
        return ((sin, cos), (-cos, sin));
    }

    internal static (float Bearing, float Elevation) Direction(float dx, float dy, float dz) =>
        Bearing.Of(Yaw, dx, dy, dz);

    internal static (float Forward, float Right) Relative(float dx, float dz)
    {
        // The length is floored at 1 cm, so a zero offset gives (0, 0) rather than NaN. A longer
        // offset yields its direction's cosines along the forward and right axes.
        float len = MathF.Max(MathF.Sqrt(dx * dx + dz * dz), 1f);
        var (forward, right) = Axes();
        return ((dx * forward.X + dz * forward.Z) / len, (dx * right.X + dz * right.Z) / len);
    }
}
