using p5r.accessibility.Components;
using p5r.accessibility.Input;

namespace p5r.accessibility.Native;

/// <summary>What the player presses, from the game's own per-action bindings in fixed memory.</summary>
internal static class KeyBindings
{
    private const int Bindings = 0x1A0;     // instance->contextSettings.bindings.Input, an e::Bind[96]
    private const int KeyLists = 0x118;     // within Bind: the e::InputHid key list
    private const int ListStride = 0x40, MaxActions = 96;
    internal const int Confirm = 0, Cancel = 1;
    private const int PadMasks = 0x18;      // within Bind: uint16 pad-button masks, one per action
    private const int DeviceOffset = 0x20;  // within the Input manager: the open device's kind
    private const int PadDevice = 3, KeyboardDevice = 4;
    internal const int MoveForward = 5, MoveBack = 6, MoveLeft = 7, MoveRight = 8;

    private static readonly nint InputManager = unchecked((nint)0x142959770); // Void::Input::InputManager

    private static volatile int _device = KeyboardDevice; // last classification that read cleanly

    /// <summary>Whether the pad is the device in use: the input hook's own stamps count first, else the
    /// device kind the game reports, else the last kind that read cleanly.</summary>
    internal static unsafe bool PadInUse
    {
        get
        {
            long padAt = InputBlock.PadUsedAt, keysAt = InputBlock.KeysUsedAt;
            // Once either hook stamp is nonzero, game memory is not read. Equal stamps count as
            // the keyboard.
            if (padAt != 0 || keysAt != 0) return padAt > keysAt;
            nint input = 0; int device = 0;
            // A pointer below 0x10000 is treated as unset and never dereferenced.
            bool ok = Utils.TryReadRaw(InputManager, &input, 8) && input >= 0x10000
                && Utils.TryReadRaw(input + DeviceOffset, &device, 4);
            // An unknown device kind leaves _device as it was, so a transient value can't flip the
            // answer.
            if (ok) ok = device is PadDevice or KeyboardDevice; // only a known kind counts
            if (ok) _device = device;
            return _device == PadDevice;              // otherwise the last good answer —
                                                      // the keyboard at startup.
        }
    }

    /// <summary>Every key bound to the action ("Ctrl+V or Tab"), or null when the game holds none.</summary>
    internal static string? Keys(int action) => PadInUse ? Buttons(action) : KeyboardKeys(action);

    /// <summary>Every pad button bound to the action, the menus' own glyph spellings.</summary>
    internal static unsafe string? Buttons(int action)
    {
        // The unsigned compare rejects negative actions and actions from 96 up in one test.
        if ((uint)action >= MaxActions) return null;
        nint input = 0; ushort mask = 0;
        bool ok = Utils.TryReadRaw(InputManager, &input, 8) && input >= 0x10000
            && Utils.TryReadRaw(input + Bindings + PadMasks + action * 2, &mask, 2);
        var glyphs = ok ? KeyConfigMenu.PadButtons(mask, action) : "";
        return glyphs.Length > 0 ? glyphs : null;
    }

    /// <summary>Every keyboard key bound to the action, the names the key config presents ("Ctrl+V or Tab").
    /// Null when none is bound or the bindings can't be read.</summary>
    internal static unsafe string? KeyboardKeys(int action)
    {
        if ((uint)action >= MaxActions) return null;
        nint input = 0, list = 0; long count = 0;
        bool ok = Utils.TryReadRaw(InputManager, &input, 8) && input >= 0x10000;
        // The slot is computed even after a failed read, but the short-circuit below only
        // dereferences it when ok holds. Action 1's list is at +0x1A0 + 0x118 + 0x40.
        nint slot = input + Bindings + KeyLists + action * ListStride;
        ok = ok && Utils.TryReadRaw(slot, &list, 8) && list >= 0x10000
            && Utils.TryReadRaw(slot + 8, &count, 8);
        // More than 6 entries is read as a bad list, not as bindings.
        if (!ok || count is <= 0 or > 6) return null;          // none bound, or the list is implausible
        var keys = new List<string>((int)count);
        for (int i = 0; i < count; i++)
        {
            uint key = 0;
            // The top 16 bits hold the kind, the low 16 bits the code. Entries of other kinds are
            // skipped.
            if (Utils.TryReadRaw(list + i * 4, &key, 4) && key >> 16 == 2) // kind 2: a keyboard key
            {
                var name = KeyConfigMenu.KeyName(key);
                // Names beginning "unknown" are left out, so an unnamed code never reaches the
                // joined text.
                if (name.Length > 0 && !name.StartsWith("unknown")) keys.Add(name);
            }
        }
        return keys.Count > 0 ? string.Join(" or ", keys) : null;
    }

    /// <summary>The action's own keys; failing those, the keys of the actions its glyph is built from,
    /// comma-joined. Null when none are bound.</summary>
    internal static string? GlyphKeys(int action)
    {
        if (Keys(action) is string keys) return keys;
        // Keys is evaluated afresh for each part, so each part follows the device in use at that
        // moment.
        var parts = ButtonGlyphs.PartsOf(action).Select(Keys).Where(k => k != null).ToList();
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    /// <summary>The DirectInput codes of the keyboard keys bound to movement; W, S, A, D when none read.</summary>
    internal static int[] MoveDiks()
    {
        // Distinct drops a key shared by two movement actions. A code with no DirectInput match (0
        // or below) is dropped.
        int[] diks = [.. new[] { MoveForward, MoveBack, MoveLeft, MoveRight }
            .SelectMany(Usages).Select(u => StickFeed.DikOfHid(u)).Where(d => d > 0).Distinct()];
        // These are the DirectInput codes of W, S, A and D.
        return diks.Length > 0 ? diks : [0x11, 0x1F, 0x1E, 0x20];
    }

    /// <summary>The keyboard-kind HID codes bound to the action, bare usage codes — no pad device: a held pad
    /// button must never read as the keyboard's own hand.</summary>
    internal static unsafe ushort[] Usages(int action)
    {
        if ((uint)action >= MaxActions) return [];
        nint input = 0, list = 0; long count = 0;
        bool ok = Utils.TryReadRaw(InputManager, &input, 8) && input >= 0x10000;
        nint slot = input + Bindings + KeyLists + action * ListStride;
        ok = ok && Utils.TryReadRaw(slot, &list, 8) && list >= 0x10000
            && Utils.TryReadRaw(slot + 8, &count, 8);
        if (!ok || count is <= 0 or > 6) return [];
        var keys = new List<ushort>((int)count);
        for (int i = 0; i < count; i++)
        {
            uint key = 0;
            // The ushort cast keeps the low 16 bits, the bare usage code without its kind.
            if (Utils.TryReadRaw(list + i * 4, &key, 4) && key >> 16 == 2)
                keys.Add((ushort)key);
        }
        return [.. keys];
    }
}
