/*
 * A background thread polls the field check prompt every 60 ms. It pauses while the game is
 * unfocused or in battle. It reads the prompt's kind and name id from the task's work block. On
 * each change it publishes the pair through Current and the resolved name through CurrentName for
 * other threads, then speaks the verb and name. The ambush kind also plays a sound. NameOf looks
 * up a name in three steps: a table pointer at a fixed offset from the module base chosen by kind,
 * then an offset array indexed by the id's low word, then the text that the offset points to.
 */
using p5r.accessibility.Audio;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;
using System;
using System.Threading;
using static p5r.accessibility.Utils;

namespace p5r.accessibility.Components;

/// <summary>
/// Reads the field check prompt: a verb for the kind of action (examine, talk, go to, enter and so on)
/// plus the target's name. Names come from per-kind tables, indexed by the low word of the id.
/// The ambush kind also plays a sound.
/// </summary>
internal class CheckPrompt
{
    /// <summary>
    /// The kind is in the high 32 bits and the id in the low 32 bits, so readers get both from one
    /// volatile read. Kind 5 with id 0x12 is stored as 0x0000000500000012.
    /// </summary>
    private static long _current;
    internal static (int Kind, int Id) Current
    {
        get
        {
            long packed = Volatile.Read(ref _current);
            return ((int)(packed >> 32), (int)packed);
        }
    }
    private const string TaskName = "check draw";
    private const int OffKind = 0x0C, OffNameId = 0x10;
    internal const int TalkKind = 5;
    private const int CheckNames = 0x2900950, DungeonCheckNames = 0x2900A08;
    private const int PlaceNames = 0x29008D0, NpcNames = 0x2900948, ActionNames = 0x2900938, Kind8Names = 0x29009F0;
    private const int AmbushKind = 12;
    private const int AttackKind = 10;

    internal static readonly OneShot AmbushSound = OneShot.Load("ambushPrompt.wav", 0.5f, ModSound.AmbushPrompt);

    private readonly Thread _thread;
    /// <summary>
    /// Starts at (0, 0), which is the value for no prompt, so an empty first poll stays silent.
    /// </summary>
    private (int, int) _last;
    internal static string CurrentName { get; private set; } = "";
    internal CheckPrompt()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.CheckPrompt" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        while (true)
        {
            Thread.Sleep(60);
            try
            {
                if (!GameHasFocus() || BattleState.InBattle)
                {
                    continue;
                }

                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                int kind = 0, nameId = 0;
                if (work == 0
                    || !TryReadRaw(work + OffKind, &kind, 4)
                    || !TryReadRaw(work + OffNameId, &nameId, 4))
                {
                    // A missing task or a failed read is treated as no prompt.
                    kind = nameId = 0;
                }

                if ((kind, nameId) == _last)
                {
                    continue;
                }
                _last = (kind, nameId);
                // The uint cast stops a negative id from sign-extending over the kind bits.
                Volatile.Write(ref _current, (long)kind << 32 | (uint)nameId);

                if (kind == 0)
                {
                    // When the prompt closes, the published name is cleared and nothing is spoken.
                    CurrentName = "";
                    continue;
                }

                string name = nameId > 0 ? NameOf(kind, nameId) : "";
                CurrentName = name;
                string verb = VerbFor(kind);
                // A kind with neither a name nor a verb still gets a word.
                if (name == "" && verb == "")
                {
                    LogDebug($"[Check] kind {kind} id {nameId}: nameless, kind not seen before");
                    verb = "Check";
                }

                // Used only in the log line.
                bool known = kind is (>= 1 and <= 7) or (>= 9 and <= 14);
                if (kind == AmbushKind)
                {
                    AmbushSound?.Play();
                }
                LogDebug($"[Check] kind {kind} id {nameId} = '{name}'{(known ? "" : " (kind not seen before: no verb)")}");

                // Speaks "verb, name" when both exist, otherwise whichever one is present.
                Speech.SayEventAsync(name == "" ? verb : verb == "" ? name : verb + ", " + name);
            }
            catch (Exception ex)
            {
                LogError("[Check] " + ex.GetType().Name + ": " + ex.Message);
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// Kinds without their own table use the dungeon name table when the current field is in the
    /// Metaverse, and the general check names otherwise.
    /// </summary>
    private static int TableFor(int kind) => kind switch
    {
        8 => Kind8Names,
        2 or 3 or 4 => ActionNames,
        TalkKind or 7 or 13 or 14 => NpcNames,
        6 => PlaceNames,
        _ when Field.TryGetCurrent(out int place, out _, out _) && Field.IsMetaverse(place) => DungeonCheckNames,
        _ => CheckNames,
    };

    /// <summary>
    /// Kinds 2 to 4 have no verb, so only their name is spoken. Kinds 5, 13 and 14 all say "Talk".
    /// </summary>
    private static string VerbFor(int kind) => kind switch
    {
        1 => "Examine",
        TalkKind => "Talk",
        6 => "Go to",
        7 => "Listen",
        11 => "Enter",
        13 or 14 => "Talk",
        2 or 3 or 4 => "",
        AmbushKind => "Ambush",
        AttackKind => "Attack",
        9 => "Steal",
        _ => ""
    };

    /// <summary>The name at index id of the kind's table, or "" when the kind has no table.</summary>
    internal static unsafe string NameOf(int kind, int id)
    {
        nint block = 0;
        // The kind's table pointer is read from the module base plus the table offset. If it reads
        // as null, there is no name.
        if (!TryReadRaw(BaseAddress + TableFor(kind), &block, 8) || block == 0)
        {
            return "";
        }
        uint offset = 0;
        // The offset array starts at block + 0x10 with 4 bytes per entry. Only the low 16 bits of
        // the id are used, so id 0x10003 reads block + 0x1C. Offsets of 0 or above 0x100000 are
        // rejected.
        if (!TryReadRaw(block + OffNameId + (id & 0xFFFF) * 4, &offset, 4) || offset == 0 || offset > 0x100000)
        {
            return "";
        }
        byte* buffer = stackalloc byte[64];
        // The text starts 4 bytes past the offset. A fixed 64 bytes are decoded and then trimmed.
        if (!TryReadRaw(block + (int)offset + 4, buffer, 64))
        {
            return "";
        }
        return GameText.Decode(new ReadOnlySpan<byte>(buffer, 64)).Trim();
    }
}
