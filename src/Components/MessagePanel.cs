using p5r.accessibility.Native;
using System;
using System.Text;
using System.Threading;

namespace p5r.accessibility.Components;

/// <summary>
/// Speaks a field message panel's text. A background thread scans the MSG_PNL_PROC tasks for a
/// panel in its opening or input state and speaks its message once; a confirmation adds its
/// cursor row (Yes / No) and re-speaks the row when the cursor moves.
/// </summary>
internal class MessagePanel
{
    private const string TaskName = "MSG_PNL_PROC";
    private const int ContextRegistryOffset = 0x2952E78;
    private const int OpeningState = 1;
    private const int InputState = 2;

    private readonly Thread _thread;
    // The frame and message last spoken, so a repeat of it stays silent.
    private (IntPtr Frame, int Message) _spoken;
    private readonly IntPtr[] _nodes = new IntPtr[16];
    private int _spokenCursor = -1;

    internal MessagePanel()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.MessagePanel" };
        _thread.Start();
    }

    /// Polls the panel tasks and speaks a visible panel's message, and a confirmation's cursor row
    /// when it moves.
    private unsafe void Poll()
    {
        byte* head = stackalloc byte[16];
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus())
                {
                    // Nothing is reset while unfocused, so a message already spoken stays silent
                    // when focus returns.
                    continue;
                }
                int count = TaskRegistry.FindNodes(TaskName, _nodes);
                var frame = IntPtr.Zero;
                // The loop stops at the first match, so head still holds that frame's 16 bytes
                // when it is decoded below.
                for (var i = 0; i < count && frame == IntPtr.Zero; i++)
                {
                    var work = TaskRegistry.WorkOf(_nodes[i]);
                    if (work != 0 && Utils.TryReadRaw(work, head, 16)
                        && head[3] is OpeningState or InputState)
                    {
                        frame = work;
                    }
                }
                // Forgetting the last message lets the same panel speak again when it reopens.
                if (frame == IntPtr.Zero)
                {
                    _spoken = default;
                    _spokenCursor = -1;
                    continue;
                }

                // The content is 16 bytes: cursor (+4), mode (+10), confirmation flag (+11), key (+12).
                int cursor = *(short*)(head + 4);
                // The signed mode is passed to ReadMessage as the slot; a byte of 0x80 or more
                // turns negative and is rejected there.
                int mode = (sbyte)head[10];
                bool confirmation = head[11] == 1;
                int key = *(short*)(head + 12);
                // A new frame or a new key speaks the whole message again.
                if (_spoken != (frame, key))
                {
                    string? text = ReadMessage(mode, key);
                    // _spoken is left unchanged, so an unreadable message is tried again on the
                    // next poll.
                    if (text == null)
                    {
                        continue;
                    }
                    _spoken = (frame, key);
                    // The cursor is stored with the message so the branch below stays silent until
                    // the cursor moves.
                    _spokenCursor = cursor;

                    if (confirmation)
                    {
                        text += " " + Answer(cursor);
                    }
                    Speech.SayAsync(text, true);
                }
                else if (confirmation && cursor != _spokenCursor)
                {
                    _spokenCursor = cursor;
                    Speech.SayAsync(Answer(cursor), true);
                }
            }
            catch (Exception ex)
            {
                Utils.LogError($"[MsgPanel] poll failed: {ex.GetType().Name}: {ex.Message}");
                // After a failure the next poll waits about a second instead of 40 ms.
                Thread.Sleep(1000);
            }
        }
    }

    /// The confirmation's cursor row (Yes 0, No 1).
    private static string Answer(int cursor) => cursor switch { 0 => "Yes", 1 => "No", _ => "" };

    /// A message window's record count: its BMD page's count at +24. -1 when the slot is dead.
    internal static unsafe int MessageCount(int slot)
    {
        // The unsigned cast also rejects negatives: -1 becomes 4294967295.
        if ((uint)slot >= 64)
        {
            return -1;
        }
        IntPtr registry = 0, page = 0;
        // Slots are 0x40 bytes apart: slot 3 reads base + 0x2952E78 + 0xC0. Pointers below 0x10000
        // count as dead.
        if (!Utils.TryReadRaw(Utils.BaseAddress + ContextRegistryOffset + slot * 0x40, &registry, 8)
            || registry < 0x10000
            || !Utils.TryReadRaw(registry + 8, &page, 8)
            || page < 0x10000)
        {
            return -1;
        }
        uint count = 0;
        return Utils.TryReadRaw(page + 0x18, &count, 4) ? (int)count : -1;
    }

    /// One record's text, or null when the slot is dead.
    internal static unsafe string? ReadMessage(int slot, int index)
    {
        if ((uint)slot >= 64 || index < 0)
        {
            return null;
        }
        IntPtr registry = 0, page = 0;
        if (!Utils.TryReadRaw(Utils.BaseAddress + ContextRegistryOffset + slot * 0x40, &registry, 8)
            || registry < 0x10000
            || !Utils.TryReadRaw(registry + 8, &page, 8)
            || page < 0x10000)
        {
            return null;
        }
        return ReadMessageAt(page, index, registry);
    }

    /// A BMD's record as text, or null when the BMD or the index is invalid.
    internal static unsafe string? ReadMessageAt(IntPtr bmd, int index, nint context = 0, Func<int, string?>? variables = null)
    {
        if (bmd < 0x10000 || index < 0)
        {
            return null;
        }
        uint count = 0;
        if (!Utils.TryReadRaw(bmd + 0x18, &count, 4) || (uint)index >= count)
        {
            return null;
        }
        // Record area: pair (id, offset) at +32; zero marks a null string.
        var pair = bmd + (index + 4) * 8;
        uint id = 0, offset = 0;
        if (!Utils.TryReadRaw(pair, &id, 4) || !Utils.TryReadRaw(pair + 4, &offset, 4))
        {
            return null;
        }
        if (id != 0 || offset == 0 || offset > 0x400000)
        {
            return null;
        }
        // The offset counts from the offset field itself (pair + 4), and is capped at 0x400000.
        return ReadRecord(pair + (nint)offset + 4, context, variables: variables);
    }

    /// <summary>
    /// A record's pages joined by spaces, or null when the record is invalid or has no text.
    /// </summary>
    internal static unsafe string? ReadRecord(nint record, nint context = 0, bool lineBreaksEndSentences = false, Func<int, string?>? variables = null)
    {
        if (record < 0x10000)
        {
            return null;
        }
        short pageCount = 0;
        // Only 1 to 16 pages are accepted.
        if (!Utils.TryReadRaw(record + 0x18, &pageCount, 2) || pageCount <= 0 || pageCount > 16)
        {
            return null;
        }
        var text = new StringBuilder();
        for (var p = 0; p < pageCount; p++)
        {
            // Page entries are 4 bytes from +0x1c, each offset counted from its own entry: page 2
            // sits at +0x24.
            var entry = record + 0x1c + p * 4;
            uint pageOffset = 0;
            if (!Utils.TryReadRaw(entry, &pageOffset, 4) || pageOffset == 0 || pageOffset > 0x400000)
            {
                // A bad or empty page is skipped without dropping the rest of the record.
                continue;
            }
            var part = DialogueReader.ReadText(entry + (nint)pageOffset, context, lineBreaksEndSentences, variables);
            if (part.Length == 0)
            {
                continue;
            }
            if (text.Length > 0)
            {
                text.Append(' ');
            }
            text.Append(part);
        }
        return text.Length > 0 ? text.ToString() : null;
    }
}
