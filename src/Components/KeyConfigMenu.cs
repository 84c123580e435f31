/*
 * Runs a background poll of the key config screen and speaks the row under the cursor: device and
 * category when they change, the action's name, its current binding, a lock note and its position
 * in the list. Each 40 ms tick reads the device, category, row window, scroll and row list from
 * the task's work area. A row must be seen on two polls in a row before it is spoken. Binding
 * picks a reader per device and turns the raw value into words through KeyName or PadButtons.
 * AllRows walks the static table on its own, apart from the live screen.
 */
using p5r.accessibility.Input;
using p5r.accessibility.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace p5r.accessibility.Components;

/// <summary>
/// Key config (confirmed 2026-05-21, second controller, Keyboard tab). The
/// task keeps everything the screen shows -- device tab, category tab, row
/// window and scroll, and a pointer to the category's rows with their
/// count after it. Rows are 16 bytes: action id, config-text label code at
/// +8, per-device unlock bytes from +12. Bindings are read per device out
/// of the same work area; device order keyboard, mouse, pad.
/// </summary>
internal class KeyConfigMenu
{
    /// <summary>
    /// When no node of this name exists, all spoken state is reset, so reopening the screen
    /// announces its first row again.
    /// </summary>
    private const string TaskName = "ConfigKeyConfigMenu";
    private const int DeviceOffset = 0x96E8;
    private const int CategoryOffset = 0x97B0;
    private const int RowWindowOffset = 0x9878;  // first visible row index
    private const int ScrollOffset = 0x9940;
    private const int RowListOffset = 0x9958;    // row list pointer, row count after it
    /// <summary>
    /// Each keyboard action owns a 64-byte block whose first 8 bytes point to a record holding the
    /// key code; action 3, for example, is read from work + 0x33A0 + 192.
    /// </summary>
    private const int KeyboardBindings = 0x33A0;  // 64 bytes per action
    /// <summary>
    /// Mouse and pad bindings are one u16 per action, at action * 2 past these bases.
    /// </summary>
    private const int MouseBindings = 0x53A0;
    private const int PadBindings = 0x32A0;
    private const int OkFlagOffset = 0x82;        // bit 0x80: the panel's own OK mode
    /// <summary>
    /// Kept in _spoken.row while the OK overlay shows, so "OK" is said once and the next real row
    /// never equals _spoken.
    /// </summary>
    private const int OkRow = -2;
    private const int MaxActions = 128;
    private const int RowStride = 16;

    /// <summary>
    /// Indexed by the device and category values read from the work area; a value outside either
    /// array skips the poll.
    /// </summary>
    private static readonly string[] Devices = ["Keyboard", "Mouse", "Gamepad"];
    private static readonly string[] Categories = ["Common", "Event, Movie", "Field, Dungeon", "Battle"];
    // The game's key config table: 16-byte rows of action, category and
    // config-text name code, zeroed past the last row.
    private static readonly nint RowTable = unchecked((nint)0x1418857C0);
    private static uint _lastUnmapped;

    /// <summary>
    /// Caps the table walk at 64 rows; the walk stops sooner at the first row whose category or
    /// action is out of range.
    /// </summary>
    private const int MaxTableRows = 0x40;

    /// <summary>All rows of the table grouped by category; categories
    /// without rows are left out.</summary>
    internal static unsafe List<(string category, List<(int action, string name)> rows)> AllRows()
    {
        // One empty group per category, in Categories order, so the row's category value indexes
        // the list directly.
        var groups = Categories.Select(c => (c, new List<(int, string)>())).ToList();
        int* w = stackalloc int[4];
        for (int i = 0; i < MaxTableRows; i++)
        {
            if (!Utils.TryReadRaw(RowTable + i * RowStride, w, RowStride)) break;
            int action = *w, cat = w[1];
            if ((uint)cat >= (uint)Categories.Length || (uint)action >= MaxActions) break;   // zeroed region past the last row
            string name = ConfigText.Name((uint)w[2]);
            // A row whose label text is null or empty is dropped, but the walk goes on to the next
            // row.
            if (name is { Length: > 0 }) groups[cat].Item2.Add((action, name));
        }
        return groups.Where(g => g.Item2.Count > 0).ToList();
    }

    private readonly Thread _thread;
    private nint _node;
    /// <summary>
    /// _candidate is the last tuple seen and _spoken the last one announced; -1 in every field
    /// means none.
    /// </summary>
    private (int device, int category, int row, int count) _candidate = (-1, -1, -1, -1);
    private (int device, int category, int row, int count) _spoken = (-1, -1, -1, -1);
    /// <summary>
    /// Lets a rebinding on the row already spoken be announced alone, without repeating the whole
    /// line.
    /// </summary>
    private string _spokenBinding = "";

    internal KeyConfigMenu()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.KeyConfigMenu" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        byte* row = stackalloc byte[RowStride];
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint node = TaskRegistry.FindNode(TaskName);
                if (node == 0)
                {
                    _node = 0;
                    _candidate = _spoken = (-1, -1, -1, -1);
                    continue;
                }
                // A different node means the screen was opened anew, so state is cleared and the
                // device and category are spoken again.
                if (node != _node)
                {
                    _node = node;
                    _candidate = _spoken = (-1, -1, -1, -1);
                }
                nint work = TaskRegistry.WorkOf(node);
                if (work == 0) continue;
                short device = 0, category = 0, rowWin = 0, scroll = 0;
                nint rowList = 0;
                long rowCount = 0;
                // All six reads must succeed; any failure skips the tick rather than speaking a
                // mix of old and new values.
                if (!Utils.TryReadRaw(work + DeviceOffset, &device, 2)
                    || !Utils.TryReadRaw(work + CategoryOffset, &category, 2)
                    || !Utils.TryReadRaw(work + RowWindowOffset, &rowWin, 2)
                    || !Utils.TryReadRaw(work + ScrollOffset, &scroll, 2)
                    || !Utils.TryReadRaw(work + RowListOffset, &rowList, 8)
                    || !Utils.TryReadRaw(work + RowListOffset + 8, &rowCount, 8)) continue;
                byte ok = 0;   // confirming prints an OK row over the grid
                // Device and category stay in _spoken so leaving OK does not repeat them; clearing
                // _candidate makes the next row wait one more poll.
                if (Utils.TryReadRaw(work + OkFlagOffset, &ok, 1) && (ok & 0x80) != 0)
                {
                    if (_spoken.row != OkRow)
                    {
                        _spoken = (_spoken.device, _spoken.category, OkRow, _spoken.count);
                        _candidate = (-1, -1, -1, -1);
                        Speech.SayAsync("OK");
                    }
                    continue;
                }
                // Absolute row index: first visible row plus scroll, e.g. row window 5 and scroll
                // 2 give row 7, spoken as "8 of" the count.
                int rel = rowWin + scroll;
                if ((uint)device >= (uint)Devices.Length || (uint)category >= (uint)Categories.Length) continue;   // prompt phase zeroes both
                // Row count must lie between 1 and 200, the row must fall inside it, and the list
                // pointer must be at least 0x10000.
                if (rowWin < 0 || scroll < 0 || rowCount <= 0 || rowCount > 200
                    || rel >= rowCount || rowList < 0x10000) continue;
                var cand = ((int)device, (int)category, rel, (int)rowCount);
                if (cand != _candidate) { _candidate = cand; continue; }   // one poll of dwell before reporting
                if (!Utils.TryReadRaw(rowList + rel * RowStride, row, RowStride)) continue;
                int action = *(int*)row;
                uint code = *(uint*)(row + 8);          // the row's label code
                // Lock bytes sit at +12, +13 and +14 for the three devices; zero appends ",
                // locked".
                bool unlocked = row[12 + device] != 0;  // per-device lock bytes
                string actionName = ConfigText.Name(code);
                if (actionName == null) continue;   // the label is many polls away; retried, not marked
                string binding = Binding(work, device, action);
                // Same row as last spoken: only a changed, non-empty binding is said, such as a
                // key just assigned.
                if (cand == _spoken)
                {
                    if (binding != _spokenBinding && binding is { Length: > 0 })
                    {
                        _spokenBinding = binding;
                        Speech.SayAsync(binding);
                    }
                    continue;
                }
                var sb = new StringBuilder();
                // Moving within one list speaks just the name, binding, lock note and position.
                if (device != _spoken.device) sb.Append(Devices[device]).Append(". ");
                if (device != _spoken.device || category != _spoken.category) sb.Append(Categories[category]).Append(". ");
                sb.Append(actionName);
                if (binding.Length > 0) sb.Append(", ").Append(binding);
                if (!unlocked) sb.Append(", locked");
                sb.Append($", {rel + 1} of {rowCount}");
                _spoken = cand;
                _spokenBinding = binding;
                Speech.SayAsync(sb.ToString());
            }
            catch (Exception ex) { Utils.LogError("[KeyConfig] poll failed: " + ex.GetType().Name + ": " + ex.Message); Thread.Sleep(1000); }
        }
    }

    /// <summary>
    /// Reads the binding of action from work area p; any device other than keyboard and mouse is
    /// read as pad.
    /// </summary>
    private static unsafe string Binding(nint p, int device, int action)
    {
        if ((uint)action >= MaxActions) return "";
        if (device == (int)InputDevice.Keyboard)
        {
            nint slot = 0;
            uint code = 0;
            if (!Utils.TryReadRaw(p + KeyboardBindings + action * 64, &slot, 8) || slot < 0x10000) return "";
            if (!Utils.TryReadRaw(slot, &code, 4)) return "";
            return KeyName(code);
        }
        if (device == (int)InputDevice.Mouse)
        {
            // Actions 0 and 1 have fixed mouse buttons 2 and 1 here, with no read; other actions
            // read a u16, and zero or below gives "".
            short button = (short)(action == 1 ? 2 : action == 0 ? 1 : 0);
            if (action > 1 && !Utils.TryReadRaw(p + MouseBindings + action * 2, &button, 2)) return "";
            return button > 0 ? $"mouse button {button}" : "";
        }
        ushort mask = 0;
        if (!Utils.TryReadRaw(p + PadBindings + action * 2, &mask, 2)) return "";
        return PadButtons(mask, action);
    }

    /// <summary>A config-record pad mask as spoken words; zero is the stick
    /// actions, which read it as stick direction separately.</summary>
    internal static string PadButtons(ushort mask, int action)
    {
        // A zero mask carries no button; only the listed stick actions get a name, any other gives
        // "".
        if (mask == 0)
        {
            // Stick actions read themselves as stick direction and
            // carry no button.
            switch (action)
            {
                case 4 or 5 or 6 or 7 or 8 or 44 or 85 or 86: return "left stick";
                case 27 or 28 or 29 or 30 or 31 or 45 or 83 or 84: return "right stick";
                default: return "";
            }
        }
        // Exactly the four D-pad bits and nothing else reads as "D-pad" instead of four
        // directions.
        if ((mask & 0xF0) == 0xF0 && (mask & ~0xF0) == 0) return "D-pad";
        var parts = new List<string>(2);
        // Adds a name for each set bit in the fixed order below; several are joined with " plus ",
        // e.g. 0x4400 gives "A plus LB" before PadWords.Say.
        void W(int bit, string name) { if ((mask & bit) != 0) parts.Add(name); }
        W(0x4000, "A"); W(0x2000, "B"); W(0x8000, "X"); W(0x1000, "Y");
        W(0x0400, "LB"); W(0x0800, "RB"); W(0x0100, "LT"); W(0x0200, "RT");
        W(0x0010, "D-pad up"); W(0x0040, "D-pad down"); W(0x0080, "D-pad left"); W(0x0020, "D-pad right");
        W(0x0002, "left stick click"); W(0x0004, "right stick click");
        W(0x0008, "Menu button"); W(0x0001, "View button");
        return PadWords.Say(string.Join(" plus ", parts));
    }

    /// <summary>A USB HID usage as its key's spoken name: letters, digits,
    /// enter and the function keys.</summary>
    internal static string KeyName(uint code)
    {
        // Only the low 16 bits count as the HID usage, e.g. 4 gives "A", 30 gives "1", 58 gives
        // "F1".
        uint hid = code & 0xFFFF;
        if (hid == 0) return "";
        if (hid >= 4 && hid <= 29) return ((char)('A' + (hid - 4))).ToString();
        // Usages 30 to 38 are digits 1 to 9; 0 is usage 39, handled in the switch.
        if (hid >= 30 && hid <= 38) return ((char)('1' + (hid - 30))).ToString();
        if (hid >= 58 && hid <= 69) return $"F{hid - 58 + 1}";
        // Usages 89 to 97 are Numpad 1 to 9; Numpad 0 is 98, in the switch.
        if (hid >= 89 && hid <= 97) return $"Numpad {hid - 89 + 1}";
        string name = hid switch
        {
            39 => "0",
            40 => "Enter",
            41 => "Escape",
            42 => "Backspace",
            43 => "Tab",
            44 => "Space",
            45 => "Minus",
            46 => "Equals",
            47 => "Left Bracket",
            48 => "Right Bracket",
            49 => "Backslash",
            51 => "Semicolon",
            52 => "Apostrophe",
            53 => "Grave",
            54 => "Comma",
            55 => "Period",
            56 => "Slash",
            57 => "Caps Lock",
            70 => "Print Screen",
            71 => "Scroll Lock",
            72 => "Pause",
            73 => "Insert",
            74 => "Home",
            75 => "Page Up",
            76 => "Delete",
            77 => "End",
            78 => "Page Down",
            79 => "Right Arrow",
            80 => "Left Arrow",
            81 => "Down Arrow",
            82 => "Up Arrow",
            83 => "Num Lock",
            84 => "Numpad Divide",
            85 => "Numpad Multiply",
            86 => "Numpad Minus",
            87 => "Numpad Plus",
            88 => "Numpad Enter",
            98 => "Numpad 0",
            99 => "Numpad Period",
            0xE0 => "Left Control",
            0xE1 => "Left Shift",
            0xE2 => "Alt",
            0xE3 => "Left Windows",
            0xE4 => "Right Control",
            0xE5 => "Right Shift",
            0xE6 => "Right Alt",
            0xE7 => "Right Windows",
            0xF0 => "Ctrl",
            0xF1 => "Shift",
            _ => null,
        };
        if (name != null) return name;
        // A code is logged only when it differs from the last unmapped one, so resting on one row
        // does not flood the log.
        if (code != _lastUnmapped)
        {
            _lastUnmapped = code;
            Utils.LogDebug($"[KeyConfig] unmapped key code 0x{code:X}");
        }
        return "unknown key";
    }
}
