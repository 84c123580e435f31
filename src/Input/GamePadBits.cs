namespace p5r.accessibility.Input;

/// <summary>The game's controller rows and the DirectInput joystick state, turned into an XInput gamepad block.</summary>
/// <remarks>Each 276-byte row holds the product, four axis indices at 80 and up to 21 button entries of 8 bytes at 104 - a joystick state
/// button slot and the game's button bit - ended by slot 255.<para/>The joystick state is DIJOYSTATE: eight int axes, four POV slots in
/// 36000ths of a degree, then 32 button bytes.</remarks>
internal static class GamePadBits
{
    /// <summary>Buttons plus axes plus the POV slot</summary>
    internal const int JoyStateSize = 80;
    /// <summary>
    /// The rows are read in order, and the generic row is the last of the seven.
    /// </summary>
    internal const int RowSize = 276;
    internal const int ListRows = 7;
    internal const int GenericRow = ListRows - 1;
    /// <summary>The built-in row for PlayStation pads.</summary>
    internal const int PlayStationRow = 1;
    internal const int XInputStateSize = 12;

    /// <summary><c>vendor | product &lt;&lt; 16</c></summary>
    private const int RowProduct = 0;
    /// <summary>
    /// Axes start at byte 80 and buttons at 104.
    /// </summary>
    private const int RowAxes = RowProduct + 4 * 20;
    private const int RowButtons = RowAxes + 4 * 6;
    private const int RowButtonsMax = 21;
    /// <summary>
    /// The POV slots follow eight int axes at 32, and the buttons start at 48. That makes
    /// JoyStateSize 80.
    /// </summary>
    private const int PovAt = 8 * 4;
    private const int ButtonsAt = PovAt + 4 * 4;
    private const ushort GameLt = 0x100, GameRt = 0x200;
    private const ushort XUp = 0x1, XDown = 0x2, XLeft = 0x4, XRight = 0x8;
    /// <summary>
    /// Axis values are scaled as a range of ±1000: 500 gives 16383, and 1500 clamps to 32767.
    /// </summary>
    private const float AxisRange = 1000;

    /// <summary>The game's button bits onto the XINPUT_GAMEPAD button bits.</summary>
    private static readonly (ushort game, ushort xi)[] Map =
    [
        (0x0008, 0x0010), (0x0001, 0x0020), (0x0010, 0x0001), (0x0040, 0x0002),
        (0x0080, 0x0004), (0x0020, 0x0008), (0x4000, 0x1000), (0x2000, 0x2000),
        (0x8000, 0x4000), (0x1000, 0x8000), (0x0400, 0x0100), (0x0800, 0x0200),
        (0x0002, 0x0040), (0x0004, 0x0080),
    ];

    internal sealed record PadRow(
        uint Product, (byte Slot, ushort Mask)[] Buttons,
        int LeftX, int LeftY, int RightX, int RightY);

    /// <summary>
    /// A row must hold at least 104 + 21 × 8 = 272 bytes.
    /// </summary>
    internal static PadRow ParseRow(ReadOnlySpan<byte> row)
    {
        var buttons = new List<(byte, ushort)>();
        for (int i = 0; i < RowButtonsMax; i++)
        {
            var slot = row[RowButtons + i * 8];
            // Slot 255 ends the list early. Without it, all 21 entries are read.
            if (slot == 255) break;
            // The game's button mask is the ushort 4 bytes into each 8-byte entry.
            buttons.Add((slot, BitConverter.ToUInt16(row.Slice(RowButtons + i * 8 + 4, 2))));
        }

        return new(BitConverter.ToUInt32(row[..4]), [.. buttons],
            RowAxis(row, 0), RowAxis(row, 1), RowAxis(row, 2), RowAxis(row, 3));
    }

    /// <summary>The joystick state axis behind stick axis <paramref name="n"/>: left x, left y, right x, right y.</summary>
    private static int RowAxis(ReadOnlySpan<byte> row, int n) => BitConverter.ToInt32(row.Slice(RowAxes + n * 4, 4));

    /// <remarks>
    /// A product with no row of its own falls back to the PlayStation row for vendor id 1356, and to the generic row for other gamepads.
    /// </remarks>
    internal static PadRow? RowFor(IReadOnlyList<PadRow> list, uint product, bool isGamepad) =>
        list.Count < ListRows ? null
            : list.FirstOrDefault(r => r.Product == product && r.Product != 0)
              ?? ((product & 0xFFFF) == 1356 ? list[PlayStationRow]
                  : isGamepad ? list[GenericRow] : null);

    internal static void Fill(ReadOnlySpan<byte> joy, PadRow row, bool hasPov, Span<byte> gamepad)
    {
        ushort buttons = 0;
        foreach (var (slot, mask) in row.Buttons)
            if (slot < PovAt && (joy[ButtonsAt + slot] & 0x80) != 0)
                buttons |= mask;

        ushort input = 0;
        foreach (var (game, xi) in Map)
            if ((buttons & game) != 0)
                input |= xi;
        if (hasPov)
            input |= Pov(BitConverter.ToUInt32(joy.Slice(PovAt, 4)));

        // XINPUT_GAMEPAD layout: buttons at 0, triggers at 2 and 3, thumb sticks at 4, 6, 8 and
        // 10. That totals XInputStateSize.
        BitConverter.TryWriteBytes(gamepad[0..], input);
        // Triggers are all or nothing, 255 or 0, since the game sees them only as button bits.
        gamepad[2] = (buttons & GameLt) != 0 ? (byte)255 : (byte)0;
        gamepad[3] = (buttons & GameRt) != 0 ? (byte)255 : (byte)0;
        Stick(gamepad, 4, Value(joy, row.LeftX));
        // Y is negated because DirectInput y grows downward and XInput y grows upward.
        Stick(gamepad, 6, -Value(joy, row.LeftY));
        Stick(gamepad, 8, Value(joy, row.RightX));
        Stick(gamepad, 10, -Value(joy, row.RightY));
    }

    /// <remarks>36000ths of a degree clockwise from up, in eight 45° sectors. A low word of 0xFFFF or an angle past 36000 is centred.</remarks>
    private static ushort Pov(uint angle) => (angle & 0xFFFF) == 0xFFFF || angle >= 36000 ? (ushort)0
        : (ushort)((angle / 4500) switch
        {
            0 => XUp, 1 => XUp | XRight, 2 => XRight, 3 => XDown | XRight,
            4 => XDown, 5 => XDown | XLeft, 6 => XLeft, _ => XLeft | XUp,
        });

    private static int Value(ReadOnlySpan<byte> joy, int axis) =>
        axis is < 0 or >= 8 ? 0 : BitConverter.ToInt32(joy.Slice(axis * 4, 4));

    private static void Stick(Span<byte> gamepad, int at, int value) =>
        BitConverter.TryWriteBytes(gamepad.Slice(at, 2),
            (short)Math.Clamp(value / AxisRange * 32767, -32767, 32767));
}
