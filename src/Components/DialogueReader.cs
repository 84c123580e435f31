/*
 * Captures the game's dialogue text through four native hooks and speaks it through Speech.
 * ChatDetour wraps each dialogue update, timestamps it and sets a thread-static context;
 * SetTextDetour runs the original, decodes the page and, for mode 1, queues it with that context.
 * A single background thread drains the queue, adds a tutorial subject and page count or a speaker
 * name, and either speaks the line or, in voice mode, records a line the game voices itself for
 * braille. EmitDetour collects choice options for SelectionCursor, and Detour passes
 * SelectionCursor the context held in a registry slot. The speaker and tutorial bookkeeping fields
 * are touched only on the resolver thread, while Current, LastLine and LastLineAt publish results
 * to other components.
 */
using System.Collections.Concurrent;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X64;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

internal class DialogueReader
{
    /// <summary>
    /// Offsets from Utils.BaseAddress: the constructor hooks the four function offsets, and Detour
    /// reads the registry offset as 64-byte entries indexed by slot.
    /// </summary>
    private const int ShowMessageOffset = 0x1670740;
    private const int ContextRegistryOffset = 0x2952E78;
    private const int EmitPagesOffset = 0x16690B0;
    private const int ChatUpdateOffset = 0x1663F50;
    private const int SetTextOffset = 0x162D9B0;
    /// <summary>
    /// Caps how many bytes a speaker name may span, so a two-byte glyph uses two of the 64.
    /// </summary>
    private const int NameMax = 64;

    private readonly IHook<ShowMessage> _hook;
    /// <summary>
    /// Each detour delegate is held in a field beside its hook, because a delegate that only native
    /// code refers to could be garbage collected.
    /// </summary>
    private readonly ShowMessage _detour;
    private readonly IHook<EmitPages> _emitHook;
    private readonly EmitPages _emitDetour;
    private readonly IHook<SetText> _setTextHook;
    private readonly SetText _setTextDetour;
    private readonly IHook<ChatUpdate> _chatHook;
    private readonly ChatUpdate _chatDetour;
    /// <summary>
    /// Set by ChatDetour around the original update so that SetTextDetour, called on the same
    /// thread during that update, knows its context; it is zero outside an update.
    /// </summary>
    [ThreadStatic] private static nint _activeContext;
    /// <summary>
    /// Hook threads add to this unbounded queue and only the resolver thread takes from it; the Bmd
    /// element holds the SetText target.
    /// </summary>
    private readonly BlockingCollection<(nint Bmd, nint Context, int Mode, string Raw, string? Inline, bool FirstPage, nint Text)> _resolve = new();
    private Thread? _resolver;
    private string? _lastSpeaker;
    private nint _lastBmd;
    private nint _lastContextSeen;
    /// <summary>
    /// An inline speaker name together with the context and record it arrived with; later pages
    /// keep the name only while both still match.
    /// </summary>
    private (nint Context, nint Result, string? Name) _inline;
    /// <summary>
    /// (-1, -1) means no tutorial tip was shown last, so the next tip counts as fresh.
    /// </summary>
    private (int, int) _lastTutorial = (-1, -1);
    /// <summary>
    /// One count shared by SpeakerOf and SetTextDetour that caps their diagnostic log lines at 300
    /// in total.
    /// </summary>
    private static int _logged;
    /// <summary>
    /// Each Line gets the next serial, so a reader can tell a new line from a repeat of the same
    /// text.
    /// </summary>
    private static long _serial;
    /// <summary>
    /// Published for other components; it is null while a tutorial tip is being read.
    /// </summary>
    internal static volatile Line? Current;
    private static readonly nint ScriptedName = unchecked((nint)0x142952D00);
    internal const string ReaderKey = "dialogue_reader";
    /// <summary>
    /// Reads as on when the setting has never been stored.
    /// </summary>
    internal static bool ReaderOn => ModSettings.GetBool(ReaderKey, true);

    internal static void ToggleReader()
    {
        var on = !ReaderOn;
        ModSettings.SetBool(ReaderKey, on);
        Speech.SayAsync(on ? "Dialogue reader on." : "Dialogue reader off, voice mode.", true);
    }

    /// <summary>
    /// Speaks any cue descriptions first, then either speaks the line or only records it for
    /// braille.
    /// </summary>
    private static void SayOrRecord(string line, bool interrupt, nint context, nint textAt, List<string>? ahead = null)
    {
        // When Speech.TakeDescriptionHold returns true, interrupt is cleared for the cue
        // descriptions and the line alike.
        if (Speech.TakeDescriptionHold()) interrupt = false;
        if (ahead != null)
        {
            // Cue descriptions go first; only the first of them may interrupt.
            foreach (var d in ahead)
            {
                Speech.Say(d, interrupt);
                interrupt = false;
            }
        }
        // Reader off is voice mode: a line the game voices itself is only recorded for braille,
        // except while a battle tutorial talk is up.
        if (!ReaderOn && !BattleState.TutorialTalkUp && IsVoiced(context, textAt) == true)
        {
            // True only, not null: an unknown line is always said.
            Speech.RecordForBraille(line);
            return;
        }
        Speech.Say(line, interrupt);
    }

    // Does the line showing now carry its own voice cue? Null when it can't be
    // read right now.
    private static unsafe bool? IsVoiced(nint context, nint pageAt)
    {
        // A failed read or an out-of-range value returns null, so the line is treated as unknown
        // and spoken.
        nint bmd = 0;
        ushort count = 0;
        uint size = 0;
        // The bmd pointer sits at context+0x30 and a 16-bit page count at bmd+24; the table size
        // after the offsets is big-endian and is byte-swapped in place inside the condition. With
        // count 3, the offsets fill bmd+28 to bmd+39, the size is at bmd+40 and the table starts
        // at bmd+44.
        if (context == 0 || !Utils.TryReadRaw(context + 0x30, &bmd, 8) || bmd < 0x10000
            || !Utils.TryReadRaw(bmd + 24, &count, 2) || count > 64 || count == 0
            || !Utils.TryReadRaw(bmd + 28 + count * 4, &size, 4)
            || (size = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(size)) > 0x4000 || size == 0) return null;
        var buf = new byte[size];
        nint table = bmd + 32 + count * 4;
        fixed (byte* p = buf) if (!Utils.TryReadRaw(table, p, (int)size)) return null;
        // Each predicate is null when no data applies to the current scene or map.
        var missing = SceneCueMissing();
        var palace = PalaceCueShort();
        // Which page is this? Each entry's offset is relative to the entry itself;
        // the page runs to the next entry's page, or to the end of the table.
        var offsets = new uint[count];
        fixed (uint* p = offsets)
        {
            // Without a page address, or with the offsets unreadable, the page search is skipped
            // and the whole table decides.
            if (pageAt != 0 && Utils.TryReadRaw(bmd + 28, p, count * 4))
                for (int i = 0; i < count; i++)
                {
                    nint entry = bmd + 28 + i * 4;
                    // Entry i at bmd+28+4i holding 0x20 points at bmd+0x3C+4i.
                    if (entry + (nint)offsets[i] != pageAt) continue;
                    // Both bounds are relative to the table. With the table at bmd+44, a page at
                    // bmd+60 gives from 16; the next entry at bmd+32 holding 40 gives until
                    // 32+4+40-44, which is 32.
                    long from = pageAt - table, until = i + 1 < count
                        ? (long)(ulong)entry + 4 + (long)(ulong)offsets[i + 1] - (long)table
                        : size;
                    // A page that lands outside the table drops to the whole-table check below.
                    if (from < 0 || from >= until || until > size) break;
                    // PageVoice returning null means the page alone can't decide, and the whole
                    // table is checked instead.
                    if (MessageVoice.PageVoice(new ReadOnlySpan<byte>(buf, (int)from,
                            (int)(until - from)), missing, palace) is { } unknown)
                        return unknown;
                    break;
                }
        }
        return MessageVoice.HasVoice(buf, missing, palace);
    }

    /// <summary>
    /// Map id to the set of flow ids counted as unvoiced; it is loaded once, and a missing file
    /// leaves an empty dictionary that is never reloaded.
    /// </summary>
    private static System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<int>>? _palaceUnvoiced;

    private static Func<int, bool>? PalaceCueShort()
    {
        _palaceUnvoiced ??= LoadPalaceUnvoiced();
        // Null when there is no data, no current map, or no entry for this map.
        if (_palaceUnvoiced.Count == 0 || !Field.TryGetCurrent(out int map, out _, out _)
            || !_palaceUnvoiced.TryGetValue(map, out var flows)) return null;
        return flows.Contains;
    }

    /// <summary>
    /// Any read or parse failure is logged and gives an empty dictionary, so Palace cues are then
    /// taken as voiced.
    /// </summary>
    private static System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<int>> LoadPalaceUnvoiced()
    {
        try
        {
            string file = Utils.DataPath("palace_unvoiced.txt", "gamedata");
            if (File.Exists(file)) return MessageVoice.ParsePalaceUnvoiced(File.ReadAllText(file));
            Utils.LogError("[Dialogue] palace_unvoiced.txt not found: every Palace line with a cue counts as voiced");
        }
        catch (Exception ex) { Utils.LogError("[Dialogue] palace_unvoiced.txt: " + ex.Message); }
        return [];
    }

    // Which conversation cue ids have a scene line that is cued but voiceless.
    private static System.Collections.Generic.Dictionary<(int, int), System.Collections.Generic.HashSet<int>?>? _unvoiced;

    private static Func<int, bool>? SceneCueMissing()
    {
        _unvoiced ??= LoadUnvoiced();
        // The scene key comes from CutsceneDescriptions.EventNow; a scene without an entry yields
        // null.
        if (_unvoiced.Count == 0 || CutsceneDescriptions.EventNow() is not { } scene
            || !_unvoiced.TryGetValue(scene, out var cues)) return null;
        return cue => cues == null || cues.Contains(cue);
    }

    // A null set marks every cue of the scene; otherwise only the listed cues.
    private static System.Collections.Generic.Dictionary<(int, int), System.Collections.Generic.HashSet<int>?> LoadUnvoiced()
    {
        // As with the Palace list, failure leaves an empty dictionary, and cued scene lines then
        // count as voiced.
        try
        {
            string file = Utils.DataPath("event_unvoiced.txt", "gamedata");
            if (File.Exists(file)) return MessageVoice.ParseUnvoiced(File.ReadAllText(file));
            Utils.LogError("[Dialogue] event_unvoiced.txt not found: every scene's cued line counts as voiced");
        }
        catch (Exception ex) { Utils.LogError("[Dialogue] event_unvoiced.txt: " + ex.Message); }
        return [];
    }

    /// <summary>Text of the last line shown.</summary>
    internal static volatile string LastLine = "";

    /// <summary>Tick of the last line shown.</summary>
    internal static long LastLineAt;

    /// <summary>
    /// Starts the single consumer thread, which blocks on the queue for as long as it is not
    /// completed; nothing in this class calls CompleteAdding.
    /// </summary>
    private unsafe void StartResolver()
    {
        _resolver = new Thread(() =>
        {
            foreach (var (bmd, context, mode, raw, inline, firstPage, textAt) in _resolve.GetConsumingEnumerable())
            {
                List<string>? ahead = null;
                var line = raw;
                try
                {
                    // A tutorial tip showing now takes precedence, and the speaker logic is
                    // skipped for it.
                    if (TutorialText.TryCurrent(out var tut, out var subject, out int page, out int of))
                    {
                        // PadPage, when it returns text, replaces the whole decoded page.
                        string? padded = ModTutorial.PadPage(tut.Item1, tut.Item2, page);
                        if (padded != null) line = padded;
                        // A new tip opens with its subject: one ending in its own
                        // mark is followed by a space, any other by a full stop.
                        bool fresh = tut != _lastTutorial;
                        // Subject "Shopping" gives "Shopping. text"; "Watch out!" gives "Watch
                        // out! text".
                        if (fresh && subject != null) line = subject[^1] is '!' or '.' or '?'
                            ? subject + " " + line
                            : subject + ". " + line;
                        // Page 2 of 3 appends " Page 2 of 3."; a single-page tip adds nothing.
                        if (of > 1)
                        {
                            line += $" Page {page} of {of}.";
                        }
                        _lastTutorial = tut;
                        // Clearing the speaker state makes the first line after a tip say its
                        // speaker again.
                        Current = null;
                        _lastSpeaker = null;
                        _lastBmd = bmd;
                        _lastContextSeen = context;
                        try
                        {
                            // A fresh tip of the mod's own goes through SayEventAsync; every other
                            // tip interrupts at once.
                            if (fresh && ModTutorial.IsOurs(tut.Item1, tut.Item2)) Speech.SayEventAsync(line);
                            else Speech.Say(line, true);
                        }
                        catch { }
                        // Tutorial lines skip scene cues, SayOrRecord and the LastLine update
                        // below.
                        continue;
                    }
                    // Any non-tutorial line resets this, so the same tip showing again later
                    // counts as fresh.
                    _lastTutorial = (-1, -1);
                    // Ambient lines carry no speaker.
                    if (IsAmbient(context))
                    {
                        // Ambient lines never interrupt, get no cue descriptions and leave
                        // LastLine as it was.
                        Current = new Line(null, raw, unchecked(++_serial));
                        _lastSpeaker = null;
                        _lastBmd = bmd;
                        _lastContextSeen = context;
                        try { SayOrRecord(line, false, context, textAt, null); } catch { }
                        continue;
                    }
                    nint record = 0;
                    // The record stays zero if the read fails; it is compared against the record
                    // saved with an inline name.
                    if (context != 0) Utils.TryReadRaw(context + 0x30, &record, 8);
                    // A fresh first page, or a lost context, means its remembered name left with the old line.
                    if (firstPage || context == 0)
                    {
                        if (_inline.Name != null)
                            Utils.LogDebug($"[Dialogue] own speaker '{_inline.Name}' dropped: " + (firstPage ? "a first page" : "no context"));
                        _inline = default;
                    }
                    // A new inline name is remembered with this context and record; a later page
                    // with no name of its own keeps it only while both match.
                    if (inline != null && context != 0)
                        _inline = (context, record, inline);
                    else if (_inline.Name != null && (_inline.Context != context || _inline.Result != record))
                        _inline = default;
                    // A name carried in the text itself wins over the BMD speaker table.
                    string? speaker = _inline.Name ?? ResolveSpeaker(bmd, context);
                    // The game shows a line's name once and leaves it showing; say it only where the name changes.
                    bool continues = speaker is not null && speaker == _lastSpeaker && context == _lastContextSeen
                        && bmd == _lastBmd && mode == 1;
                    if (speaker is not null && !continues)
                        line = speaker + ": " + raw;
                    Current = new Line(speaker, raw, unchecked(++_serial));
                    _lastSpeaker = mode == 1 ? speaker : null;
                    _lastBmd = bmd;
                    _lastContextSeen = context;
                }
                catch (Exception ex) { Utils.LogError("[Dialogue] resolve failed: " + ex.GetType().Name + ": " + ex.Message); }
                // Scene cues match on the raw text, without the speaker prefix.
                try { ahead = SceneCues.OnLine(raw); } catch { }
                // Outside battle a new line interrupts speech; in battle it does not.
                try { SayOrRecord(line, !BattleState.InBattle, context, textAt, ahead); } catch { }
                // Set after the speaking call returns, to the raw text; the tick goes through a
                // volatile write for readers on other threads.
                LastLine = raw;
                Volatile.Write(ref LastLineAt, Environment.TickCount64);
            }
        }) { IsBackground = true, Name = "P5RAccess.DialogueResolve" };
        _resolver.Start();
    }

    // A record whose name starts with MSG_GRT_ is an ambient line.
    private static unsafe bool IsAmbient(nint context)
    {
        nint record = 0;
        if (context == 0 || !Utils.TryReadRaw(context + 0x30, &record, 8) || record < 0x10000) return false;
        byte* name = stackalloc byte[8];
        if (!Utils.TryReadRaw(record, name, 8)) return false;
        return name[0] == 'M' && name[1] == 'S' && name[2] == 'G' && name[3] == '_'
            && name[4] == 'G' && name[5] == 'R' && name[6] == 'T' && name[7] == '_';
    }

    /// <summary>
    /// A non-zero byte at context+42 selects the fixed scripted-name buffer; otherwise the record's
    /// speaker id is looked up in the BMD.
    /// </summary>
    internal static unsafe string? ResolveSpeaker(nint bmd, nint context)
    {
        if (bmd == 0 || context == 0) return null;
        // A scripted speaker: the game keeps its name in a fixed buffer.
        byte scripted = 0;
        if (Utils.TryReadRaw(context + 42, &scripted, 1) && scripted != 0)
        {
            // The copy goes to index 1 because the byte-array ReadNameAt rejects an offset of 0.
            var nameBuf = new byte[129];
            fixed (byte* p = nameBuf)
            {
                if (!Utils.TryReadRaw(ScriptedName, p + 1, 128)) return null;
            }
            string? scriptedName = ReadNameAt(nameBuf, 1);
            // As in SpeakerOf, a name shorter than two characters counts as none.
            return scriptedName is { Length: >= 2 } ? scriptedName : null;
        }
        nint record = 0;
        if (!Utils.TryReadRaw(context + 0x30, &record, 8)) return null;
        return SpeakerOf(bmd, record);
    }

    // The speaker table follows the message table: its offset and count sit
    // right after the headers, and the record's speaker id indexes into it.
    internal static unsafe string? SpeakerOf(nint bmd, nint record)
    {
        // The record must lie after the start of the BMD, since its offset within the file is
        // needed below.
        if (bmd == 0 || record <= bmd) return null;
        ushort speakerId = 0;
        // The speaker id is a 16-bit value at record+26.
        if (!Utils.TryReadRaw(record + 26, &speakerId, 2)) return null;
        uint fileSize = 0;
        if (!Utils.TryReadRaw(bmd + 4, &fileSize, 4)) return null;
        if (fileSize < 64 || fileSize > 0x200000) return null;
        uint messages = 0, speakersAt = 0, speakerCount = 0;
        // Here the message count is read as 32 bits from bmd+24 and capped at 5000.
        if (!Utils.TryReadRaw(bmd + 24, &messages, 4) || messages == 0 || messages > 5000) return null;
        long recordAt = record - bmd;
        if (recordAt < 0 || recordAt >= fileSize) return null;
        // With 3 messages the header is (3+4)*8 = 56 bytes; the speaker table offset is then read
        // at bmd+56 and its count at bmd+60.
        int header = ((int)messages + 4) * 8;
        if (header + 8 > fileSize) return null;
        if (!Utils.TryReadRaw(bmd + header, &speakersAt, 4) || !Utils.TryReadRaw(bmd + header + 4, &speakerCount, 4))
            return null;
        if (speakersAt == 0 || speakerCount == 0 || speakerId >= speakerCount) return null;
        // With speakersAt 0x100 and id 2 the entry is at 56+0x100+8; its value is an offset from
        // the entry itself.
        long entryAt = header + speakersAt + speakerId * 4L;
        uint nameAt = 0;
        if (entryAt < 0 || entryAt + 4 > fileSize || !Utils.TryReadRaw(bmd + (nint)entryAt, &nameAt, 4)) return null;
        if (nameAt == 0) return null;
        string? name = ReadNameAt(bmd, entryAt + nameAt, fileSize);
        if (name == null || name.Length < 2) return null;
        if (_logged < 300)
        {
            _logged++;
            Utils.Log($"[Dialogue] speaker id={speakerId}/{speakerCount} name='{name}' " +
                $"(record '{ReadNameAt(bmd, recordAt, fileSize)}')");
        }
        return name;
    }

    /// <summary>
    /// Decodes a zero-ended name from off: bytes 0x80 to 0xEF pair with the next byte into a
    /// GameText glyph, printable ASCII is kept, and any other byte rejects the whole name.
    /// </summary>
    private static string? ReadNameAt(byte[] buf, int off)
    {
        if (off <= 0 || off >= buf.Length) return null;
        var sb = new System.Text.StringBuilder(NameMax);
        for (int i = off; i < buf.Length && i < off + NameMax; i++)
        {
            byte b = buf[i];
            if (b == 0) break;
            // A lead byte in the last position can't pair up, so it falls to the next test and
            // returns null.
            if (b >= 0x80 && b < 0xF0 && i + 1 < buf.Length)
            {
                i++;
                sb.Append(GameText.Glyph(b, buf[i]));
            }
            else if (b < 0x20 || b >= 0x7F) return null;
            else sb.Append((char)b);
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// The same decoding as above, read from game memory and clipped so it never runs past size;
    /// with size 100 and off 80 only 20 bytes are read.
    /// </summary>
    private static unsafe string? ReadNameAt(nint bmd, long off, uint size)
    {
        if (off <= 0 || off >= size) return null;
        int len = (int)Math.Min(NameMax, size - off);
        byte* buf = stackalloc byte[NameMax];
        if (!Utils.TryReadRaw(bmd + (nint)off, buf, len)) return null;
        var sb = new System.Text.StringBuilder(NameMax);
        for (int i = 0; i < len; i++)
        {
            byte b = buf[i];
            if (b == 0) break;
            if (b >= 0x80 && b < 0xF0 && i + 1 < len)
            {
                i++;
                sb.Append(GameText.Glyph(b, buf[i]));
            }
            else if (b < 0x20 || b >= 0x7F) return null;
            else sb.Append((char)b);
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    internal DialogueReader(IReloadedHooks hooks)
    {
        // Registers the same key twice, once with mods false and once true.
        foreach (bool mods in new[] { false, true })
            Hotkeys.Register("dialogue reader", 0xBF,
                ToggleReader, true, mods, Hotkeys.KeyMode.Both, false, null);

        _detour = Detour;
        nint address = Utils.BaseAddress + ShowMessageOffset;
        _hook = hooks.CreateHook<ShowMessage>(_detour, address);
        _hook.Activate();
        _emitDetour = EmitDetour;
        nint emitAddress = Utils.BaseAddress + EmitPagesOffset;
        _emitHook = hooks.CreateHook<EmitPages>(_emitDetour, emitAddress);
        _emitHook.Activate();
        _setTextDetour = SetTextDetour;
        nint textAddress = Utils.BaseAddress + SetTextOffset;
        _setTextHook = hooks.CreateHook<SetText>(_setTextDetour, textAddress);
        _setTextHook.Activate();
        _chatDetour = ChatDetour;
        nint chatAddress = Utils.BaseAddress + ChatUpdateOffset;
        _chatHook = hooks.CreateHook<ChatUpdate>(_chatDetour, chatAddress);
        _chatHook.Activate();
        // The resolver starts after the hooks are active; lines queued before that wait in the
        // queue.
        StartResolver();
        Utils.Log($"[Dialogue] Hooks installed: ShowMessage @ 0x{address:X}, EmitPages @ 0x{emitAddress:X}, " +
            $"SetText @ 0x{textAddress:X}.");
    }

    /// <summary>A dialogue box was updated within the last half second.</summary>
    internal static bool DialogueOnScreen => Environment.TickCount64 - Volatile.Read(ref _lastChatTick) < 500;
    /// <summary>
    /// Same half-second window, but only updates whose record is not ambient count.
    /// </summary>
    internal static bool TalkOnScreen => Environment.TickCount64 - Volatile.Read(ref _lastTalkTick) < 500;

    /// <summary>
    /// A context keeps 32 eight-byte message variable pointers from this offset, so every reader
    /// bounds n to 0 through 31.
    /// </summary>
    internal const int MessageVarOffset = 0x1D8;

    private static long _lastChatTick, _lastTalkTick;
    private static nint _talkRecord;
    private static bool _talkRecordAmbient;

    /// <summary>
    /// Stamps the update times first, then runs the original with _activeContext set to this
    /// context and restores the outer value afterwards, even on an exception.
    /// </summary>
    private unsafe void ChatDetour(nint context)
    {
        nint record = 0;
        if (context != 0 && Utils.TryReadRaw(context + 0x30, &record, 8) && record >= 0x10000)
        {
            long now = Environment.TickCount64;
            Volatile.Write(ref _lastChatTick, now);
            // IsAmbient runs again only when the record pointer changes.
            if (record != _talkRecord)
            {
                // Checked once per record, not every frame.
                nint r = record;
                bool ambient = IsAmbient(context);
                _talkRecord = r;
                _talkRecordAmbient = ambient;
            }
            if (!_talkRecordAmbient)
                Volatile.Write(ref _lastTalkTick, now);
        }
        // Text set during this update belongs to this context.
        nint saved = _activeContext;
        _activeContext = context;
        try
        {
            _chatHook.OriginalFunction(context);
        }
        finally
        {
            _activeContext = saved;
        }
    }

    /// <summary>
    /// Runs the original first so the text is in place before it is read; errors are logged and
    /// never reach the game.
    /// </summary>
    private void SetTextDetour(nint target, nint textPtr, int mode, nint param4)
    {
        _setTextHook.OriginalFunction(target, textPtr, mode, param4);
        try
        {
            if (textPtr == 0) return;
            // ReadPage returns the text with any inline speaker taken out into inline.
            string page = ReadPage(textPtr, _activeContext, out var inline);
            if (page.Length == 0) return;
            if (_logged < 300)
            {
                _logged++;
                Utils.Log($"[Dialogue] text mode={mode} '{page}'" + (inline != null ? $" (its own speaker '{inline}')" : ""));
            }
            // choice is true for mode 1, the only mode that is queued for speech; mode 4 only
            // stamps SelectionCursor.ConfirmedAt.
            bool choice = mode == 1;
            if (mode == 4) Volatile.Write(ref SelectionCursor.ConfirmedAt, Environment.TickCount64);
            // The first-page test is made here, on the hook thread, against the context active
            // now.
            if (Enabled && choice)
                _resolve.Add((target, _activeContext, mode, page, inline,
                    IsFirstPage(_activeContext, textPtr), textPtr));
        }
        catch (Exception ex) { Utils.LogError("[Dialogue] settext failed: " + ex.GetType().Name + ": " + ex.Message); }
    }

    private void EmitDetour(nint bmd, nint pages, uint pageCount)
    {
        // The original runs first, and a read failure is logged without affecting it.
        _emitHook.OriginalFunction(bmd, pages, pageCount);
        try { ReadPages(pages, pageCount); }
        catch (Exception ex) { Utils.LogError("[Dialogue] emit read failed: " + ex.GetType().Name + ": " + ex.Message); }
    }

    // Each page slot holds the offset of its text from the slot itself.
    private unsafe void ReadPages(nint pages, uint pageCount)
    {
        // Zero, null or more than 64 pages is ignored; a slot holding zero is skipped.
        if (pages == 0 || pageCount == 0 || pageCount > 64) return;
        var choices = new List<SelectionCursor.Choice>((int)pageCount);
        for (uint i = 0; i < pageCount; i++)
        {
            // A slot at pages+8 holding 0x20 points at text at pages+0x28.
            nint slot = pages + (nint)i * 4;
            uint delta = 0;
            if (!Utils.TryReadRaw(slot, &delta, 4) || delta == 0) continue;
            nint text = slot + (nint)delta;
            choices.Add(new SelectionCursor.Choice(ReadText(text), text));
        }
        // Options is replaced only when at least one choice was read, so an empty read keeps the
        // previous list.
        if (choices.Count > 0) SelectionCursor.Options = choices.ToArray();
    }

    /// <summary>
    /// Returns the original result unchanged; a slot below 64 with a non-zero registry entry
    /// becomes SelectionCursor.ActiveContext.
    /// </summary>
    private unsafe nint Detour(uint slot, uint dialogIndex)
    {
        nint ret = _hook.OriginalFunction(slot, dialogIndex);

        try
        {
            if (slot >= 64) return ret;

            nint context = 0;
            // Slot 2 reads the pointer at BaseAddress + ContextRegistryOffset + 128.
            if (Utils.TryReadRaw(Utils.BaseAddress + ContextRegistryOffset + (nint)slot * 64, &context, 8) && context != 0)
                SelectionCursor.ActiveContext = context;
        }
        catch (Exception ex)
        {
            Utils.LogError("[Dialogue] read failed: " + ex.GetType().Name + ": " + ex.Message);
        }
        return ret;
    }

    /// <summary>
    /// Keeps a speaker row in the text as "Name: text" instead of splitting it out.
    /// </summary>
    internal static unsafe string ReadText(nint addr, nint context = 0, bool lineBreaksEndSentences = false,
        Func<int, string>? variables = null) => Decode(addr, context, lineBreaksEndSentences, variables, false, out _);

    private static string ReadPage(nint addr, nint context, out string? speaker)
        => Decode(addr, context, false, null, true, out speaker);

    // True when the text is the first page of the context's message.
    private static unsafe bool IsFirstPage(nint context, nint text)
    {
        nint bmd = 0;
        uint delta = 0;
        return context != 0 && Utils.TryReadRaw(context + 0x30, &bmd, 8) && bmd >= 0x10000
            && Utils.TryReadRaw(bmd + 28, &delta, 4) && delta != 0 && delta < 0x400000 && bmd + 28 + (nint)delta == text;
    }

    // Decodes a message string. Inline codes and what they expand to:
    //   F1 21  page end                 F1 25  speaker row, up to the next line break
    //   F1 81/82/83/9C  hero family, given, full and team name
    //   F2 44 n  message variable n     F4 45 .. n  item held in message variable n
    //   F2 8C n  social-stat name       F3 8D a b  stat x tier word
    //   F3 9F id cat  item name         F5 9E kind .. a b  stat name or title
    //   F2 2A a  button glyph: the keys bound to its action
    // Every code takes 2 * (low nibble) bytes, at least two.
    private static unsafe string Decode(nint addr, nint context, bool lineBreaksEndSentences,
        Func<int, string>? variables, bool takeSpeaker, out string? speaker)
    {
        speaker = null;
        // Text is cut at 2048 bytes, or earlier where memory stops being readable.
        const int maxLen = 2048;
        byte* buf = stackalloc byte[maxLen];
        int len = ReadPrefix(addr, buf, maxLen);
        if (len == 0) return "";

        // Speaker capture: after F1 25, the text up to the next line break is
        // the speaker's name.
        var sb = new System.Text.StringBuilder(512);
        int speakerStart = -1;
        int i = 0;
        while (i < len)
        {
            byte b = buf[i];
            // A zero byte ends the string, like the F1 21 page end below.
            if (b == 0) break;
            if (b >= 0xF0)
            {
                if (b == 0xF1 && i + 1 < len && buf[i + 1] == 0x21) break;
                // Remembers where the name starts; it is cut out at the next line break.
                if (b == 0xF1 && i + 1 < len && buf[i + 1] == 0x25) speakerStart = sb.Length;
                if (b == 0xF1 && i + 1 < len)
                {
                    string? name = buf[i + 1] switch
                    {
                        0x81 => PlayerName.Family,
                        0x82 => PlayerName.Given,
                        0x83 => PlayerName.Full,
                        0x9C => PlayerName.Team,
                        _ => null,
                    };
                    if (name != null) sb.Append(name);
                }
                if (b == 0xF2 && (context != 0 || variables != null) && i + 3 < len && buf[i + 1] == 0x44)
                {
                    // Each byte of a two-byte index is stored plus one: bytes 03 01 give n = 2.
                    int n = buf[i + 2] - 1 | ((buf[i + 3] - 1) << 8);
                    // The context's own variables win over the callback, and an empty result falls
                    // back to DrawnVariable.
                    string? value = context != 0 ? MessageVariable(context, n) : variables!(n);
                    if (string.IsNullOrEmpty(value)) value = DrawnVariable(n);
                    if (value is { Length: > 0 }) sb.Append(value);
                }
                if (b == 0xF4 && context != 0 && i + 7 < len && buf[i + 1] == 0x45)
                {
                    // For F4 45 the variable index sits in bytes 6 and 7.
                    int n = buf[i + 6] - 1 | ((buf[i + 7] - 1) << 8);
                    string? item = MessageVariableItem(context, n);
                    if (item is { Length: > 0 }) sb.Append(item);
                }
                if (b == 0xF2 && i + 3 < len && buf[i + 1] == 0x8c)
                {
                    string rank = SocialStats.Name(buf[i + 2] - 1 | ((buf[i + 3] - 1) << 8));
                    if (rank is { Length: > 0 }) sb.Append(rank);
                }
                if (b == 0xF3 && i + 5 < len && buf[i + 1] == 0x8d)
                {
                    // A high byte of 0xFF is read as zero, so bytes 05 FF give 4.
                    int niche = buf[i + 2] - 1 | ((buf[i + 3] == 0xFF ? 0 : buf[i + 3] - 1) << 8);
                    int ability = buf[i + 4] - 1 | ((buf[i + 5] == 0xFF ? 0 : buf[i + 5] - 1) << 8);
                    if (SocialStats.Title(niche, ability) is { Length: > 0 } t) sb.Append(t);
                }
                if (b == 0xF3 && i + 5 < len && buf[i + 1] == 0x9f)
                {
                    // Item by id and category: Goods (15), Equipment (16), Book (17).
                    int id = buf[i + 2] - 1 | ((buf[i + 3] == 0xFF ? 0 : buf[i + 3] - 1) << 8);
                    int cat = buf[i + 4] - 1 | ((buf[i + 5] == 0xFF ? 0 : buf[i + 5] - 1) << 8);
                    // With flag 2121 set, item 10 is named as item 32.
                    if (id == 10 && GameFlags.IsSet(2121) == true) id = 32;
                    // Only categories 0, 1 and 2 map to a table, and only ids 2 through 255 are
                    // named.
                    int embedded = cat switch { 0 => 15, 1 => 17, 2 => 16, _ => -1 };
                    if (embedded >= 0 && id is > 1 and < 256)
                        if (ItemText.Name(embedded, id) is { Length: > 0 } it) sb.Append(it);
                }
                // The i+9 check matches the ten bytes that the F5 lead byte spans.
                if (b == 0xF5 && i + 9 < len && buf[i + 1] == 0x9e)
                {
                    // Kind 0 is a stat name, any other a stat x tier title.
                    int kind = buf[i + 2] - 1 | ((buf[i + 3] - 1) << 8);
                    int niche = buf[i + 6] - 1 | ((buf[i + 7] - 1) << 8);
                    int ability = buf[i + 8] - 1 | ((buf[i + 9] - 1) << 8);
                    string? cw = kind == 0 ? SocialStats.Name(niche) : SocialStats.Title(niche, ability);
                    if (cw is { Length: > 0 }) sb.Append(cw);
                }
                if (b == 0xF2 && i + 3 < len && buf[i + 1] == 0x2A)
                {
                    // Button glyph: the code names an action, and the sprite
                    // drawn in its place is that action's binding.
                    int action = ButtonGlyphs.ActionOf(buf[i + 2] - 1 | ((buf[i + 3] - 1) << 8));
                    if (action >= 0)
                    {
                        string glyph = KeyBindings.GlyphKeys(action);
                        if (glyph is { Length: > 0 }) sb.Append(glyph);
                    }
                }
                // F1 spans 2 bytes, F2 spans 4 and F5 spans 10; F0 would give 0 and is moved on by
                // 2.
                int codeLen = 2 * (b & 0x0f);
                i += codeLen < 2 ? 2 : codeLen;
                continue;
            }
            // "F1 25 Ann\n Hi" yields speaker "Ann" with text "Hi" when takeSpeaker is set, or
            // "Ann: Hi" otherwise; an empty name is dropped.
            if (b == 0x0A && speakerStart >= 0)
            {
                string cand = sb.ToString(speakerStart, sb.Length - speakerStart).Trim();
                sb.Length = speakerStart;
                if (cand.Length > 0)
                {
                    if (takeSpeaker) speaker = cand;
                    else sb.Append(cand).Append(": ");
                }
                speakerStart = -1;
                i++;
                continue;
            }
            if (b == 0x0A)
            {
                // "Hello\nWorld" becomes "Hello. World"; "Hello!\nWorld" stays "Hello! World".
                if (lineBreaksEndSentences && sb.Length > 0)
                {
                    // A line break after text with no closing mark ends the sentence.
                    var soFar = sb.ToString().TrimEnd();
                    if (soFar is { Length: > 0 } && !".!?:".Contains(soFar[^1]))
                    {
                        sb.Length = soFar.Length;
                        sb.Append('.');
                    }
                }
                // Each line break becomes at most one space.
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                i++;
                continue;
            }
            if (b >= 0x20 && b < 0x7F)
            {
                sb.Append((char)b);
                i++;
                continue;
            }
            if (b >= 0x80)
            {
                // A lead byte in the last position is skipped without output.
                if (i + 1 < len) sb.Append(GameText.Glyph(b, buf[i + 1]));
                i += 2;
                continue;
            }
            // Other control bytes are dropped.
            i++;
        }
        return sb.ToString().Trim();
    }

    // Reads up to max bytes from game memory into buf. When the whole read
    // fails it goes a memory page at a time and stops at the first page it
    // can't read, returning how many bytes it got.
    private static unsafe int ReadPrefix(nint addr, byte* buf, int max)
    {
        // Addresses below 0x10000 count as unreadable.
        if (addr < 0x10000) return 0;
        if (Utils.TryReadRaw(addr, buf, max)) return max;
        int got = 0;
        while (got < max)
        {
            // Each chunk stops at a 4096-byte boundary: from an address ending in 0xF00 with max
            // 2048, it reads 256 bytes and then 1792.
            int n = Math.Min(max - got, 4096 - (int)((addr + got) & 0xFFF));
            if (!Utils.TryReadRaw(addr + got, buf + got, n)) break;
            got += n;
        }
        return got;
    }

    // The item a message variable points at, named by its id.
    internal static unsafe string? MessageVariableItem(nint context, int n)
    {
        // The uint cast rejects negative n as well as 32 and above.
        if (context < 0x10000 || (uint)n >= 32) return null;
        nint item = 0;
        ushort id = 0;
        // The first two bytes at the variable's pointer are the item id.
        if (!Utils.TryReadRaw(context + MessageVarOffset + (nint)n * 8, &item, 8) || item < 0x10000
            || !Utils.TryReadRaw(item, &id, 2)) return null;
        return ItemText.ItemName(id);
    }

    internal static unsafe string? DrawnVariable(int n)
    {
        if ((uint)n >= 32) return null;
        int type = -1;
        nint message = 0;
        // Only a type value of 0 or 5 lets the fixed variable table be read.
        if (!Utils.TryReadRaw(unchecked((nint)0x142952528), &type, 4) || type is not (0 or 5)) return null;
        if (!Utils.TryReadRaw(unchecked((nint)0x142952BF0) + (nint)n * 8, &message, 8) || message < 0x10000) return null;
        return ItemText.Decode(message, 128);
    }

    internal static unsafe string? MessageVariable(nint context, int n)
    {
        // The pointer is decoded through ItemText.Decode with a limit of 128.
        if (context < 0x10000 || (uint)n >= 32) return null;
        nint message = 0;
        return !Utils.TryReadRaw(context + MessageVarOffset + (nint)n * 8, &message, 8) || message < 0x10000
            ? null : ItemText.Decode(message, 128);
    }

    /// <summary>
    /// Gates only the queuing of lines; timestamps, choice lists and the active context are still
    /// updated when it is false.
    /// </summary>
    internal static bool Enabled = true;

    internal sealed record Line(string? Speaker, string Text, long Serial);

    /// <summary>
    /// Each delegate uses the x64 Microsoft calling convention of the function it hooks.
    /// </summary>
    [Function(CallingConventions.Microsoft)]
    private delegate nint ShowMessage(uint slot, uint dialogIndex);

    [Function(CallingConventions.Microsoft)]
    private delegate void SetText(nint target, nint textPtr, int mode, nint param4);

    [Function(CallingConventions.Microsoft)]
    private delegate void EmitPages(nint bmd, nint pages, uint pageCount);

    [Function(CallingConventions.Microsoft)]
    private delegate void ChatUpdate(nint context);
}
