using System.Reflection;
using System.Runtime.InteropServices;
using ModHost;
using p5r.accessibility.Input;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Input;

/// <summary>
/// The game's keyboard and pad reads, through the hooks InputBlock installed as the mod started:
/// the GetDeviceState detour on a made keyboard device, and the XInputGetState detour on a pad
/// plugged into the xinput stand-in as user 1, or on the empty user 0.
/// </summary>
public unsafe class InputBlockTests
{
    private delegate int KeyRead(nint device, uint size, nint data);
    private delegate uint PadRead(uint user, nint state);

    [StructLayout(LayoutKind.Sequential)]
    private record struct Pad(uint Packet, ushort Buttons, byte Lt, byte Rt, short Lx, short Ly, short Rx, short Ry);

    private const int DikW = 0x11, DikE = 0x12, DikD = 0x20, DikA = 0x1E, DikSpace = 0x39;
    private const ushort Up = 0x0001, X = 0x4000;

    /// <summary>A keyboard device as the dinput8 stand-in reads it (vtable, then 256 key bytes),
    /// the game's copy of its state, and the game's XINPUT_STATE.</summary>
    private static readonly nint Device = Marshal.AllocHGlobal(8 + 256), Data = Marshal.AllocHGlobal(256),
        State = Marshal.AllocHGlobal(16);

    private static readonly KeyRead Keys = Detour<KeyRead>("keyboard hook on GetDeviceState");
    private static readonly PadRead PadDetour = Detour<PadRead>("pad hook on XInputGetState");

    [DllImport("xinput1_4.dll")]
    private static extern void standin_set_pad(uint user, Pad* state);

    [DllImport("dinput8.dll")]
    private static extern void standin_set_joystick(uint product, byte* state);

    /// <summary>The detour kept at the address the install logged.</summary>
    private static T Detour<T>(string logged) where T : Delegate
    {
        _ = ModStart.Loader;
        var line = ModStart.Log.First(l => l.Contains($"[InputBlock] {logged} at 0x"));
        var hook = Hooks.Made[Convert.ToInt64(line[(line.LastIndexOf("0x") + 2)..], 16)];
        var function = (Delegate)hook.GetType().GetProperty("Function")!.GetValue(hook)!;
        return (T)function.Method.CreateDelegate(typeof(T), function.Target);
    }

    /// <summary>The game reads the keyboard while these keys are down: the keys it gets.</summary>
    private static int[] ReadKeys(params int[] down)
    {
        var keys = new Span<byte>((void*)(Device + 8), 256);
        keys.Clear();
        foreach (var k in down) keys[k] = 0x80;
        Assert.Equal(0, Keys(Device, 256, Data));
        return Got();
    }

    /// <summary>The keys down in the game's copy.</summary>
    private static int[] Got() => Enumerable.Range(0, 256).Where(k => ((byte*)Data)[k] >= 0x80).ToArray();

    /// <summary>The game reads user 1 while the pad plugged in there holds this: what it gets.</summary>
    private static Pad ReadPad(Pad held)
    {
        standin_set_pad(1, &held);
        *(Pad*)State = default;
        Assert.Equal(0u, PadDetour(1, State));
        return *(Pad*)State;
    }

    /// <summary>Reads with nothing down, so nothing hidden by an earlier test is left.</summary>
    private static void Settle()
    {
        Assert.False(InputBlock.HeldByOthers(0), "an earlier test left the game's input held");
        ReadKeys();
        ReadPad(default);
    }

    [Fact]
    public void TheModMenuHidesKeysAndPadFromTheGameUntilTheyAreLetGo()
    {
        try
        {
            Settle();
            var held = new Pad(7, X, 0, 0, 0, 20000, 3000, -2000);
            Assert.Equal([DikA, DikSpace], ReadKeys(DikA, DikSpace));
            Assert.Equal(held, ReadPad(held));
            // Both sticks pushed fully left and down read the lowest axis value, and pass as they are.
            var corner = new Pad(8, 0, 0, 0, short.MinValue, short.MinValue, short.MinValue, short.MinValue);
            Assert.Equal(corner, ReadPad(corner));

            ModStart.Spoken();
            Keyboard.Press("F1");
            Assert.NotNull(Game.Said("Mod menu."));
            Assert.Empty(ReadKeys(DikA, DikSpace));
            var blank = ReadPad(held);
            Assert.Equal(default(Pad) with { Packet = blank.Packet }, blank);

            Keyboard.Press("F1");
            Assert.NotNull(Game.Said("Mod menu closed."));
            // What is still held when the clear lifts stays hidden until it is let go.
            Assert.Empty(ReadKeys(DikA, DikSpace));
            Assert.Equal(held with { Buttons = 0 }, ReadPad(held));
            Settle();
            Assert.Equal([DikA], ReadKeys(DikA));
            Assert.Equal(held, ReadPad(held));
        }
        finally { standin_set_pad(1, null); }
    }

    [Fact]
    public void AutoWalkFeedsItsStickAndGivesThePlayersMoveBackWhenItLetsGo()
    {
        try
        {
            Settle();
            InputBlock.SetMoveKeys([DikW, 0x1F, DikA, DikD]);
            InputBlock.Block(InputBlock.AutoWalk);
            StickFeed.UsePad = true;
            StickFeed.Set(0, 1);
            Assert.Equal(new Pad(0, 0, 0, 0, 0, 32767, 0, 0),
                ReadPad(new Pad(3, X, 0, 0, -20000, 5000, 0, 0)) with { Packet = 0 });

            // By keys the stick to the right is D; the player's W and E are hidden.
            StickFeed.UsePad = false;
            StickFeed.Set(1, 0);
            Assert.Equal([DikD], ReadKeys(DikW, DikE));
            // A read the device fails (here, on no device) is answered with the stick's keys alone.
            new Span<byte>((void*)Data, 256).Fill(0x80);
            Assert.Equal(0, Keys(0, 256, Data));
            Assert.Equal([DikD], Got());

            // The move the player pressed while walking is let through as the walk stops; E is not.
            InputBlock.Release(InputBlock.AutoWalk);
            StickFeed.Clear();
            Assert.Equal([DikW], ReadKeys(DikW, DikE));
        }
        finally
        {
            StickFeed.Clear();
            InputBlock.Release(InputBlock.AutoWalk);
            standin_set_pad(1, null);
        }
    }

    [Fact]
    public void AnEmptyUserZeroIsAnsweredAsAConnectedPadWithNothingHeld()
    {
        *(Pad*)State = new Pad(1, 0xFFFF, 255, 255, -1, -1, -1, -1);
        Assert.Equal(0u, PadDetour(0, State));
        var first = *(Pad*)State;
        Assert.Equal(default(Pad) with { Packet = first.Packet }, first);
        Assert.Equal(0u, PadDetour(0, State));
        Assert.Equal(first, *(Pad*)State);
        // Only user 0: an empty user 2 stays not connected.
        Assert.Equal(1167u, PadDetour(2, State));
    }

    [Fact]
    public void ADirectInputPadTheGameListsIsServedAsUserZero()
    {
        // The game's first row of pads: the product, sticks on joystick axes 0, 1, 2 and 5, and
        // joystick button 2 as the game's 0x8000 (XInput's X), the list ended by slot 255.
        const uint product = 0x5678_1234;
        nint row = Game.Image + 0x1796B20;
        Game.Write(row, product);
        Game.Bytes(row + 80, [0, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 5, 0, 0, 0]);
        Game.Bytes(row + 104, [2, 0, 0, 0, 0x00, 0x80, 0, 0, 255]);
        // The bridge read the list as the mod started, when it was still blank: read it again.
        var list = typeof(PadBridge).GetField("_list", BindingFlags.NonPublic | BindingFlags.Static)!;
        var blank = list.GetValue(null);
        // DIJOYSTATE: x 500, y -1000, the POVs centred, button 2 down.
        var joy = new byte[80];
        BitConverter.TryWriteBytes(joy.AsSpan(0), 500);
        BitConverter.TryWriteBytes(joy.AsSpan(4), -1000);
        joy.AsSpan(32, 16).Fill(0xFF);
        joy[48 + 2] = 0x80;
        try
        {
            list.SetValue(null, typeof(PadBridge).GetMethod("ReadList", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null));
            fixed (byte* j = joy) standin_set_joystick(product, j);
            // The bridge enumerates every ten seconds; until then user 0 is the virtual pad, at rest.
            var got = default(Pad);
            for (var until = Environment.TickCount64 + 15_000; got.Buttons == 0 && Environment.TickCount64 < until; Thread.Sleep(100))
            {
                Assert.Equal(0u, PadDetour(0, State));
                got = *(Pad*)State;
            }
            Assert.Equal(new Pad(got.Packet, X, 0, 0, 16383, 32767, 0, 0), got);
        }
        finally
        {
            standin_set_joystick(0, null);
            list.SetValue(null, blank);
            // A key comes down after the pad's button, so keys are named for the keyboard again.
            ReadKeys(); ReadKeys(DikA); ReadKeys();
            Game.Reset();
        }
    }

    [Fact]
    public void PadKeysTurnsLtAndDPadUpIntoTheBracketKeyAndHidesThemFromTheGame()
    {
        try
        {
            Settle();
            // In map mode [ is the history's "older line", which says the newest line again.
            Hotkeys.MapMode = true;
            ModStart.Spoken();
            Speech.SayAsync("Pad keys check.");
            Assert.NotNull(Game.Said("Pad keys check."));
            // LT and D-pad up come down in the same read.
            for (var i = 0; i < 10; i++) { ReadPad(default); Thread.Sleep(10); }
            for (var i = 0; i < 15; i++)
            {
                Assert.Equal(new Pad(9, 0, 255, 0, 0, 0, 0, 0), ReadPad(new Pad(9, Up, 255, 0, 0, 0, 0, 0)));
                Thread.Sleep(10);
            }
            ReadPad(default);
            Assert.Equal("[speech] Pad keys check.", Game.Said("Pad keys check."));
        }
        finally
        {
            Hotkeys.MapMode = false;
            standin_set_pad(1, null);
        }
    }
}
