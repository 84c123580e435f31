/*
 * Polls the friend selection task and speaks the highlighted name with its place in the list.
 * Every 40 ms it copies the first 48 bytes of the task's work block and acts only in the input
 * state. The name is looked up through a row index table and the block and stride fields, and it
 * is spoken only when the selection or the work block changes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

internal sealed class FriendSelect
{
    private const string TaskName = "CMP_FRIEND_SELECT_PROC";
    private const int Function = 0xC81780, StateInput = 3, MaxRows = 10;

    internal FriendSelect()
    {
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.FriendSelect" }.Start();
    }

    private unsafe void Poll()
    {
        byte* raw = stackalloc byte[48];
        nint task = 0;
        int read = -1;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint node = TaskRegistry.FindNode(TaskName, Function);
                nint work = TaskRegistry.WorkOf(node);
                if (work == 0 || !Utils.TryReadRaw(work, raw, 48))
                {
                    task = 0; read = -1; continue;
                }

                ushort state = *(ushort*)(raw + 2);
                // Setting read to -1 when the input state is left makes the list be spoken in full
                // again on return.
                if (state != StateInput) { read = -1; continue; }

                int count = *(short*)(raw + 32);
                // The highlighted row is the sum of the two shorts at offsets 34 and 36.
                int selected = *(short*)(raw + 34) + *(short*)(raw + 36);
                // A list is new when the work block differs from the one last spoken for, or when
                // the input state was left in between.
                bool firstRead = work != task || read < 0;
                if (count == 0)
                {
                    if (firstRead)
                        Speech.SayAsync("What should I do? Nobody to invite.", true);
                    task = work; read = 0; continue;
                }
                // The unsigned cast also rejects a negative selection. A selection heard before is
                // skipped, so each move is spoken once.
                if (count < 0 || count > MaxRows || (uint)selected >= (uint)count || (!firstRead && selected == read))
                    continue;

                int index = *(short*)(raw + 12 + selected * 2);
                int block = *(int*)(raw + 40), stride = *(int*)(raw + 44);
                string name = GenericSelect.EntryText(block, stride, index) ?? "A friend";
                // A selection of 2 in a list of 5 is spoken as "3 of 5."
                string line = $"{name}, {selected + 1} of {count}.";
                Speech.SayAsync(firstRead ? "What should I do? " + line : line, true);
                task = work; read = selected;
            }
            catch (Exception exception)
            {
                Utils.LogError($"[Friends] poll failed: {exception.GetType().Name}: {exception.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
