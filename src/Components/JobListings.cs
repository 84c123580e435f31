using p5r.accessibility.Native;
using System;
using System.Threading;

namespace p5r.accessibility.Components;

/// <summary>
/// Job listings (confirmed 2026-05-22). The board is a spread of real
/// cork notes with the cursor note depressed; it speaks that note -- job
/// name, prospective members (from the type's details note) and payment
/// -- plus its place in the listings.
/// 
/// The live list is in the task's work area: the state at +2, the job ids
/// as u16 from +4, the count at +24, the cursor as the sum of +28 and +32,
/// and the message context's slot at +48. Job names and details notes come
/// through the quest text bank the game itself uses, and the help text
/// through the context's message archive.
/// </summary>
internal sealed class JobListings
{
    private const string TaskName = "CMP_ARBEIT_BOOK";
    private const int StateInput = 4;
    private const int MaxJobs = 10;
    private const int JobStride = 48;
    private const int NameStride = 64;
    private const int ContextRegistryOffset = 0x02952E78;  // 64-byte slots, message context pointer at +0

    private static readonly nint JobTable = unchecked((nint)0x1428C4148);
    private static readonly nint NameTable = unchecked((nint)0x1428C41C8);

    internal JobListings()
    {
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.JobListings" }.Start();
    }

    private unsafe void Poll()
    {
        // One 64-byte read covers every field used: state at +2, ten u16 ids from +4, count at
        // +24, cursor parts at +28 and +32, slot at +48.
        byte* w = stackalloc byte[NameStride];
        nint lastWork = 0;
        int lastShown = -1;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                if (work == 0 || !Utils.TryReadRaw(work, w, NameStride))
                {
                    // Clearing lastWork makes the next board to open start with the "Job Listings"
                    // intro.
                    lastWork = 0;
                    lastShown = -1;
                    continue;
                }
                // Forgetting the spoken note lets the same note be spoken again once the board is
                // back in Input.
                if (*(ushort*)(w + 2) != StateInput) { lastShown = -1; continue; }   // not Input: in a transition
                int count = *(int*)(w + 24);
                // The cursor is the sum of two fields, e.g. 3 + 2 = 5, which is spoken as "6 of
                // count".
                int shown = *(int*)(w + 28) + *(int*)(w + 32);
                int slot = *(int*)(w + 48);
                // The unsigned compare also rejects a negative cursor, so the id read below stays
                // within the ten ids.
                if (count < 1 || count > MaxJobs || (uint)shown >= (uint)count) continue;
                if (work == lastWork && shown == lastShown) continue;
                var text = Describe(*(short*)(w + 4 + shown * 2), slot);
                if (text == null) continue;   // no message yet; re-read next tick, not marked spoken
                string announce = $"{text.Value.desc}, {shown + 1} of {count}.";
                string note = text.Value.help;
                string line = announce + (note != null ? " " + note : "");
                // The intro is added only to the first line spoken for a given work area.
                Speech.SayAsync(work != lastWork ? "Job Listings. What should I do? " + line : line);
                lastWork = work;
                lastShown = shown;
            }
            catch (Exception ex) { Utils.LogError("[Jobs] poll failed: " + ex.GetType().Name + ": " + ex.Message); Thread.Sleep(1000); }
        }
    }

    /// <summary>Job type name for an id, from the per-context JobRequest
    /// table -- the pick history already carries type ids.</summary>
    internal static string Name(short job)
    {
        // A slot of -1 always fails the slot check in HelpText, so only the name is looked up.
        var text = Describe(job, -1);
        return text == null ? null : text.Value.desc;
    }

    /// <summary>The job's name and the same card's details note -- the word
    /// affiliations plus what you are paid -- from the game's own text
    /// bank. null when the type is out of range, not the way the game lets
    /// it get; a null help is a job the details note does not describe.</summary>
    internal static unsafe (string desc, string help)? Describe(short job, int slot)
    {
        if (job < 0) return null;
        nint e = FtdTable.EntryAddress(JobTable, (uint)job, JobStride);
        short title = -1, details = -1;
        // The entry holds the title code at +8 and the details code at +10. A negative title means
        // there is no name to speak.
        if (e == 0 || !Utils.TryReadRaw(e + 8, &title, 2) || !Utils.TryReadRaw(e + MaxJobs, &details, 2) || title < 0) return null;
        string desc = FtdTable.Text(NameTable, (uint)title, NameStride);
        // Only a missing name gives null. A missing or unreadable details note still returns the
        // name, with a null help.
        return desc == null ? null : (desc, details < 0 ? null : HelpText(slot, details));
    }

    /// <summary>The note under the cursor, read straight out of the message
    /// context's own archive: a count at +24, then per message a pair of
    /// u32, the first zero and the second the record's distance from the
    /// pair.</summary>
    private static unsafe string HelpText(int slot, int index)
    {
        // There are 64 context slots. The -1 passed by Name falls out here.
        if ((uint)slot >= 64) return null;
        nint context = 0, archive = 0;
        uint count = 0;
        uint offset = 0, next = 0;
        // Slots are 64 bytes apart, e.g. slot 3 is at +0xC0. Anything under 0x10000 is not taken
        // as a pointer.
        if (!Utils.TryReadRaw(Utils.BaseAddress + ContextRegistryOffset + (nint)slot * NameStride, &context, 8) || context < 0x10000) return null;
        if (!Utils.TryReadRaw(context + 8, &archive, 8) || archive < 0x10000) return null;
        if (!Utils.TryReadRaw(archive + 24, &count, 4) || (uint)index >= count) return null;
        // Pairs start after a 32-byte header, e.g. index 0 is at +32 and index 2 at +48.
        nint pair = archive + (4 + index) * 8;
        if (!Utils.TryReadRaw(pair, &offset, 4) || !Utils.TryReadRaw(pair + 4, &next, 4) || offset != 0
            || next > 0x400000 || next == 0) return null;
        // The record starts 4 bytes past the pair plus its distance.
        return MessagePanel.ReadRecord(pair + (nint)next + 4, context);
    }
}
