using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X64;

namespace p5r.accessibility.Input;

/// <summary>
/// Clears the keyboard and pad the game reads while one of the mod's own
/// features is driving it.
///
/// The keyboard is filtered in DirectInput's GetDeviceState, the pad in
/// XInputGetState, where a pad served by PadBridge or the virtual pad is
/// answered as well.
/// </summary>
internal static partial class InputBlock
{
    /// <summary>Who has asked for the clear. Each holds its own request
    /// until it releases it, so two cannot switch each other off.</summary>
    internal const int Menu = 0x1, MapCursor = 0x2, Wizard = 0x4, AutoWalk = 0x8, AutoDrive = 0x10;

    /// <summary>the owners that walk the player</summary>
    const int WalkKeys = AutoWalk | AutoDrive;

    /// <summary>
    /// Read without the lock by the input hooks; written only under _ownerLock, and only after
    /// _owners has been changed.
    /// </summary>
    static volatile bool _blocking;
    /// <summary>
    /// One bit per owner. The clear holds while any bit is set.
    /// </summary>
    static int _owners;
    static readonly object _ownerLock = new();
    /// <summary>
    /// Compared with _playerMovedAt on release. A move noted during an earlier hold is older than
    /// this time, so it is not given back.
    /// </summary>
    static long _walkBlockedAt;
    static long _playerMovedAt;

    /// <summary>
    /// Starts the clear for an owner. The time the walking owners first
    /// take it is kept, so a move pressed while they hold it can be given
    /// back when the clear lifts.
    /// </summary>
    internal static void Block(int owner)
    {
        lock (_ownerLock)
        {
            // note when the walking owners first took hold
            if ((owner & WalkKeys) != 0 && (_owners & WalkKeys) == 0) _walkBlockedAt = Environment.TickCount64;
            // OR-ing makes a repeat Block by the same owner harmless.
            _owners |= owner;
            _blocking = true;
            // A give-back left over from an earlier release is dropped, so it cannot apply to this
            // clear.
            Interlocked.Exchange(ref _movesBack, 0);
        }
    }

    internal static void Release(int owner)
    {
        lock (_ownerLock)
        {
            // Releasing an owner that holds nothing is a no-op, so a second Release cannot start
            // the closing pass again.
            if ((_owners & owner) == 0) return;
            _owners &= ~owner;
            // Someone else still holds the clear, so nothing lifts and nothing is given back yet.
            if (_owners != 0) return;
            // a move pressed while it was blocked: let the walking keys
            // through on the next read
            if ((owner & WalkKeys) != 0 && Volatile.Read(ref _playerMovedAt) >= _walkBlockedAt)
                Interlocked.Exchange(ref _movesBack, 1);
            // Set before _blocking goes false, so the first read that sees the clear lifted also
            // finds the closing pass waiting.
            Interlocked.Exchange(ref _closing, 1);
            // and for the pad: what is still held stays hidden
            Interlocked.Exchange(ref _padClosing, 0b1111);
            _blocking = false;
        }
    }

    /// <summary>true if anyone else has asked for the clear</summary>
    internal static bool HeldByOthers(int owner) => (Volatile.Read(ref _owners) & ~owner) != 0;

    /// <summary>when the player last pressed to move while walking was held</summary>
    internal static long PlayerMovedAt => Volatile.Read(ref _playerMovedAt);

    /// <summary>the keys the game's walking is on, as diks</summary>
    internal static void SetMoveKeys(int[] diks) => _moveDiks = diks;

    /// <summary>
    /// Swapped as a whole array, never edited in place, so a read sees either the old set or the
    /// new one.
    /// </summary>
    static volatile int[]? _moveDiks;

    /// <summary>The pressed bits of the last keyboard read, eight keys a word.</summary>
    static readonly ulong[] _lastKeyWords = new ulong[32];

    /// <summary>the pressed bit of each of the eight keys in a word</summary>
    const ulong KeyBits = 0x8080808080808080;

    static int _closing;

    // -- the pad

    static readonly bool[] _stickArmed = new bool[4];
    static int _movesBack;
    static int _padClosing;

    /// <summary>
    /// DirectInput key codes for the two Shift keys.
    /// </summary>
    const int DikLeftShift = 0x2A, DikRightShift = 0x36;

    /// <summary>
    /// Counts the true entries in _keyHidden, so a read with nothing hidden skips the 256-key pass.
    /// </summary>
    static int _keysHidden;

    static readonly bool[] _keyHidden = new bool[256];

    /// <summary>
    /// The camera keys, as diks, hidden while Shift is held and the player
    /// could move.
    /// </summary>
    static readonly int[] CameraDiks = { 0x17, 0x24, 0x25, 0x26 };

    /// <summary>
    /// The right stick stays hidden until both axes are back under this value.
    /// </summary>
    const int StickCentre = 8000;
    /// <summary>
    /// XInput's own dead zones and trigger threshold, used to tell a real push from noise.
    /// </summary>
    const int LeftDeadZone = 7849;
    const int RightDeadZone = 8689;
    const int TriggerThreshold = 30;

    internal static void Install(IReloadedHooks hooks)
    {
        // Each hook is installed on its own, so a failed keyboard hook still leaves the pad hook
        // in place.
        try { InstallKeyboard(hooks); }
        catch (Exception ex)
        {
            Utils.LogError($"[InputBlock] keyboard hook FAILED: {ex.GetType().Name}: {ex.Message}");
        }
        try { InstallPad(hooks); }
        catch (Exception ex)
        {
            Utils.LogError($"[InputBlock] pad hook FAILED: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Hooks GetDeviceState where DirectInput's system keyboard device has it: every keyboard
    /// device shares that function, so the game's own reads go through the hook.
    /// </summary>
    static unsafe void InstallKeyboard(IReloadedHooks hooks)
    {
        if (DirectInput8Create(GetModuleHandle(null!), 0x800u, IID_IDirectInput8W, out nint di, 0) != 0 || di == 0)
            throw new InvalidOperationException("DirectInput could not be opened");
        nint device = 0;
        try
        {
            Guid keyboard = GUID_SysKeyboard;
            // IDirectInput8W::CreateDevice is slot 3, after IUnknown's three.
            var createDevice = (delegate* unmanaged<nint, Guid*, nint*, nint, int>)(*(nint**)di)[3];
            if (createDevice(di, &keyboard, &device, 0) != 0 || device == 0)
                throw new InvalidOperationException("no system keyboard device");
            // IDirectInputDevice8W::GetDeviceState is slot 9.
            nint getDeviceState = (*(nint**)device)[9];
            var hook = new StateHook();
            hook.Detour = hook.Read;
            hook.Hook = hooks.CreateHook(hook.Detour, getDeviceState).Activate();
            _roots.Add(hook);
            Utils.Log($"[InputBlock] keyboard hook on GetDeviceState at 0x{getDeviceState:X}");
        }
        finally
        {
            // IUnknown::Release is slot 2; the function hooked stays, the objects go.
            if (device != 0) ((delegate* unmanaged<nint, uint>)(*(nint**)device)[2])(device);
            ((delegate* unmanaged<nint, uint>)(*(nint**)di)[2])(di);
        }
    }

    /// <summary>
    /// Hooks XInputGetState in the XInput the game loads, then starts the bridge that serves a
    /// DirectInput pad through it.
    /// </summary>
    static void InstallPad(IReloadedHooks hooks)
    {
        nint module = GetModuleHandle("xinput1_4.dll");
        if (module == 0) module = LoadLibrary("xinput1_4.dll");
        nint getState = module == 0 ? 0 : GetProcAddress(module, "XInputGetState");
        if (getState == 0) throw new InvalidOperationException("XInputGetState not found");
        _xinputDetour = XInputDetour;
        _xinputHook = hooks.CreateHook(_xinputDetour, getState).Activate();
        Utils.Log($"[InputBlock] pad hook on XInputGetState at 0x{getState:X}");
        PadBridge.Start();
    }

    /// <summary>Hides the blocked keys from a keyboard read.</summary>
    static unsafe void FilterKeyboard(byte* data)
    {
        ulong* keys = (ulong*)data;
        bool used = false;
        // This check must run before the loop below overwrites _lastKeyWords, since it compares
        // this read with the previous one.
        if ((Volatile.Read(ref _owners) & WalkKeys) != 0 && _moveDiks is { } walk
            && PlayerMove.KeyMove(new ReadOnlySpan<ulong>(keys, 32), _lastKeyWords, walk))
            Volatile.Write(ref _playerMovedAt, Environment.TickCount64);
        for (int word = 0; word < 32; word++)
        {
            // Each key is one byte whose top bit means pressed. The mask keeps only those bits,
            // eight keys a word: 32 words × 8 = 256 keys.
            ulong now = keys[word] & KeyBits;
            // Only a bit that was not set last read counts as use. A key held down does not.
            if ((now & ~_lastKeyWords[word]) != 0) used = true;
            _lastKeyWords[word] = now;
        }
        if (used) Volatile.Write(ref _keysUsedAt, Environment.TickCount64);
        if (_blocking)
        {
            // Every pressed key is remembered as hidden, so it stays hidden after the clear lifts
            // until it is let go.
            for (int key = 0; key < 256; key++)
                if ((data[key] & 0x80) != 0)
                {
                    data[key] = 0;
                    if (!_keyHidden[key]) { _keyHidden[key] = true; _keysHidden++; }
                }
            // the stick's keys are down at the same level the game reads
            // the keyboard, so this is the one place they can go in
            StickFeed.IntoKeys(data);
            return;
        }
        // The exchange makes exactly one read do the closing pass.
        if (Interlocked.Exchange(ref _closing, 0) == 1)
        {
            // the first read after the clear: keys still held stay hidden,
            // bar the walking keys a move gives back
            int[]? back = Interlocked.Exchange(ref _movesBack, 0) == 1 ? _moveDiks : null;
            for (int key = 0; key < 256; key++)
                if ((data[key] & 0x80) != 0)
                {
                    // A walking key given back is unhidden, so the walk carries on without a fresh
                    // press.
                    if (back is not null && PlayerMove.GivenBack(key, back))
                    {
                        if (_keyHidden[key]) { _keyHidden[key] = false; _keysHidden--; }
                    }
                    else if (!_keyHidden[key]) { _keyHidden[key] = true; _keysHidden++; }
                }
        }

        // Shift with a camera key is hidden only while the player could move.
        if (Native.Field.CouldMove
            && ((data[DikLeftShift] & 0x80) != 0 || (data[DikRightShift] & 0x80) != 0))
        {
            foreach (int key in CameraDiks)
                if ((data[key] & 0x80) != 0 && !_keyHidden[key])
                { _keyHidden[key] = true; _keysHidden++; }
        }

        // The uint cast rejects negative codes and codes of 256 and up in one compare.
        if (_takenDiks is { } taken)
            foreach (int key in taken)
                if ((uint)key < 256 && (data[key] & 0x80) != 0 && !_keyHidden[key])
                { _keyHidden[key] = true; _keysHidden++; }

        if (_keysHidden == 0) return;

        // A hidden key stays zeroed while held and is freed on the first read where it is up, so
        // the next press gets through.
        for (int key = 0; key < 256; key++)
            if (_keyHidden[key])
            {
                if ((data[key] & 0x80) != 0) data[key] = 0;
                else { _keyHidden[key] = false; _keysHidden--; }
            }
    }

    /// <summary>
    /// The game's XInputGetState: a pad served from elsewhere is answered
    /// first, then what the pad does is noted and the blocked buttons and
    /// stick are hidden.
    /// </summary>
    static unsafe uint XInputDetour(uint user, nint state)
    {
        // The bridge is asked before the virtual pad. The mod's own reads never get the virtual
        // pad.
        uint result = _xinputHook!.OriginalFunction(user, state);
        bool virtualPad = false;
        if (PadBridge.TryAnswer(user, result, state)) result = 0;
        else if (!ModRead && VirtualPad.TryAnswer(user, result, state, PadBridge.Serving))
        {
            result = 0;
            virtualPad = true;
        }
        // Failed reads, mod reads and users past 3 go back untouched. The per-user arrays hold
        // four entries.
        if (result != 0 || state == 0 || user >= 4 || ModRead) return result;

        // XINPUT_STATE: packet number at 0, then buttons at 4, triggers at 6 and 7, left stick at
        // 8, right stick at 12.
        ushort* buttonsAt = (ushort*)(state + 4);
        short* right = (short*)(state + 12);
        ushort buttons = *buttonsAt;
        byte leftTrigger = *(byte*)(state + 6);
        byte rightTrigger = *(byte*)(state + 7);
        // The triggers go to PadKeys before the buttons are stored, so its poll never sees a button
        // without the trigger that came down in the same read (LT and D-pad up at once is [).
        PadKeys.Triggers(user, leftTrigger, rightTrigger);
        // Stored before anything is hidden, so PadButtons and TryGetPad see what the player really
        // holds.
        Volatile.Write(ref _padRaw[user], buttons);
        Volatile.Write(ref _padRx[user], right[0]);
        Volatile.Write(ref _padRy[user], right[1]);
        Volatile.Write(ref _padSeenAt[user], Environment.TickCount64);

        short* left = (short*)(state + 8);
        // Bit 1 is the left trigger, 2 the right trigger, 4 the left stick, 8 the right stick,
        // each past its dead zone.
        int past = (leftTrigger > TriggerThreshold ? 1 : 0)
            | (rightTrigger > TriggerThreshold ? 2 : 0)
            | (Math.Abs((int)left[0]) > LeftDeadZone || Math.Abs((int)left[1]) > LeftDeadZone ? 4 : 0)
            | (Math.Abs((int)right[0]) > RightDeadZone || Math.Abs((int)right[1]) > RightDeadZone ? 8 : 0);

        if (PlayerMove.StickMove(left[0], left[1], ref _stickArmed[user])
            && (Volatile.Read(ref _owners) & WalkKeys) != 0)
            Volatile.Write(ref _playerMovedAt, Environment.TickCount64);

        // Only a newly pressed button or a newly crossed dead zone counts as use.
        if ((buttons & ~_padLastButtons[user]) != 0 || (past & ~_padLastOut[user]) != 0)
        {
            Volatile.Write(ref _padUsedAt, Environment.TickCount64);
            PadWords.Sony = PadBridge.ServingSony;
        }
        _padLastButtons[user] = buttons;
        _padLastOut[user] = past;

        if (_blocking)
        {
            _padHidden[user] |= buttons;
            _stickHidden[user] = true;
            // Clears the 12 bytes from buttons through both sticks. The packet number is left as
            // it was.
            new Span<byte>((void*)(state + 4), 12).Clear();
            // The stick feed is written into the cleared pad, and only then stamped.
            StickFeed.IntoPad(state);
            VirtualPad.Stamp(user, state);
            return result;
        }

        int bit = 1 << (int)user;
        if ((Volatile.Read(ref _padClosing) & bit) != 0)
        {
            // Only this user's bit is cleared, so the other users still get their own closing
            // read.
            Interlocked.And(ref _padClosing, ~bit);
            _padHidden[user] |= buttons;
        }

        ushort taken = PadKeys.Take(user, out bool stickTaken);
        _padHidden[user] |= (ushort)(buttons & taken);
        if (stickTaken) _stickHidden[user] = true;

        if (_padHidden[user] != 0)
        {
            // Hidden buttons drop out as soon as they are up, so a fresh press passes.
            _padHidden[user] &= buttons;
            *buttonsAt = (ushort)(buttons & ~_padHidden[user]);
        }

        if (_stickHidden[user])
        {
            // A taken stick stays hidden wherever it is. Otherwise it stays hidden until it is
            // back near centre on both axes.
            if (!stickTaken && Math.Abs((int)right[0]) < StickCentre && Math.Abs((int)right[1]) < StickCentre)
                _stickHidden[user] = false;
            else { right[0] = 0; right[1] = 0; }
        }

        if (virtualPad) VirtualPad.Stamp(user, state);
        return result;
    }

    static readonly ushort[] _padHidden = new ushort[4];
    static readonly ushort[] _padRaw = new ushort[4];
    static readonly long[] _padSeenAt = new long[4];
    static readonly int[] _padRx = new int[4], _padRy = new int[4];
    static readonly bool[] _stickHidden = new bool[4];
    static readonly ushort[] _padLastButtons = new ushort[4];
    static readonly int[] _padLastOut = new int[4];

    /// <summary>how long a pad counts as read after the game last asked for it, in ms</summary>
    const long PadFresh = 500;

    /// <summary>The buttons held on every pad the game has read lately.</summary>
    internal static ushort PadButtons
    {
        get
        {
            long now = Environment.TickCount64;
            int mask = 0;
            for (int user = 0; user < 4; user++)
                if (now - Volatile.Read(ref _padSeenAt[user]) < PadFresh)
                    mask |= Volatile.Read(ref _padRaw[user]);
            return (ushort)mask;
        }
    }

    /// <summary>True if the game has read a pad lately.</summary>
    internal static bool PadPolled
    {
        get
        {
            long now = Environment.TickCount64;
            for (int user = 0; user < 4; user++)
                if (now - Volatile.Read(ref _padSeenAt[user]) < PadFresh) return true;
            return false;
        }
    }

    /// <summary>Who the game has been asking, as a bit per user.</summary>
    internal static uint PadsRead
    {
        get
        {
            uint users = 0;
            long now = Environment.TickCount64;
            for (int user = 0; user < 4; user++)
                if (now - Volatile.Read(ref _padSeenAt[user]) < PadFresh) users |= 1u << user;
            return users;
        }
    }

    /// <summary>
    /// The buttons of every pad read lately, and the right stick pushed
    /// furthest among them.
    /// </summary>
    internal static bool TryGetPad(out ushort buttons, out int rx, out int ry, out uint users)
    {
        buttons = 0; rx = ry = 0; users = 0;
        long now = Environment.TickCount64;
        for (int user = 0; user < 4; user++)
        {
            if (now - Volatile.Read(ref _padSeenAt[user]) >= PadFresh) continue;
            users |= 1u << user;
            buttons |= Volatile.Read(ref _padRaw[user]);
            int x = Volatile.Read(ref _padRx[user]), y = Volatile.Read(ref _padRy[user]);
            // The furthest stick is chosen by its larger axis: (3000, -9000) beats (8000, 0),
            // since 9000 > 8000. On a tie the lower user is kept.
            if (Math.Max(Math.Abs(x), Math.Abs(y)) > Math.Max(Math.Abs(rx), Math.Abs(ry))) { rx = x; ry = y; }
        }
        return users != 0;
    }

    static long _padUsedAt;
    static long _keysUsedAt;

    /// <summary>
    /// When a pad last did something: a button that came down, or a
    /// trigger or stick going past its dead zone.
    /// </summary>
    internal static long PadUsedAt => Volatile.Read(ref _padUsedAt);

    /// <summary>
    /// When a key on the keyboard last came down. Only the new bits count.
    /// </summary>
    internal static long KeysUsedAt => Volatile.Read(ref _keysUsedAt);

    /// <summary>
    /// Set while the mod reads the pad itself, so that its read is passed
    /// through and not taken for the game's.
    /// </summary>
    [ThreadStatic] internal static bool ModRead;

    /// <summary>
    /// Keys hidden from the game while they are held.
    /// </summary>
    static volatile int[]? _takenDiks;

    /// <summary>
    /// Sets the keys hidden from the game while they are held.
    /// </summary>
    internal static void TakeKeys(int[] diks) => _takenDiks = diks;

    /// <summary>XInput's button bits.</summary>
    internal const ushort PadUp = 0x0001, PadDown = 0x0002, PadLeft = 0x0004, PadRight = 0x0008,
        PadA = 0x1000, PadB = 0x2000;

    static IHook<XInputGetStateFn>? _xinputHook;
    static XInputGetStateFn? _xinputDetour;

    /// <summary>What the hooks need kept alive.</summary>
    static readonly List<object> _roots = new();

    static readonly Guid IID_IDirectInput8W = new("BF798031-483A-4DA2-AA99-5D64ED369700");
    static readonly Guid IID_IDirectInput8A = new("BF798030-483A-4DA2-AA99-5D64ED369700");
    static readonly Guid GUID_SysKeyboard = new("6F1D2B61-D5A0-11CF-BFC7-444553540000");

    [DllImport("dinput8.dll")]
    static extern int DirectInput8Create(nint hinst, uint version, in Guid riid, out nint ppvOut, nint punkOuter);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint LoadLibrary(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    static extern nint GetProcAddress(nint module, string name);

    /// <summary>A device's GetDeviceState hook.</summary>
    sealed class StateHook
    {
        public IHook<GetDeviceStateFn> Hook = null!;
        public GetDeviceStateFn Detour = null!;

        /// <summary>
        /// A keyboard read the device answered is filtered; one it did not
        /// answer while the clear holds and the stick feeds keys is
        /// answered with the stick's keys alone.
        /// </summary>
        internal unsafe int Read(nint self, uint size, nint data)
        {
            int result = Hook.OriginalFunction(self, size, data);
            // 256 bytes is a keyboard read. Reads of other sizes and failed reads pass through as
            // they are.
            if (result == 0 && size == 256 && data != 0)
                FilterKeyboard((byte*)data);
            else if (size == 256 && data != 0 && _blocking && StickFeed.On && !StickFeed.UsePad)
            {
                new Span<byte>((void*)data, 256).Clear();
                StickFeed.IntoKeys((byte*)data);
                result = 0;
            }
            return result;
        }
    }

    [Function(CallingConventions.Microsoft)]
    delegate int GetDeviceStateFn(nint self, uint cbData, nint lpvData);

    [Function(CallingConventions.Microsoft)]
    delegate uint XInputGetStateFn(uint userIndex, nint state);
}
