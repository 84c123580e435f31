namespace p5r.accessibility.Input;

/// <summary>
///   The movement the mod steers: a stick position fed to the game either into its pad state
///   (<see cref="IntoPad"/>) or, when no pad is used, as its move keys in the keyboard read
///   (<see cref="IntoKeys"/>).
/// </summary>
static class StickFeed
{
    static int _packed;
    static volatile bool _on, _usePad;
    static volatile bool _dash;
    const int DikW = 17, DikS = 31, DikA = 30, DikD = 32;
    const int DikLeftShift = 42;
    static int _packedPad;
    /// <summary>
    /// The game's second dead zone, as a share of the range past 7849.
    /// </summary>
    internal const float SecondDeadZone = 0.1882353f;

    internal static bool On => _on;

    internal static bool Dash { get => _dash; set => _dash = value; }

    internal static bool UsePad { get => _usePad; set => _usePad = value; }

    internal static void SetKeys(int forward, int back, int left, int right) =>
        _moveDiks = [forward > 0 ? forward : DikW,
                     back > 0 ? back : DikS,
                     left > 0 ? left : DikA,
                     right > 0 ? right : DikD];

    /// <summary>
    ///   Where the stick points, each component -1..1; a longer vector is cut to length 1.
    /// </summary>
    internal static void Set(float right, float ahead)
    {
        float magnitude = MathF.Sqrt(right * right + ahead * ahead);
        if (magnitude > 1f) { right /= magnitude; ahead /= magnitude; }
        // Clamped to ±32767, so -1 and 1 map symmetrically.
        short x = (short)Math.Clamp((int)MathF.Round(right * 32767), -32767, 32767);
        short y = (short)Math.Clamp((int)MathF.Round(ahead * 32767), -32767, 32767);
        // Both axes are packed into one int, so a reader gets x and y from the same Set. The
        // ushort cast keeps x's sign bits out of the high half.
        Volatile.Write(ref _packed, (ushort)x | (y << 16));
        var (rawRight, rawAhead) = RawFor(right, ahead);
        Volatile.Write(ref _packedPad, (ushort)rawRight | (rawAhead << 16));
        _on = true;
    }

    // The raw axes that the game, after its dead zones, reads as the given direction and magnitude.
    internal static (short RawRight, short RawAhead) RawFor(float right, float ahead)
    {
        // Part inverts the game's mapping: raw = 7849 + (0.1882353 + u·m)·24918, where 24918 =
        // 32767 − 7849. The axis is 0 when its share rounds below half a unit.
        short Part(float u, float m) => MathF.Abs(u) * m * 24918f < 0.5f ? (short)0
            : (short)Math.Clamp((int)MathF.Round(MathF.Sign(u) *
                (7849f + (SecondDeadZone + MathF.Abs(u) * m) * 24918f)), -32767, 32767);
        float magnitude = MathF.Sqrt(right * right + ahead * ahead);
        if (magnitude < 1e-6f) return (0, 0);
        if (magnitude > 1f) { right /= magnitude; ahead /= magnitude; magnitude = 1f; }
        // Example: at full tilt m = 1 − 0.1882353 = 0.8117647, and a straight push gives 7849 +
        // 24918 = 32767.
        float m = (magnitude * 32767f - 7849f) / 24918f - SecondDeadZone;
        if (m <= 0f) return (0, 0);                        // inside the second dead zone: at rest
        return (Part(right / magnitude, m), Part(ahead / magnitude, m));
    }

    internal static void Clear()
    {
        // IntoPad and IntoKeys both check _on before writing.
        _on = _dash = false;
        Volatile.Write(ref _packed, 0);
        Volatile.Write(ref _packedPad, 0);
    }

    /// <summary>The fed stick, full scale.</summary>
    internal static (short X, short Y) Stick
    {
        // The arithmetic shift restores y's sign.
        get { int p = Volatile.Read(ref _packed); return ((short)(p & 0xffff), (short)(p >> 16)); }
    }

    /// <summary>
    ///   Writes the fed stick into an XInput state block (left stick at +8/+10); a dash holds the
    ///   right trigger (+7) fully down.
    /// </summary>
    internal static unsafe void IntoPad(nint state)
    {
        if (!_on || !_usePad) return;
        int p = Volatile.Read(ref _packedPad);
        *(short*)(state + 8) = (short)(p & 0xffff);
        *(short*)(state + 10) = (short)(p >> 16);
        // -1 as sbyte writes 0xFF, which is a fully pressed trigger.
        if (_dash) *(sbyte*)(state + 7) = -1;
    }

    static int _kickReads;
    internal const float KeysDeadZone = 0.25f;
    const int DikScrollLock = 0x46;

    // Scroll Lock is reported pressed on this many of the next keyboard reads.
    internal static void Kick(int reads = 2) => Volatile.Write(ref _kickReads, reads);

    /// <summary>
    /// True once the pending Scroll Lock reads are used up.
    /// </summary>
    internal static bool Kicked => Volatile.Read(ref _kickReads) <= 0;

    /// <summary>
    ///   The game's keyboard read: the fed stick as the move keys while no pad is used. A partial
    ///   tilt presses them on only a share of the reads.
    /// </summary>
    internal static unsafe void IntoKeys(byte* data)
    {
        // The Scroll Lock pulse is sent even when the stick is off or a pad is used.
        if (Volatile.Read(ref _kickReads) > 0)
        {
            data[DikScrollLock] = 0x80;
            Interlocked.Decrement(ref _kickReads);
        }
        if (!_on || _usePad) return;
        var (x, y) = Stick;
        if (_dash) data[DikLeftShift] = 0x80;
        var (up, down, left, right, crossed) = Keys(x / 32767f, y / 32767f);
        // Duty cycle: the tilt accumulates, and the keys are pressed on reads where the total
        // reaches 1. Example: at magnitude 0.5 they are pressed every other read.
        _dutyAcc += crossed;
        if (_dutyAcc < 1f) return;
        _dutyAcc -= 1f;
        // SetKeys swaps the whole array, so one reference gives one consistent key set per read.
        var dik = _moveDiks;
        if (up) data[dik[0]] = 0x80;
        if (down) data[dik[1]] = 0x80;
        if (left) data[dik[2]] = 0x80;
        if (right) data[dik[3]] = 0x80;
    }
    static volatile int[] _moveDiks = { DikW, DikS, DikA, DikD };

    // The stick as up to two of the four keys, by 45° octant, and its magnitude capped at 1.
    internal static (bool Up, bool Down, bool Left, bool Right, float Crossed) Keys(float right, float ahead)
    {
        float m = MathF.Sqrt(right * right + ahead * ahead);
        // Below 0.25 no key is pressed and Crossed is 0, so the accumulator does not grow.
        if (m < KeysDeadZone) return default;
        // The angle is measured from straight ahead, clockwise toward right, and rounded to 45°
        // sectors. The double modulo wraps negative angles. Example: right 0.7, ahead 0.7 gives
        // 45°, octant 1, so up and right.
        int octant = ((int)MathF.Round(MathF.Atan2(right, ahead) * 180f / MathF.PI / 45f) % 8 + 8) % 8;
        bool up = octant is 0 or 1 or 7, down = octant is 3 or 4 or 5;
        bool toRight = octant is 1 or 2 or 3, toLeft = octant is 5 or 6 or 7;
        return (up, down, toLeft, toRight, MathF.Min(m, 1f));
    }

    // A USB HID keyboard usage as its DirectInput scan code; 0 where none is mapped.
    internal static int DikOfHid(ushort usage) => usage switch
    {
        >= 4 and <= 29 => Letters[usage - 4],
        >= 30 and <= 38 => 2 + (usage - 30),    // 1..9
        39 => 11,                               // 0
        40 => 28,                               // Enter
        41 => 1,                                // Escape
        42 => 14,                               // Backspace
        43 => 15,                               // Tab
        44 => 57,                               // Space
        45 => 12,                               // -
        46 => 13,                               // =
        47 => 26,                               // [
        48 => 27,                               // ]
        49 => 43,                               // \
        51 => 39,                               // ;
        52 => 40,                               // '
        53 => 41,                               // `
        54 => 51,                               // ,
        55 => 52,                               // .
        56 => 53,                               // /
        79 => 205,                              // Right
        80 => 203,                              // Left
        81 => 208,                              // Down
        82 => 200,                              // Up
        89 => 79,                               // keypad 1
        90 => 80,
        91 => 81,
        92 => 75,
        93 => 76,
        94 => 77,
        95 => 71,
        96 => 72,
        97 => 73,                               // keypad 9
        98 => 82,                               // keypad 0
        224 => 29,                              // left Ctrl
        225 => DikLeftShift,
        226 => 56,                              // left Alt
        228 => 157,                             // right Ctrl
        229 => 54,                              // right Shift
        230 => 184,                             // right Alt
        _ => 0,
    };

    /// <summary>
    /// Indexed by HID usage minus 4, for the letters a to z.
    /// </summary>
    static readonly int[] Letters =
        { 30, 48, 46, 32, 18, 33, 34, 35, 23, 36, 37, 38, 50, 49, 24, 25, 16, 19, 31, 20, 22, 47, 17, 45, 21, 44 };

    static float _dutyAcc;
}
