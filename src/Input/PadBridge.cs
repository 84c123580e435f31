using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using p5r.accessibility.Input;

namespace p5r.accessibility.Input;

/// <summary>
/// Serves a DirectInput pad that is on the game's own list of known pads
/// as XInput user 0 while no real XInput pad is connected.
///
/// A read of user 0 that XInput answers Disconnected is filled from the
/// DirectInput device instead; a pad a real driver connects is left
/// untouched, and the mod's own reads are passed through.
/// </summary>
internal static partial class PadBridge
{
    /// <summary>ERROR_DEVICE_NOT_CONNECTED: XInput's answer for a user with no pad.</summary>
    const uint Disconnected = 1167;
    /// <summary>
    /// Intervals are in ms. The list address is relative to Utils.BaseAddress.
    /// </summary>
    const int ListAddress = 0x1796B20, ScanEveryMs = 2000, EnumEveryMs = 10000;

    /// <summary>the size of a row of the game's list of pads</summary>
    const int RowSize = 276;

    /// <summary>DIENUM_CONTINUE and DIENUM_STOP</summary>
    const int Cont = 1, Stop = 0;

    /// <summary>
    /// Slots in the COM vtables, counted from IUnknown's three.
    /// </summary>
    const int DiCreateDevice = 3, DiEnumDevices = 4;          // IDirectInput8W
    const int DevRelease = 2, DevGetCapabilities = 3, DevSetProperty = 6, DevAcquire = 7,
        DevGetDeviceState = 9, DevSetDataFormat = 11, DevSetCooperativeLevel = 13, DevPoll = 25;
    static readonly Guid IID_IDirectInput8W = new("BF798031-483A-4DA2-AA99-5D64ED369700");
    const uint ClassGameControllers = 0x4, AttachedOnly = 0x1, CooperativeBackground = 0xA;
    const uint DiPropRange = 4, TypeGamepad = 0x15;
    const int CapsSize = 44, CapsPovs = 20;
    /// <summary>
    /// guidProduct sits at 0x14. DirectInput puts VID and PID in its first uint.
    /// </summary>
    const int InstanceGuid = 0x04, InstanceProduct = 0x14, InstanceType = 0x24;         // DIDEVICEINSTANCEW
    /// <summary>
    /// The size matches XINPUT_STATE. Only success matters here, so only the packet is named.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)] struct XInputState { public uint Packet; }
    [DllImport("dinput8.dll")]
    static extern int DirectInput8Create(nint hinst, uint version, in Guid riid, out nint ppvOut, nint punkOuter);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string name);
    [DllImport("user32.dll")] static extern nint GetDesktopWindow();
    // read with ModRead set, so that the hook passes it through untouched
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    static extern uint XInputGetState(uint user, out XInputState state);

    static nint _di, _device;
    static GamePadBits.PadRow? _row;
    static bool _hasPov;
    static unsafe byte* _format;
    static int _packet;

    static List<GamePadBits.PadRow>? _list;
    /// <summary>
    /// Written by the scan thread and read by the game's XInput calls.
    /// </summary>
    static volatile bool _serving, _sony;
    static string? _chosen;

    /// <summary>The pad chosen, as DirectInput reports it: the VID in the low word, the PID in the high.</summary>
    static uint _chosenProduct;

    static Guid _chosenInstance;
    static GamePadBits.PadRow? _chosenRow;
    /// <summary>
    /// Set on the scanning threads so TryAnswer won't fill their own XInput looks. Otherwise the
    /// bridge would answer user 0 itself and take that for a real pad.
    /// </summary>
    [ThreadStatic] static bool _scanning;

    /// <summary>True while the pad being served is a Sony one.</summary>
    internal static bool ServingSony => _serving && _sony;

    /// <summary>True while a pad is being served as XInput user 0.</summary>
    internal static bool Serving => _serving;

    /// <summary>Fills a read of user 0 that XInput answered Disconnected from the pad being served.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool TryAnswer(uint user, uint result, nint state)
        => user == 0 && result == Disconnected && _serving && state != 0 && !_scanning && Fill(state);

    /// <summary>
    /// Opens DirectInput, reads the game's list of pads and looks for one,
    /// then keeps looking on a background thread: XInput every two seconds,
    /// a fresh enumeration every ten.
    /// </summary>
    internal static void Start()
    {
        try
        {
            _scanning = true;
            // 0x800 asks for DirectInput 8. On failure the method returns before the background
            // thread starts.
            if (DirectInput8Create(GetModuleHandle(null), 0x800u, IID_IDirectInput8W, out _di, 0) != 0
                || _di == 0)
            {
                Utils.LogError("[PadBridge] no DirectInput");
                return;
            }
            _list = ReadList();
            Scan(enumerate: true); // the first look is as soon as the table is read
        }
        catch (Exception ex)
        {
            Utils.LogError($"[PadBridge] {ex.GetType().Name}: {ex.Message}");
        }
        finally { _scanning = false; }
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.PadBridge" }.Start();
    }

    static void Run()
    {
        _scanning = true;
        // Start has just enumerated, so the first full enumeration here comes ten seconds later.
        long nextLook = Environment.TickCount64 + EnumEveryMs;
        while (true)
        {
            Thread.Sleep(ScanEveryMs);
            try
            {
                bool full = Environment.TickCount64 >= nextLook;
                if (full) nextLook = Environment.TickCount64 + EnumEveryMs;
                Scan(enumerate: full);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[PadBridge] {ex.GetType().Name}: {ex.Message}");
                // After a failure, five more seconds pass before the next look.
                Thread.Sleep(5_000);
            }
        }
    }

    /// <summary>
    /// XInput is looked at every two seconds, so a real pad that is
    /// switched on takes over; DirectInput is enumerated only when asked.
    ///
    /// The look is made with ModRead set, so the hook passes it through and
    /// it is not taken for the game's read.
    /// </summary>
    static void Scan(bool enumerate)
    {
        bool real = false;
        InputBlock.ModRead = true;
        try
        {
            // A connected pad on any user from 0 to 3 counts as real.
            for (uint user = 0; user < 4 && !real; user++)
                if (XInputGetState(user, out _) == 0) real = true;
        }
        finally { InputBlock.ModRead = false; }
        // Once a device is open, it is not looked for again.
        if (_device == 0 && !real && enumerate) FindPad();

        // A real pad switches serving off, and serving comes back when it goes, without reopening
        // the device.
        bool serving = _device != 0 && !real;
        if (serving != _serving)
        {
            _serving = serving;
            Utils.Log(serving
                ? $"[PadBridge] reading {_chosen} as XInput user 0"
                : "[PadBridge] a real XInput pad is connected: stepping aside");
        }
    }

    /// <summary>Called for each game controller enumerated: stops at the first the game's list knows.</summary>
    [UnmanagedCallersOnly]
    static unsafe int OnDevice(byte* instance, nint context)
    {
        // Nothing may be thrown back into DirectInput from an UnmanagedCallersOnly method, so a
        // failure just moves on to the next device.
        try
        {
            uint product = *(uint*)(instance + InstanceProduct);
            // The low byte of dwDevType is the device type.
            uint devType = *(uint*)(instance + InstanceType) & 0xFF;
            var row = GamePadBits.RowFor(_list!, product, devType == TypeGamepad);
            if (row is null) return Cont;
            _chosenRow = row;
            _chosenProduct = product;
            _chosenInstance = *(Guid*)(instance + InstanceGuid);
            _chosen = $"VID {product & 0xFFFFu:X4} PID {product >> 16:X4}, type 0x{devType:X}";
            // The first match wins, and later controllers are not looked at.
            return Stop;
        }
        catch { return Cont; }
    }

    /// <summary>
    /// Enumerates the attached game controllers and opens the first one the game's list knows:
    /// read as a joystick state, axes scaled to the list's range, in the background.
    /// </summary>
    static unsafe void FindPad()
    {
        if (_list is null) return;
        _chosenRow = null;
        var enumDevices = (delegate* unmanaged<nint, uint, delegate* unmanaged<byte*, nint, int>, nint, uint, int>)Slot(_di, DiEnumDevices);
        enumDevices(_di, ClassGameControllers, &OnDevice, 0, AttachedOnly);
        if (_chosenRow is null) return;

        Guid instance = _chosenInstance;
        nint device = 0;
        if (((delegate* unmanaged<nint, Guid*, nint*, nint, int>)Slot(_di, DiCreateDevice))(_di, &instance, &device, 0) != 0 || device == 0)
        {
            Utils.LogError($"[PadBridge] {_chosen} could not be opened");
            return;
        }
        // DIPROPRANGE: a 16-byte header (size, header size, object 0, DIPH_DEVICE) then the
        // range, the same ±1000 the joystick state is scaled from.
        int* range = stackalloc int[6] { 24, 16, 0, 0, -1000, 1000 };
        byte* caps = stackalloc byte[CapsSize];
        *(uint*)caps = CapsSize;
        if (((delegate* unmanaged<nint, byte*, int>)Slot(device, DevSetDataFormat))(device, Format()) != 0
            || ((delegate* unmanaged<nint, nint, uint, int>)Slot(device, DevSetCooperativeLevel))(device, GetDesktopWindow(), CooperativeBackground) != 0)
        {
            Utils.LogError($"[PadBridge] {_chosen} refused the joystick format");
            ((delegate* unmanaged<nint, uint>)Slot(device, DevRelease))(device);
            return;
        }
        ((delegate* unmanaged<nint, nint, int*, int>)Slot(device, DevSetProperty))(device, (nint)DiPropRange, range);
        _hasPov = ((delegate* unmanaged<nint, byte*, int>)Slot(device, DevGetCapabilities))(device, caps) == 0
                  && *(uint*)(caps + CapsPovs) > 0;
        ((delegate* unmanaged<nint, int>)Slot(device, DevAcquire))(device);
        _row = _chosenRow;
        _sony = (_chosenProduct & 0xFFFF) == 1356;
        _device = device;
    }

    /// <summary>
    /// Fills an XInput state from the pad being served. The packet number moves only when the
    /// state does.
    /// </summary>
    static unsafe bool Fill(nint state)
    {
        nint device = _device;
        var row = _row;
        if (device == 0 || row is null) return false;
        byte* joy = stackalloc byte[GamePadBits.JoyStateSize];
        ((delegate* unmanaged<nint, int>)Slot(device, DevPoll))(device);
        var getState = (delegate* unmanaged<nint, uint, byte*, int>)Slot(device, DevGetDeviceState);
        // A device that lost its acquisition is acquired again once before the read is given up.
        if (getState(device, GamePadBits.JoyStateSize, joy) != 0
            && (((delegate* unmanaged<nint, int>)Slot(device, DevAcquire))(device) != 0
                || getState(device, GamePadBits.JoyStateSize, joy) != 0))
            return false;
        Span<byte> pad = stackalloc byte[GamePadBits.XInputStateSize];
        GamePadBits.Fill(new ReadOnlySpan<byte>(joy, GamePadBits.JoyStateSize), row, _hasPov, pad);
        if (!pad.SequenceEqual(_lastPad)) { pad.CopyTo(_lastPad); _packet++; }
        pad.CopyTo(new Span<byte>((void*)(state + 4), GamePadBits.XInputStateSize));
        *(uint*)state = (uint)_packet;
        return true;
    }

    static readonly byte[] _lastPad = new byte[GamePadBits.XInputStateSize];

    /// <summary>A COM object's method, by its vtable slot.</summary>
    static unsafe nint Slot(nint self, int slot) => (*(nint**)self)[slot];

    /// <summary>
    /// Reads the game's table of the seven pads it knows.
    /// </summary>
    static unsafe List<GamePadBits.PadRow>? ReadList()
    {
        var list = new List<GamePadBits.PadRow>();
        var buf = new byte[RowSize];
        fixed (byte* b = buf)
        {
            // If any row cannot be read there is no list at all, never a partial one.
            for (int i = 0; i < 7; i++)
            {
                if (!Utils.TryReadRaw(Utils.BaseAddress + ListAddress + i * RowSize,
                        b, RowSize))
                { Utils.LogError("[PadBridge] the game's list of pads cannot be read"); return null; }
                list.Add(GamePadBits.ParseRow(buf));
            }
        }
        return list;
    }

    /// <summary>
    /// The data format the pad is read with, built once.
    ///
    /// A DIDATAFORMAT: uint Size, uint ObjSize, uint Flags, uint DataSize,
    /// uint NumObjs and a pointer to 24-byte object entries, each a GUID
    /// pointer, an offset, a type and flags. Six axes, two sliders, four
    /// POVs and 32 buttons, in an 80-byte state.
    /// </summary>
    static unsafe byte* Format()
    {
        if (_format != null) return _format;
        // A 32-byte header, 44 objects × 24 bytes and 8 GUIDs × 16 bytes: 1216 bytes in all.
        var df = (byte*)NativeMemory.AllocZeroed(32 + 44 * 24 + 8 * 16);
        var objs = df + 32;
        var guids = (Guid*)(objs + 44 * 24);
        string[] names = { "A36D02E0", "A36D02E1", "A36D02E2", "A36D02F4", "A36D02F5", "A36D02E3", "A36D02E4", "A36D02F2" };
        for (int n = 0; n < names.Length; n++)
            guids[n] = new Guid(names[n] + "-C9F3-11CF-BFC7-444553540000");

        int obj = 0;
        void Add(Guid* guid, uint offset, uint type, uint flags)
        {
            var p = objs + obj++ * 24;
            *(nint*)p = (nint)guid; *(uint*)(p + 8) = offset; *(uint*)(p + 12) = type; *(uint*)(p + 16) = flags;
        }
        // Axes sit at offsets 0 to 20, and both sliders share one GUID at 24 and 28.
        for (int axis = 0; axis < 6; axis++) Add(guids + axis, (uint)(axis * 4), 0x80FFFF03u, 0x100);
        Add(guids + 6, 24, 0x80FFFF03u, 0x100);
        Add(guids + 6, 28, 0x80FFFF03u, 0x100);
        for (int pov = 0; pov < 4; pov++) Add(guids + 7, (uint)(32 + pov * 4), 0x80FFFF10u, 0);
        // A null GUID takes any button. Each button is one byte from 48 to 79, which gives the
        // 80-byte state.
        for (int b = 0; b < 32; b++) Add(null, (uint)(48 + b), 0x80FFFF0Cu, 0);

        *(uint*)df = 32; *(uint*)(df + 4) = 24; *(uint*)(df + 8) = 1; *(uint*)(df + 12) = 80; *(uint*)(df + 16) = 44;
        *(nint*)(df + 24) = (nint)objs;
        return _format = df;
    }
}
