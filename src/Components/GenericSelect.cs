/*
 * Announces generic choice prompts and shows them in a panel. A background thread polls every 40
 * ms for the select task and copies 64 bytes of its work area. While the prompt takes input, it
 * reads the cursor index, a context slot and a message number from that copy. Options follows the
 * slot to a context and then to a message table, finds the message's record, and reads each
 * option's text, help record and greyed state, skipping rows that the hidden mask marks. Withdraw
 * clears the panel through the static offered flag, so Clear runs only after a Set. EntryText
 * follows the same path to read one option's trimmed text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Generic choice prompts. The task owns the whole situation, the prompt, every option and where the cursor
/// sits, and the options are read from the message the prompt is showing.
/// </summary>
internal class GenericSelect
{
    private const string TaskName = "SEL_GENELIC_PROC";
    private const int SelectFunction = 0x15F66F0;
    /// <summary>
    /// The short at offset 4 of the task's work area must equal this value before anything is read
    /// or spoken.
    /// </summary>
    private const int StateInput = 4;
    /// <summary>
    /// Base of a table of 64-byte entries, one per slot, that is added to Utils.BaseAddress; each
    /// entry begins with a context pointer.
    /// </summary>
    private const int ContextRegistryOffset = 0x2952E78;
    private readonly Thread _thread;

    internal GenericSelect()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.GenericSelect" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        var body = stackalloc byte[64];
        // last and lastTask hold the cursor index and task that were last spoken; resetting them
        // to -1 and 0 makes the next prompt speak in full.
        var last = -1;
        var lastTask = nint.Zero;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                var task = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, SelectFunction));
                if (task == 0 || !Utils.TryReadRaw(task, body, 64))
                {
                    // A missing task or a failed read resets the tracking and takes the panel
                    // down.
                    last = -1; lastTask = 0; Withdraw();
                    continue;
                }
                if (*(short*)(body + 4) != StateInput)
                {
                    last = -1; lastTask = 0; Withdraw();
                    continue;
                }

                var index = *(int*)(body + 24);
                var slot = *(int*)(body + 32);
                var message = *(int*)(body + 36);
                // A new task sets call, which adds the question prefix and forces speech even when
                // the index matches last.
                var call = task != lastTask;
                if (!call && index == last) continue;
                var options = Options(slot, message);
                // The index is used as a position in the list after hidden rows are removed; a
                // failed read leaves last unchanged, so the next pass retries.
                if (options == null || index < 0 || index >= options.Count) continue;
                lastTask = task; last = index;

                var option = options[index];
                // For example, a disabled "Yes" at index 1 of 3 reads "Yes, unavailable, 2 of 3."
                var line = $"{option.Row}{(option.Disabled ? ", unavailable" : "")}, {index + 1} of {options.Count}.";
                if (option.Help != null) line += " " + option.Help;
                if (call) line = "What should I do? " + line;
                Speech.SayAsync(line, true);
                var prompt = new List<PanelCursor.Row> { VelvetData.Row(option.Row, option.Disabled ? "unavailable" : null, $"{index + 1} of {options.Count}") };
                if (option.Help != null) prompt.Add(VelvetData.Row(option.Help));
                // The key changes with every cursor index.
                MenuPanel.Set(PanelOwner, $"genericselect|{index}", prompt);
                offered = true;
            }
            catch (Exception ex)
            {
                // After a failure the panel is withdrawn and the loop waits a second before it
                // retries.
                Withdraw();
                Utils.LogError($"[GenSel] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>Take the prompt down once the question is gone; nothing else ever stands its panel down.</summary>
    private static void Withdraw()
    {
        if (!offered) return;
        MenuPanel.Clear(PanelOwner);
        offered = false;
    }

    /// <summary>
    /// This flag is static, so it is shared by every instance and shared between Poll and Withdraw.
    /// </summary>
    private static bool offered;

    /// <summary>
    /// Everything on offer: the label, any help line, and whether the row is unavailable. Hidden rows are skipped.
    /// </summary>
    private static unsafe List<(string Row, string? Help, bool Disabled)>? Options(int slot, int message)
    {
        // The uint cast rejects negative slots as well, so slot must be between 0 and 63; slot 3,
        // for example, reads the registry at offset plus 192.
        if ((uint)slot >= 64 || message < 0) return null;
        var registry = Utils.BaseAddress + ContextRegistryOffset + (nint)slot * 64;
        // Pointers below 0x10000 are treated as unset.
        if (!Utils.TryReadRaw(registry, out nint context) || context < 0x10000) return null;
        if (!Utils.TryReadRaw(context + 8, out nint bmd) || bmd < 0x10000) return null;
        // The message count sits at bmd+0x18, and it also bounds help indexes later.
        if (!Utils.TryReadRaw(bmd + 0x18, out uint count) || (uint)message >= count) return null;
        // Bit i of each 64-bit mask applies to option i, which is why total is capped at 64.
        if (!Utils.TryReadRaw(HiddenMask, out ulong hidden) || !Utils.TryReadRaw(DisabledMask, out ulong disabled)) return null;

        var page = Record(bmd, message, out uint kind);
        // An option list needs a record of kind 1; help records must be of kind 0.
        if (page == 0 || kind != 1) return null;
        if (!Utils.TryReadRaw(page + 26, out ushort total) || total == 0 || total > 64) return null;

        var result = new List<(string, string?, bool)>();
        for (int i = 0; i < total; i++)
        {
            if (((hidden >> i) & 1) != 0) continue;
            // The offset table starts at page+32 with 4 bytes per option, and each offset is
            // relative to its own slot. For example, option 2 sits at page+40 and its text at
            // page+40+offset.
            var item = page + 32 + (nint)i * 4;
            // One bad offset drops the whole list, so the poll says nothing rather than skipping a
            // row.
            if (!Utils.TryReadRaw(item, out uint offset) || offset == 0 || offset > 0x100000) return null;
            var text = item + (nint)offset;
            var row = DialogueReader.ReadText(text, context)!;
            Scan(text, out int help, out bool greyed);
            uint helpKind = 0;
            // A help index is used only if it is below the message count.
            var helpRecord = help >= 0 && (uint)help < count ? Record(bmd, help, out helpKind) : 0;
            // A row counts as unavailable if its text is greyed or its bit is set in the disabled
            // mask.
            result.Add((row, helpRecord != 0 && helpKind == 0 ? MessagePanel.ReadRecord(helpRecord) : null,
                        greyed || ((disabled >> i) & 1) != 0));
        }
        return result;
    }

    /// <summary>The text of one option, trimmed; null when there is none.</summary>
    internal static string? EntryText(int slot, int message, int entry)
    {
        // Unlike Options, this reads no masks, so entry is a raw index that counts hidden rows
        // too.
        if ((uint)slot >= 64 || message < 0 || entry < 0) return null;
        var registry = Utils.BaseAddress + ContextRegistryOffset + (nint)slot * 64;
        if (!Utils.TryReadRaw(registry, out nint context) || context < 0x10000) return null;
        if (!Utils.TryReadRaw(context + 8, out nint bmd) || bmd < 0x10000) return null;
        if (!Utils.TryReadRaw(bmd + 0x18, out uint count) || (uint)message >= count) return null;

        var page = Record(bmd, message, out uint kind);
        if (page == 0) return null;
        if (kind != 1) return null;
        if (!Utils.TryReadRaw(page + 26, out ushort total) || entry >= total || total > 64) return null;
        var item = page + 32 + (nint)entry * 4;
        if (!Utils.TryReadRaw(item, out uint offset) || offset == 0 || offset > 0x100000) return null;
        var text = DialogueReader.ReadText(item + (nint)offset, context)!.Trim();
        // Text that is empty after trimming gives null.
        return text.Length > 0 ? text : null;
    }

    private static unsafe nint Record(nint bmd, int index, out uint kind)
    {
        // Records are 8 bytes each and start at bmd+32: a kind word, then an offset measured from
        // the offset field itself. Index 2, for example, is at bmd+48, and its data is at
        // bmd+52+rel.
        var entry = bmd + (index + 4) * 8;
        kind = 0;
        // On a failed read, or an offset of zero or above 0x400000, the method returns 0 and kind
        // stays 0.
        if (!Utils.TryReadRaw(entry, out uint recordKind) || !Utils.TryReadRaw(entry + 4, out uint rel) || rel == 0 || rel > 0x400000)
            return 0;
        kind = recordKind;
        return entry + (nint)rel + 4;
    }

    /// <summary>The two things the renderer pulls out of a composed message: its help button and whether it is greyed.</summary>
    private static unsafe void Scan(nint page, out int help, out bool grey)
    {
        help = -1;
        grey = false;
        var buffer = stackalloc byte[128];
        // Only the first 128 bytes are scanned, and the scan stops at a zero byte.
        if (!Utils.TryReadRaw(page, buffer, 128)) return;
        int i = 0;
        while (i < 128 && buffer[i] != 0)
        {
            if (buffer[i] >= 0xF0 && i + 1 < 128)
            {
                // A control's size is its low nibble in half-words, minimum two.
                int size = Math.Max(2, 2 * (buffer[i] & 0xF));
                // The help index is stored plus one in two bytes; bytes 0x03 and 0x01 give 2 | (0
                // << 8) = 2.
                if (buffer[i + 1] == 0x9A && size >= 6 && i + 5 < 128)
                    help = (buffer[i + 4] - 1) | ((buffer[i + 5] - 1) << 8);
                // The grey flag needs control byte 1 followed by 0x1F in the third byte.
                if (buffer[i + 1] == 1 && size >= 4 && i + 2 < 128 && buffer[i + 2] == 0x1F)
                    grey = true;
                i += size;
            }
            else i += buffer[i] >= 0x80 ? 2 : 1;
        }
    }

    /// <summary>
    /// These are absolute addresses, not offsets from Utils.BaseAddress.
    /// </summary>
    private static readonly nint HiddenMask = unchecked((nint)0x14293D040L);
    private static readonly nint DisabledMask = unchecked((nint)0x14293D048L);
    /// <summary>
    /// The identity of this object keys this component's panel in MenuPanel.
    /// </summary>
    private static readonly object PanelOwner = new();
}
