/*
 * Runs a background thread that, every 40 ms while the game has focus, reads the fusion screens
 * out of game memory and speaks the row under the cursor. Each pass tries the screen readers in a
 * fixed order and keeps the first non-null reading. A reading carries a key, an intro, a line and
 * an optional row factory. Poll compares the key with the last one spoken so nothing repeats, and
 * Panel mirrors the rows into the shared menu panel. Static fields carry state between passes: the
 * preview cache, chosen lists, Compendium sort tracking and the StatusContext and IncenseUp values
 * read elsewhere.
 */
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The Velvet Room's fusion screens and the Compendium, spoken through the tile helper. The game
/// draws every screen but leaves them silent, so each pass reads which list is shown and what is
/// under its cursor, and fills the menu panel with the same rows.
/// </summary>
internal class FusionScreens
{
    /// <summary>
    /// The identity handed to MenuPanel, so that Set, Clear and Owns always refer to this class's
    /// panel and not to another owner's.
    /// </summary>
    private static readonly object PanelOwner = new object();
    /// <summary>
    /// The poll thread. It is a background thread, so it does not keep the process alive on exit.
    /// </summary>
    private readonly Thread _thread;
    /// <summary>
    /// Key of the reading whose rows are on the menu panel, or null when this class has nothing
    /// there. Panel compares against it so the rows are not rebuilt on every 40 ms pass.
    /// </summary>
    private static string _panelFor;
    /// <summary>
    /// One of the two cell states at +44 that Incense accepts.
    /// </summary>
    private const int CellIncense = 18;
    /// <summary>
    /// Also the second accepted Incense state. The same value 32 is used as a byte offset in
    /// Picker, Detain, AdvancedPreviewMaterials and Advanced.
    /// </summary>
    private const int CellUseItem = 32;
    /// <summary>
    /// True while the current reading's key starts with "incense|". It is volatile so other threads
    /// see the poll thread's writes, and it is cleared when the root goes away or a pass throws.
    /// </summary>
    internal static volatile bool IncenseUp;
    /// <summary>
    /// Game flag checked through GameFlags.IsSet. When it is set, the result table's column at +4
    /// is read instead of +0.
    /// </summary>
    private const uint FusionAlarm = 0x5000004B;
    /// <summary>
    /// Order matches both page.stats and the entry bytes 12 to 16 that Incense reads as per-stat
    /// raises.
    /// </summary>
    private static readonly string[] StatNames = ["Strength", "Magic", "Endurance", "Agility", "Luck"];
    /// <summary>
    /// Electric Chair states that add the detail parts. The Normal one forces the alarm column off
    /// and prefixes "Normal version."
    /// </summary>
    private const int StateVerify = 11, StateVerifyNormal = 12;
    /// <summary>
    /// Electric Chair states that are handed to Compare instead of being read as the list.
    /// </summary>
    private const int StateCompareOpen = 22, StateCompare = 23;
    /// <summary>
    /// Cursor recorded while the gallows list is in state 5, and compared in state 7 to mark
    /// "selected". The value -1 means no pick has been seen yet.
    /// </summary>
    private static int _gallowsChosen = -1;
    /// <summary>
    /// Picker cell mode in which Preview reads the tab as 1st, 2nd or Result.
    /// </summary>
    private const int PreviewState = 7;
    /// <summary>
    /// Picker cell mode in which Preview still reads the status page, but with no tab.
    /// </summary>
    private const int PickerStatsState = 9;
    /// <summary>
    /// Fixed address holding the pointer to the result table. A pointer below 0x10000 is treated as
    /// no table.
    /// </summary>
    private static readonly IntPtr ElectricTable = (nint)0x1428FFCA0;
    /// <summary>
    /// ShownFlags bit. When it is clear, with no picker cell and a search node present, Preview
    /// treats the page as the stock page and reads a tab.
    /// </summary>
    private const uint StockPageBit = 0x10000;
    /// <summary>
    /// CpdState value of the Compendium's detail page, which gets the one-time key hints.
    /// </summary>
    private const short CpdPage = 6;
    /// <summary>
    /// True once the key hints have been added on the current detail page. It is reset when that
    /// page closes or the list is read.
    /// </summary>
    private static bool _cpdPageOpen;
    // What an entry shows stands for a short while before it is read again.
    private static (nint status, uint flags, string head, short tab, bool gallows, ushort onPage, long at,
        (Said? said, PageContext context) set)
        _preview;
    /// <summary>
    /// How long a cached preview reading is reused before the status page is read again.
    /// </summary>
    private const long PreviewEveryMs = 500;
    /// <summary>
    /// Action ids passed to KeyBindings.Keys for the detail page's hints.
    /// </summary>
    private const int SkillsAction = 3, BackgroundAction = 49;
    /// <summary>
    /// Head, bonus function and inherit text of the status panel built this pass, or null when no
    /// preview set a panel. It is volatile because it is published from the poll thread.
    /// </summary>
    internal static volatile PageContext StatusContext;
    /// <summary>
    /// Reset at the start of each pass and set by PreviewPage when it builds rows. Poll clears
    /// StatusContext when this stays false.
    /// </summary>
    private static bool _panelShown;
    /// <summary>
    /// The inheritance node read in full on the previous pass, or 0. Changes to the chosen list are
    /// reported only while this still equals the node.
    /// </summary>
    private static IntPtr _inheritWork;
    /// <summary>
    /// Skill ids chosen as of the last inheritance read, diffed against the next read to name what
    /// was added or taken back.
    /// </summary>
    private static List<ushort> _inheritChosen = [];
    // Probe the game must have answered before the inheritance page reads costs against.
    private static IntPtr _maxHpAskedFor;
    /// <summary>
    /// Tick count when the max HP probe was sent, passed to PartyMaxHp.Since to ask for an answer
    /// newer than it.
    /// </summary>
    private static long _maxHpAskedAt;
    /// <summary>
    /// Upper bound on how long Inheritance stays silent waiting for the probe's answer before it
    /// reads costs without one.
    /// </summary>
    private const long MaxHpWaitMs = 400;
    /// <summary>
    /// Inheritance substates: 5 goes to TraitSelect, and anything below 8 other than 5 yields no
    /// reading.
    /// </summary>
    private const byte TraitListState = 5, SkillListState = 8;
    // The game's per-row bonus flag, kept out of the id before the record is looked up.
    private const int BonusTrait = 0x40000;
    /// <summary>
    /// Advanced Fusion cell state for the preview of a row. Advanced stays silent in it so Preview
    /// can read it.
    /// </summary>
    private const int AdvancedPreviewState = 5;
    /// <summary>
    /// Tab labels for up to six materials, matching the six-slot cap in AdvancedPreviewMaterials.
    /// </summary>
    private static readonly string[] Ordinals = ["1st", "2nd", "3rd", "4th", "5th", "6th"];
    /// <summary>
    /// Cursor row Advanced last read, or -1 once the list leaves states 4 and 5.
    /// AdvancedPreviewMaterials uses it to find the row being previewed.
    /// </summary>
    private static volatile int _advancedRow = -1;
    /// <summary>
    /// Network fusion states: offering a persona, the result list, and the status preview.
    /// </summary>
    private const int PubOffer = 8, PubCreate = 12, PubPreview = 15;
    /// <summary>
    /// Offered stock slot as of the last result-list read, or -1 outside that state. Network uses
    /// it to tell when the offering has changed.
    /// </summary>
    private static int _pubOffered = -1;
    /// <summary>
    /// CpdState values for the Compendium list and the register page.
    /// </summary>
    private const short CpdView = 4, CpdRegister = 11;
    /// <summary>
    /// Indexed by the sort value at CpdSortAt. Any value outside 0 to 2 reads as an empty word.
    /// </summary>
    private static readonly string[] CpdSorts = ["By Arcana", "By Level", "By ABC"];
    // The Compendium's sort and its All/Registered toggle.
    private const int CpdSortAt = 26048, CpdRegisteredOnly = 26054;
    /// <summary>
    /// Action ids whose bound keys are spoken in the Compendium intro, with Q, E and Tab as
    /// fallbacks.
    /// </summary>
    private const int TabLeftAction = 16, TabRightAction = 17, MenuAction = 2;
    /// <summary>
    /// Last sort value (in page) and toggle value (in row) seen on the list. The value (-1, -1) off
    /// the list makes the first reading after opening record them silently.
    /// </summary>
    private static (short page, short row) _cpdView = (-1, -1);
    /// <summary>
    /// Pending word for a sort or toggle change, put in front of the line until the same key comes
    /// round again.
    /// </summary>
    private static string _cpdNews;
    /// <summary>
    /// Key of the previous Compendium reading, used to retire _cpdNews once it has gone out.
    /// </summary>
    private static string _cpdNewsKey = "";

    /// <summary>
    /// Each construction starts its own poll thread, and every thread works on the same static
    /// fields.
    /// </summary>
    internal FusionScreens()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.FusionScreens" };
        _thread.Start();
    }

    /// <summary>
    /// Runs forever. Failures are logged, followed by a one-second pause.
    /// </summary>
    private void Poll()
    {
        // Key of the last reading spoken. Empty means nothing has been spoken, so the next reading
        // gets its intro.
        var said = "";
        while (true)
        {
            // Sleeps first, so a continue from any branch still waits 40 ms.
            Thread.Sleep(40);
            try
            {
                // Out of focus nothing is reset, so readings resume where they left off.
                if (!Utils.GameHasFocus()) continue;
                // The fusion screens are read only while this root task's work exists.
                var root = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCmbRoot"));
                if (root == IntPtr.Zero)
                {
                    // Off the fusion screens, all carried state is dropped and the panel is
                    // cleared, so re-entering starts fresh with intros.
                    said = "";
                    StatusContext = null;
                    IncenseUp = false;
                    Panel(null);
                    _inheritWork = 0;
                    _preview = default;
                    continue;
                }

                // Cleared before the readers run so only a preview built on this pass keeps
                // StatusContext.
                _panelShown = false;
                // Inheritance runs first and wins over every other reader when it answers.
                var inherit = Inheritance(root);
                // The first reader that answers is used. Incense comes before Preview, which also
                // answers while the status page is shown.
                var now = inherit ?? Incense(root) ?? Preview(root) ?? Picker(root) ?? Detain(root)
                    ?? Gallows(root) ?? ElectricChair(root) ?? Advanced(root) ?? Search(root)
                    ?? Network(root) ?? Register(root) ?? Compendium(root);
                // A preview served from cache sets _panelShown again itself, so its context
                // survives this line.
                if (!_panelShown) StatusContext = null;
                // Published for other components. It is false when nothing is read.
                IncenseUp = now?.Key.StartsWith("incense|", StringComparison.Ordinal) == true;
                // Called on null too, so a screen that goes quiet clears its panel.
                Panel(now);
                // With nothing to read, the next reading is treated as a new screen and gets its
                // intro.
                if (now is not { } n) { said = ""; continue; }
                // The same key as last spoken means the cursor has not moved, so nothing is said.
                if (n.Key == said) continue;
                // Compares the text before the first '|': "detain|3" after "detain|2" shares
                // "detain" and speaks the line only, while "pick6|0" after "pick4|0" differs and
                // speaks the intro too.
                var instant = said.Length > 0 && n.Key.Split('|')[0] == said.Split('|')[0];
                said = n.Key;
                Speech.SayAsync(instant ? n.Line : n.Intro + n.Line, true);
            }
            catch (Exception e)
            {
                // Cleared so other code does not act on an incense reading that may no longer
                // hold.
                IncenseUp = false;
                // A read that raced a frame and lost. Names the cause, for the log.
                Utils.LogError($"[Fusion] poll failed: {e.GetType().Name}: {e.Message}");
                // Backs off for a second after a failure before polling again.
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// Key identifies the reading, and the part before its first '|' names the screen. Rows is a
    /// factory run only when Panel actually sets the panel. Panel is the panel's name, and
    /// "incense" gets an extra ownership check.
    /// </summary>
    private readonly record struct Said(string Key, string Intro, string Line,
                                        Func<List<PanelCursor.Row>> Rows = null, string Panel = "");

    /// <summary>
    /// Head is the tab label, Extra the bonus function that is given a level threshold, and
    /// AfterLevel the inherit-count text.
    /// </summary>
    internal sealed record PageContext(string Head, Func<uint, string> Extra,
                                       string AfterLevel = null);

    /// <summary>
    /// Sets the menu panel from a reading with rows, or clears this class's panel when the reading
    /// has none.
    /// </summary>
    private static void Panel(Said? said)
    {
        // The incense panel is set again whenever another owner took the menu panel over.
        if (said is { Rows: { } rows } panel)
        {
            // Already showing this key: most panels are left alone, but the incense panel is set
            // again if another owner has taken the panel.
            if (panel.Key == _panelFor && (panel.Panel != "incense" || MenuPanel.Owns(PanelOwner)))
                return;
            // Rows are built here, only when the panel changes.
            MenuPanel.Set(PanelOwner, panel.Panel, rows());
            _panelFor = panel.Key;
            return;
        }
        if (_panelFor is not null)
        {
            MenuPanel.Clear(PanelOwner);
            _panelFor = null;
        }
    }

    // What a fusion produces: the game's result table, one 12-byte record per Persona with the
    // result's two-byte id at +0, or at +4 while the alarm is set. Zero where no such table
    // exists, so a read that misses just falls through to the tile's own words.
    private static unsafe ushort ElectricResult(int personaId, bool alarm, int column = -1)
    {
        IntPtr table = 0;
        ushort to = 0;
        // An explicit column wins. Otherwise the alarm picks +4 and its absence +0.
        int at = column >= 0 ? column : alarm ? 4 : 0;
        // Ids outside 1 to 1023 return 0. For id 5 without the alarm, the two bytes at table + 60
        // are read.
        if (personaId <= 0 || personaId >= 1024
            || !Utils.TryReadRaw(ElectricTable, &table, 8)
            || table < 0x10000
            || !Utils.TryReadRaw(table + personaId * 12 + at, &to, 2))
            return 0;
        return to;
    }

    // The fusion picker: each row beside the persona it will make with the one already chosen.
    private static unsafe Said? Picker(IntPtr root)
    {
        // Picker is the low spread cell whose state at +32 is 4 or 6, with 6 being the second
        // pick.
        var cell = TaskRegistry.FindNode("fclCmbLowSpread");
        var work = TaskRegistry.WorkOf(cell);
        int state = 0;
        if (work == 0 || !(Utils.TryReadRaw(work + CellUseItem, &state, 4)
                           && state is 4 or 6)) return null;
        // Gives the list's count and cursor, or nothing when the list can't be read.
        var row = VelvetData.MouseList(cell, 0x18);
        if (row is not { } r) return null;
        // The cursor row maps to the same index in PersonaData's stock list.
        var chosen = PersonaData.Get(r.cursor);
        if (chosen is not { } persona) return null;
        var side = VelvetData.Persona(persona);
        string makes = null;
        // The second pick only: the row's info word, bit 6 for the first Persona and bit 1 for
        // a new result, with the result's own record at +4.
        if (state == 6)
        {
            uint info = 0;
            // Row records are 148 bytes from work + 336, so cursor 2 reads the info word at work +
            // 632.
            var at = work + 336 + r.cursor * 148;
            if (!Utils.TryReadRaw(at, &info, 4)) return null;
            if ((info & 64) != 0) side += ", the first Persona";
            else if (PersonaData.At(at + 4) is { } result)
                side += ": makes " + (makes = ResultNote(result, (info & 2) != 0));
        }
        // Copied into locals for the row factory, which runs later in Panel.
        int cursor = r.cursor, count = r.count;
        var intro = VelvetData.Bubble(root);
        // The state in the key's prefix makes the move from first to second pick a new screen with
        // its intro. The "makes" note is split on ", " with "Makes " put before its first piece.
        return new Said($"pick{state}|{r.cursor}", intro != null ? intro + " " : "",
            $"{side}. {cursor + 1} of {count}.", () =>
            [
                VelvetData.Row(persona.Name, persona.Arcana, $"level {persona.Level}",
                                $"{cursor + 1} of {count}"),
                ..(makes is null ? []
                   : new[] { VelvetData.Row(makes.Split(", ").Select((s, i) =>
                                            i == 0 ? "Makes " + s : s).ToArray()) }),
                VelvetData.PlayerRow()
            ], $"pick{state}");
    }

    // The choosing list: each row with the same tile speech as the screen.
    private static unsafe Said? Detain(IntPtr root)
    {
        // The choosing list is the fusion cell in state 8 at +44.
        var cell = TaskRegistry.FindNode("fclCmbCell");
        var work = TaskRegistry.WorkOf(cell);
        int state = 0;
        if (work == 0 || !Utils.TryReadRaw(work + 44, &state, 4) || state != 8) return null;
        // Same list read as Picker's, with 32 as the second argument instead of 0x18.
        var row = VelvetData.MouseList(cell, CellUseItem);
        if (row is not { } r) return null;
        var persona = PersonaData.Get(r.cursor);
        if (persona is not { } at) return null;
        var intro = VelvetData.Bubble(root);
        return new Said($"detain|{r.cursor}", intro != null ? intro + " " : "",
                $"{VelvetData.Persona(at)}. {r.cursor + 1} of {r.count}.", () =>
                [
                    VelvetData.Row(at.Name, at.Arcana, $"level {at.Level}",
                                   $"{r.cursor + 1} of {r.count}"),
                    VelvetData.PlayerRow()
                ], "detain");
    }

    // The incense list: the item under the cursor, how many are owned, its description, and
    // the stats it would raise on the persona shown beside it.
    private static unsafe Said? Incense(IntPtr root)
    {
        // The same fusion cell as Detain, read here in states 18 or 32.
        var node = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCmbCell"));
        int palette = 0;
        if (node == 0 || !(Utils.TryReadRaw(node + 44, &palette, 4) && palette is CellIncense or CellUseItem))
            return null;
        var table = IntPtr.Zero;
        int personas = 0, skills = 0;
        short mode = -1, unseen = 0;
        // One 24-byte list entry: item id at +0, the id again as an int at +4, and per-stat raises
        // at +12 to +16.
        byte* entry = stackalloc byte[24];
        // The table pointer at +760 must be valid, its mode at +4 zero, and the counts at +8 and
        // +16 and the entry total at +0xD8000 readable.
        if (!Utils.TryReadRaw(node + 760, &table, 8) || table < 0x10000
            || !Utils.TryReadRaw(table + 4, &mode, 2) || mode != 0
            || !Utils.TryReadRaw(table + 8, &personas, 4) || !Utils.TryReadRaw(table + 16, &skills, 4)
            || !Utils.TryReadRaw(table + 0xD8000, &unseen, 2)) return null;
        // The cursor index is the sum of the two counts. With 3 and 2 it is 5, so the entry is
        // read from table + 144 and spoken as "6 of" the total.
        var at = personas + skills;
        // The entry total must be 1 to 256 before it is used as the bound.
        if (unseen < 1 || unseen > 256) return null;
        int total = unseen;
        if ((uint)at >= (uint)unseen
            || !Utils.TryReadRaw(table + (at + 1) * 24, entry, 24)) return null;
        var item = *(ushort*)entry;
        // The entry is used only when the int at +4 repeats the id and the item has a name.
        if (*(int*)(entry + 4) != item || ItemText.ItemName(item) is not { } name) return null;
        // Negative owned counts are spoken as 0.
        var have = Math.Max(0, ItemData.Owned(item));
        var description = ItemText.ItemDescription(item);
        var intro = VelvetData.Bubble(root);
        var prefix = intro != null ? intro + " " : "";
        // The persona on the status page and the stats the item raises, one entry per stat.
        string persona = null, stats = null, gain = null;
        // Persona details come only when the status page is shown and its fields read.
        if (PersonaStatusPage.ShownFlags(PersonaStatusPage.Work) is { } && PersonaStatusPage.Fields(PersonaStatusPage.Work) is { } page)
        {
            var target = ItemText.Name(4, page.id);
            if (target != null)
            {
                var arcana = PersonaData.Arcana(page.id);
                persona = arcana != null
                    ? $"{target}, {arcana}, level {page.level}"
                    : $"{target}, level {page.level}";
                // Current stats in StatNames order, for the persona row of the panel.
                stats = string.Join(", ", page.stats
                                           .Select((v, i) => $"{StatNames[i]} {v}"));
                List<string> gained = [];
                for (var i = 0; i < 5; i++)
                {
                    // Only raises from 1 to 19 are counted. A raise of 2 on Luck 30 gives "Luck
                    // 30, up 2".
                    var up = entry[12 + i];
                    if (up > 0 && up < 20) gained.Add($"{StatNames[i]} {page.stats[i]}, up {entry[12 + i]}");
                }
                if (gained.Count > 0) gain = $"{target}: " + string.Join(", ", gained);
            }
        }
        // The key includes owned count and gain, so using an item re-speaks. The shared "incense"
        // prefix keeps it to the line only.
        return new Said($"incense|{at}|{item}|{have}|{gain}", prefix, LineText(),
                () =>
                {
                    List<PanelCursor.Row> rows =
                        [VelvetData.Row(new[] { name, $"have {have}", $"{at + 1} of {total}" })];
                    if (gain is not null) rows.Add(VelvetData.Row(gain));
                    if (description is not null) rows.Add(VelvetData.Row(description));
                    if (persona is not null) rows.Add(VelvetData.Row(persona, stats));
                    rows.Add(VelvetData.PlayerRow());
                    return rows;
                }, "incense");

        // Shared by the spoken line. The description gets a period if it lacks end punctuation.
        string LineText() =>
            $"{name}, have {have}."
            + (gain is not null ? " " + gain + "." : "")
            + (description is not null ? " " + Ended(description) : "")
            + $" {at + 1} of {total}.";
    }

    // The gallows list: each row with whether it can be chosen now, and the pick marked once
    // the cost offer stands.
    private static unsafe Said? Gallows(IntPtr root)
    {
        // The gallows cell's state at +40 decides the reading. Other states leave it to Preview or
        // the readers after this one.
        var cell = TaskRegistry.FindNode("fclCmbGall");
        var work = TaskRegistry.WorkOf(cell);
        int state = 0;
        if (work == 0 || !Utils.TryReadRaw(work + 40, &state, 4) || state is not (5 or 7)) return null;
        var row = VelvetData.MouseList(cell, 0x18);
        if (row is not { } r) return null;
        // The page's own memory of its pick, laid down while the list is still choosing.
        if (state == 5) _gallowsChosen = r.cursor;
        var persona = PersonaData.Get(r.cursor);
        if (persona is not { } at) return null;
        var side = VelvetData.Persona(at);
        // Lockdown is checked by stock index, the same index the cursor uses.
        if (PersonaData.InLockdown(r.cursor)) side += ", not available";
        if (state == 7 && r.cursor == _gallowsChosen) side += ", selected";
        var intro = VelvetData.Bubble(root);
        int cursor = r.cursor, count = r.count;
        bool locked = PersonaData.InLockdown(cursor), chosen = state == 7 && cursor == _gallowsChosen;
        // The state in the key makes the move to 7 re-speak with the intro, now marked "selected"
        // where it matches.
        return new Said($"gallows{state}|{r.cursor}", intro != null ? intro + " " : "",
                $"{side}. {r.cursor + 1} of {r.count}.", () =>
                [
                    VelvetData.Row(at.Name, at.Arcana, $"level {at.Level}",
                                   locked ? "not available" : null,
                                   chosen ? "selected" : null, $"{cursor + 1} of {count}"),
                    VelvetData.PlayerRow()
                ], $"gallows{state}");
    }

    // The Electric Chair page: each persona with the item it becomes and the material it needs,
    // read from the game's result table, and the comparison pages handed on to Compare.
    private static unsafe Said? ElectricChair(IntPtr root)
    {
        // The page is read only in list state 7, the two verify states and the two comparison
        // states.
        var work = TaskRegistry.WorkOf(TaskRegistry.FindNode("FCL_CMB_ELECT_TASK"));
        int state = 0, palette = 0, tab = 0;
        IntPtr table = 0, persona = 0, results = 0;
        // The table pointer at +360 holds the list scroll at +32 and the row at +36, and their sum
        // is the cursor.
        if (work == 0 || !Utils.TryReadRaw(work + 40, &state, 4)
            || state is not (7 or StateVerify or StateVerifyNormal or StateCompareOpen or StateCompare)
            || !Utils.TryReadRaw(work + 360, &table, 8) || table < 0x10000
            || !Utils.TryReadRaw(table + 32, &palette, 4)
            || !Utils.TryReadRaw(table + 36, &tab, 4)) return null;
        var at = palette + tab;
        int count = 0;
        // Counts consecutive 24-byte slots from work + 64 that hold pointers, stopping at the
        // first invalid one or at 32.
        for (; count < 32 && Utils.TryReadRaw(work + 64 + count * 24, &persona, 8) && persona >= 0x10000; count++) { }
        // The cursor must fall within the counted slots before its persona pointer is used.
        if ((uint)at >= (uint)count
            || !Utils.TryReadRaw(work + 64 + at * 24, &persona, 8)) return null;
        if (PersonaData.At(persona) is not { } entered) return null;
        var line = VelvetData.Persona(entered);
        ushort result = 0, material = 0;
        // The normal-version verify state always reads the +0 column, even with the flag set.
        bool alarm = GameFlags.IsSet(FusionAlarm) == true && state != StateVerifyNormal;
        if (state == StateVerifyNormal) line = "Normal version. " + line;
        // Each persona has a 12-byte record: result item at +0 or +4, material at +8.
        var record = Utils.TryReadRaw(ElectricTable, &results, 8) && results >= 0x10000
                     && entered.Id is > 0 and < 1024
                         ? results + entered.Id * 12 : IntPtr.Zero;
        // A zero result item leaves flag null, so nothing is said about the result.
        var flag = record != 0
                   && Utils.TryReadRaw(record + (alarm ? 4 : 0), &result, 2) && result != 0
                       ? ItemText.ItemName(result) : null;
        // A name is kept only when the wielder is known. Known false reads "result unknown", and
        // no name at all says nothing.
        var will = flag != null ? ItemWielder.Known(result) : null;
        if (will != true) flag = null;
        // The material read needs only the record. A failed read leaves 0 and no material.
        if (record != 0) Utils.TryReadRaw(record + 8, &material, 2);
        var use = material != 0 ? ItemText.ItemName(material) : null;
        var intro = VelvetData.Bubble(root);
        var prefix = intro != null ? intro + " " : "";
        // Comparison needs a result with a known wielder. Without one the page yields no reading.
        if (state is StateCompareOpen or StateCompare)
        {
            return flag is not null ? Compare(work, prefix, at, result, flag) : null;
        }
        if (flag is not null) line += ", becomes " + flag;
        else if (will == false) line += ", result unknown";
        if (PersonaData.InLockdownAt(persona)) line += ", not available";
        // Verify states add the full detail parts, each given its own period.
        if (state is StateVerify or StateVerifyNormal)
        {
            List<string> parts = [];
            if (flag is not null) parts.AddRange(ItemParts(result, true, true));
            else if (will == false) parts.AddRange(new[] { "Cannot be created", "No known wielder" });
            if (use is not null)
                parts.Add($"Material: {use}, have {Math.Max(0, ItemData.Owned(material))}");
            if (parts.Count > 0) line += ". " + string.Join(" ", parts.Select(Ended));
        }
        var locked = PersonaData.InLockdownAt(persona);
        // Locals captured for the row factory, which runs later in Panel.
        int cursor = at, resultItem = result, materialItem = material;
        string shown = flag;
        // The alarm in the key re-speaks when the flag flips. TrimEnd removes a trailing period so
        // the line does not end with two.
        return new Said($"elect{state}|{at}|{alarm}", prefix, $"{line.TrimEnd('.')}. {at + 1} of {count}.",
                () =>
                {
                    List<PanelCursor.Row> rows =
                    [
                        VelvetData.Row(entered.Name, entered.Arcana, $"level {entered.Level}",
                                       locked ? "not available" : null,
                                       $"{cursor + 1} of {count}")
                    ];
                    if (shown is not null)
                        rows.Add(RowOf("Becomes " + shown, ItemParts(resultItem, true, true)));
                    else if (will == false)
                        rows.Add(VelvetData.Row("Result unknown", "Cannot be created",
                                                "No known wielder"));
                    if (use is not null)
                        rows.Add(RowOf("Material: " + use, ItemParts(materialItem, true, false)));
                    rows.Add(VelvetData.PlayerRow());
                    return rows;
                }, "elect");
    }

    // The comparison page: the result item against what the chosen party member wears in the
    // same slot, with each stat marked up or down against the worn one.
    private static unsafe Said? Compare(
        IntPtr work, string intro, int row, int item, string result)
    {
        // The board pointer at +384 gives the party slot, which must be 1 to 10 and have a name.
        // The empty block keeps 'who' in scope.
        IntPtr board = 0;
        int slot = 0;
        if ((Utils.TryReadRaw(work + 384, &board, 8) && board >= 0x10000
             && Utils.TryReadRaw(board, &slot, 4)) && slot is >= 1 and <= 10
             && Party.Name(slot) is { } who)
        { }
        else return null;
        // Bits 12 to 15 of the item id pick the equipment column. Item 0x2005 has bits 2 and maps
        // to column 3, and any unlisted value ends the reading.
        int column = (item >> 12 & 0xF) switch
        {
            0 => 0,
            8 => 1,
            1 => 2,
            2 => 3,
            7 => 4,
            _ => -1
        };
        if (column < 0) return null;
        var equipped = Party.Equipped(slot, column);
        var heldName = equipped > 0 ? ItemText.ItemName(equipped) : null;
        // A negative equipped value, or a worn item with no name, gives no reading. Zero means
        // nothing worn.
        if (equipped < 0 || (equipped > 0 && heldName is null)) return null;
        // The result is marked up or down only when something is worn to compare against.
        List<string> held = heldName is not null ? ItemParts(equipped, false, false) : [],
                     compared = ItemParts(item, false, false,
                                          against: heldName is null ? null : ItemData.Stats(equipped));
        // With nothing worn the spoken text reads "Equipped: nothing." before the result.
        string before = heldName is not null
                            ? string.Join(" ", new[] { heldName }.Concat(held).Select(Ended))
                            : "nothing.",
               after = $"{who}. Equipped: {before} Result: "
                       + string.Join(" ", new[] { result }.Concat(compared).Select(Ended));
        // The prefix "electcmp" differs from "elect…", so entering the comparison speaks the
        // intro. A change of slot re-speaks.
        return new Said($"electcmp|{row}|{slot}", intro, after,
                () =>
                [
                    VelvetData.Row(who),
                    heldName is not null ? RowOf("Equipped: " + heldName, held)
                                         : VelvetData.Row("Equipped: nothing"),
                    RowOf("Result: " + result, compared)
                ], "electcmp");
    }

    // An item's stats, effect, description, count owned and wielder. Against is the worn item's
    // own stats, which each stat is marked up or down against.
    private static List<string> ItemParts(int item, bool owned, bool stamp,
        List<(string label, int value)> against = null)
    {
        // Parts in order: stats, effect, description, owned count, wielder, with each part
        // included only when present or asked for.
        List<string> parts = [];
        var stats = ItemData.Stats(item);
        if (stats.Count > 0)
            parts.Add(string.Join(", ", stats.Select((s, i) =>
                $"{s.name} {s.value}"
                + (against is not null && i < against.Count && against[i].value != s.value
                            ? s.value > against[i].value ? " up" : " down"
                            : ""))));
        if (ItemData.Effect(item) is { } effect) parts.Add(effect);
        // The description is trimmed and its trailing periods dropped, and one that ends up empty
        // is left out.
        if (ItemText.ItemDescription(item)?.Trim().TrimEnd('.') is { Length: > 0 } desc)
            parts.Add(desc);
        if (owned) parts.Add($"Have {Math.Max(0, ItemData.Owned(item))}");
        if (stamp && ItemWielder.Stamp(item) is { Length: > 0 } who) parts.Add("Wielder: " + who);
        return parts;
    }

    private static PanelCursor.Row RowOf(string head, List<string> parts) =>
        VelvetData.Row([head, ..parts]);

    /// <summary>
    /// "Have 3" becomes "Have 3.", while text already ending in ".", "!" or "?" is left as it is.
    /// </summary>
    private static string Ended(string text) =>
        text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? text : text + ".";

    // The gallows page's own sub-state, or -1 where the page is not open.
    private static unsafe int GallowsState()
    {
        // Read by Preview to leave gallows states 5 and 7 to Gallows and to label state 8's tabs.
        var cell = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCmbGall"));
        int state = -1;
        return cell != 0 && Utils.TryReadRaw(cell + 40, &state, 4) ? state : -1;
    }

    /// <summary>
    /// Adds "new", "level too high" when above the level Party.Stats(1) reports, and "already
    /// owned" when in the first 12 stock slots.
    /// </summary>
    private static string ResultNote(PersonaData.Entry result, bool isNew)
    {
        var note = VelvetData.Persona(result);
        if (isNew) note += ", new";
        if (Party.Stats(1) is var (level, _, _) && result.Level > level) note += ", level too high";
        if (InStock(result.Id)) note += ", already owned";
        return note;
    }

    /// <summary>
    /// Scans stock slots 0 to 11 for the id.
    /// </summary>
    private static bool InStock(int personaId)
    {
        for (var i = 0; i < 12; i++)
            if (PersonaData.Get(i) is { } held && held.Id == personaId) return true;
        return false;
    }

    // The persona status page beside a fusion: which column is shown (a material or the result)
    // and, on the result, the bonus EXP and the skills it may inherit.
    private static unsafe Said? Preview(IntPtr root)
    {
        // Nothing is read unless the status page reports shown flags.
        var status = PersonaStatusPage.Work;
        if (PersonaStatusPage.ShownFlags(status) is not { } flags) return null;
        var cell = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCmbLowSpread"));
        int mode = 0;
        // With a picker cell present it must be in mode 7 or 9. With no cell at all, the stock,
        // network, gallows and Advanced previews remain possible.
        if (cell != 0 && (!Utils.TryReadRaw(cell + 32, &mode, 4) || mode is not (PreviewState or PickerStatsState))) return null;
        int gallows = GallowsState();
        // Gallows states 5 and 7 belong to Gallows, so the preview stays silent.
        if (gallows is 5 or 7) return null;
        bool stock = cell == 0 && (flags & StockPageBit) == 0
            && TaskRegistry.FindNode("fclCmbSearch") != 0;
        ushort onCombine = 0;
        // The persona id on the status page at +66, checked against the Advanced tab's material.
        Utils.TryReadRaw(status + 66, &onCombine, 2);
        int advanced = cell == 0 ? AdvancedPreviewMaterials(onCombine, VelvetData.Tab(root)) : -1;
        // The tab is read only where tabs have meaning. Elsewhere it is -1 and the head is empty.
        short tab = (cell != 0 && mode == PreviewState) || stock || gallows == 8
                    || PublicState() == PubPreview || advanced > 0
            ? VelvetData.Tab(root) : (short)-1;
        // Gallows tabs are Sacrifice and Result. With 3 Advanced materials, tabs 0 to 2 read 1st
        // to 3rd and tab 3 reads Result. Otherwise tabs read 1st, 2nd and Result.
        string head = gallows == 8 ? tab switch { 0 => "Sacrifice", 1 => "Result", _ => "" }
            : advanced > 0
                ? tab switch
                {
                    var t when t >= 0 && t < advanced && t < Ordinals.Length => Ordinals[t],
                    var t when t == advanced => "Result",
                    _ => ""
                }
            : tab switch { 0 => "1st", 1 => "2nd", 2 => "Result", _ => "" };
        // Only the Result tab gets a bonus function, the gallows one or the confidant one.
        var loss = head == "Result";
        Func<uint, string> bonus = loss ? gallows == 8 ? GallowsBonus : ConfidantBonus : null;
        long now = Environment.TickCount64;
        ushort onLoss = 0;
        // The same +66 id, stored in the cache so a different persona on the page forces a fresh
        // read.
        Utils.TryReadRaw(status + 66, &onLoss, 2);
        // The cache serves only the same page, flags, head, tab, gallows mode and persona, and
        // only for under 500 ms.
        if (_preview.set.said is { } cached
            && _preview.status == status && _preview.flags == flags && _preview.head == head
            && _preview.tab == tab && _preview.gallows == (gallows == 8) && _preview.onPage == onLoss
            && now - _preview.at < PreviewEveryMs)
        {
            // The cached reading lends its context again, as a fresh read would have set it.
            if (_preview.set.context is { } context) { StatusContext = context; _panelShown = true; }
            // Key hints and the description are still applied to a cached reading, so both respond
            // within a pass.
            return WithLook(CpdPageKeys(cached), status, flags);
        }
        // A fresh read, which may set StatusContext and _panelShown itself.
        var page = PreviewPage(status, flags, head, tab, gallows, loss, bonus);
        // The context is cached only if this read actually built the panel.
        _preview = (status, flags, head, tab, gallows == 8, onLoss, now, (page, _panelShown ? StatusContext : null));
        return WithLook(CpdPageKeys(page), status, flags);
    }

    /// <summary>
    /// Adds the description to a preview reading. Background readings are returned unchanged.
    /// </summary>
    private static Said? WithLook(Said? said, IntPtr status, uint sflags)
    {
        if (said is not { } reading || reading.Key.StartsWith("background|")) return said;
        // Outside the Compendium's detail page a silhouette gets no description. On the detail
        // page it always may.
        var note = (!OnCompendiumPage() && Silhouette(status))
            ? null : PersonaDescriptions.OnPage(status, sflags);
        return note is null ? said : reading with { Line = PersonaLooks.After(reading.Line, note) };
    }

    private static bool OnCompendiumPage() =>
        CpdState(TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCmbCpd"))) == CpdPage;

    // A persona above the party's level, or one that cannot be checked against it, is shown
    // as a silhouette.
    internal static bool Silhouette(IntPtr status) =>
        PersonaStatusPage.Fields(status) is { } fields
        && Party.Stats(1) is var (level, _, _)
            ? fields.level > level
            : true;

    // The Compendium's detail page: its keys follow the first reading once after it opens.
    private static Said? CpdPageKeys(Said? said)
    {
        // Spoken key names fall back to N, Ctrl and Space when no binding is reported.
        string K(int action, string fallback) => KeyBindings.Keys(action) ?? fallback;
        // Off the detail page the flag resets, so the next opening gets the hints once.
        if (CpdState(TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCmbCpd"))) != CpdPage)
        {
            _cpdPageOpen = false;
            return said;
        }
        // Hints are added to the first non-background reading after the page opens, and not again
        // until it closes.
        if (_cpdPageOpen || said is not { } reading || reading.Key.StartsWith("background|")) return said;
        _cpdPageOpen = true;
        return reading with
        {
            Line = reading.Line + $" {K(SkillsAction, "N")}: skills."
                                + $" {K(BackgroundAction, "Ctrl")}: Background."
                                + $" {K(0, "Space")}: Buy."
        };
    }

    /// <summary>
    /// Builds the status preview's reading and, when rows come back, the panel context.
    /// </summary>
    private static Said? PreviewPage(IntPtr status, uint sflags, string head,
        short tab, int gallows, bool resultTab, Func<uint, string> bonus)
    {
        // No reading from the status page gives no preview.
        if (PersonaStatusPage.Read(status, sflags, head, bonus, false) is not (var read, var body))
            return default;
        // Background readings use the page's own key and body, with no tab or panel context.
        if (read.StartsWith("background|")) return new Said(read, "", body);
        // The tab in the key makes switching tabs re-speak even when the page text is the same.
        var key = $"preview|{tab}|{read}";
        // The count of skills the fusion will inherit is spoken only on a fusion's result.
        Func<uint, string> extra = bonus;
        // The inherit count is added only on a fusion's Result tab, never on the gallows page.
        var toInherit = resultTab && gallows != 8 ? InheritCount() : null;
        var rows = BattlePanels.PersonaRows(status, sflags, head, extra, toInherit, true);
        // With no rows the body is spoken and no context is set, so Poll clears StatusContext.
        if (rows is not { Count: > 0 }) return new Said(key, "", body);
        StatusContext = new(head, bonus, toInherit);
        _panelShown = true;
        // The spoken line is the first row's text.
        return new Said(key, "", rows[0].Text);
    }

    // How many skills this fusion may inherit, from the combine work's +1334.
    private static unsafe string InheritCount()
    {
        // The combine work's pointer at +40 leads to the count at +1334.
        var node = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCombine"));
        IntPtr work = 0;
        short count = 0;
        if (node == 0 || !Utils.TryReadRaw(node + 40, &work, 8) || work < 0x10000
            || !Utils.TryReadRaw(work + 1334, &count, 2)) return null;
        // Counts outside 1 to 8 give no text.
        if (count is < 1 or > 8) return null;
        // One is singular: "1 skill to inherit", otherwise "3 skills to inherit".
        return count == 1 ? "1 skill to inherit" : $"{count} skills to inherit";
    }

    // The bonus EXP the combine work holds at +700, and whether it reaches the next level.
    private static unsafe string ConfidantBonus(uint next)
    {
        // The EXP value at +700 must be 1 to 9,999,999. With 1,500 and a threshold of 1,200 it
        // reads "Confidant bonus 1,500 EXP, level up", and a threshold of 0 never adds "level up".
        var node = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCombine"));
        uint money = 0;
        if (node == 0 || !Utils.TryReadRaw(node + 700, &money, 4) || money >= 10000000 || money == 0) return null;
        return $"Confidant bonus {money:N0} EXP"
               + (money >= next && next > 0 ? ", level up" : "");
    }

    /// <summary>
    /// Reads the same value as ConfidantBonus, worded for the gallows result.
    /// </summary>
    private static unsafe string GallowsBonus(uint next)
    {
        var node = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCombine"));
        uint money = 0;
        if (node == 0 || !Utils.TryReadRaw(node + 700, &money, 4) || money >= 10000000 || money == 0) return null;
        return $"bonus EXP {money:N0}"
               + (money >= next && next > 0 ? ", level up" : "");
    }

    // The inheritance page: the skill under the cursor with its cost, whether it is chosen,
    // and each change to the chosen list spoken as it happens.
    private static unsafe Said? Inheritance(IntPtr root)
    {
        // The skill-add task's presence decides the page. Without it the probe and the chosen list
        // are forgotten.
        var node = TaskRegistry.WorkOf(TaskRegistry.FindNode("SHD_PERSONA_SKILL_ADD"));
        if (node == 0)
        {
            _maxHpAskedFor = 0;
            // The chosen list is reset only when a node had been tracked.
            if (_inheritWork != 0) { _inheritWork = 0; _inheritChosen = []; }
            return null;
        }
        byte substate = 0;
        // The substate byte at +2 picks the trait list, the skill list, or nothing.
        if (!Utils.TryReadRaw(node + 2, &substate, 1)) return null;
        if (substate == TraitListState) return TraitSelect(node);
        if (substate < SkillListState) return null;
        IntPtr table = 0;
        int count = 0;
        int current = 0;
        int popup = 0;
        ushort palette = 0, highlight = 0;
        // Table pointer, list length, number to choose, number chosen, scroll and highlight, and
        // the reading fails if any one of them can't be read.
        if (!(Utils.TryReadRaw(node + 24, &table, 8) && table >= 0x10000
              && Utils.TryReadRaw(node + 48, &count, 4)
              && Utils.TryReadRaw(node + 52, &current, 4)
              && Utils.TryReadRaw(node + 92, &popup, 4)
              && Utils.TryReadRaw(node + 106, &palette, 2)
              && Utils.TryReadRaw(node + 108, &highlight, 2))) return null;
        // The cursor record is scroll plus highlight.
        var record = palette + highlight;
        // Count is the list length and must be 1 to 64. The cursor record must fall inside it, and
        // the chosen count must be 0 to 8.
        if (count <= 0 || count > 64 || record >= count || popup < 0 || popup > 8) return null;
        var now = Environment.TickCount64;
        // A new node sends the max HP probe once. The node remembered as asked stops it from
        // repeating on later passes.
        if (node != _inheritWork && node != _maxHpAskedFor)
        {
            _maxHpAskedFor = node;
            _maxHpAskedAt = now;
            PartyMaxHp.Ask(1);
        }
        // An answer newer than the probe, or null while none has come.
        var seen = PartyMaxHp.Since(1, _maxHpAskedAt);
        // For up to 400 ms on a fresh node nothing is read. After that costs are read with no
        // answer.
        if (seen is null && node == _maxHpAskedFor && now - _maxHpAskedAt < MaxHpWaitMs)
            return null;
        List<ushort> chosen = [];
        // Chosen skill ids are two bytes each from +74, and a failed read drops that slot.
        for (var i = 0; i < popup; i++)
        {
            ushort it = 0;
            if (Utils.TryReadRaw(node + 74 + i * 2, &it, 2)) chosen.Add(it);
        }
        ushort card = 0;
        // The skill id sits at +2 of the cursor's 12-byte table record. A skill with no name gives
        // no reading.
        if (!(Utils.TryReadRaw(table + record * 12 + 2, &card, 2) && ItemText.Name(1, card) is { } name))
            return null;
        // The intro is spoken only when the screen prefix changes, so it comes once on opening.
        var intro = "Skill select. Which skills do you want to inherit? Choose "
                    + current + ". ";
        // The chosen list is diffed only on the same node. Choosing skill 12 after [5] reports
        // skill 12 "chosen, 2 of" the number to choose.
        if (node == _inheritWork && !chosen.SequenceEqual(_inheritChosen))
        {
            var added = chosen.Except(_inheritChosen).ToList();
            var back = _inheritChosen.Except(chosen).ToList();
            _inheritChosen = chosen;
            var verb = added.Count > 0 ? " chosen" : " taken back";
            // The first added id is named, or else the first removed, or else the cursor's skill.
            var shown = added.Count > 0 ? added[0] : back.Count > 0 ? back[0] : card;
            var who = ItemText.Name(1, shown) ?? name;
            return new Said($"inherit|{record}|{popup}",
                    intro, $"{who}{verb}, {popup} of {current}.", null, "");
        }
        // Remembered so the next pass can diff against this node's list.
        _inheritWork = node;
        _inheritChosen = chosen;
        var line = name;
        // The cost text is worked out with the probe's answer, which may be null.
        if (PersonaSkillCursor.Cost(card, seen) is { } cost)
            line += ", " + cost;
        if (chosen.Contains(card)) line += ", chosen";
        line += $". {record + 1} of {count}.";
        // Extra text for the skill from message table 8, added after the position.
        var note = MessagePanel.ReadMessage(8, card);
        if (note is not null) line += " " + note;
        return new Said($"inherit|{record}|{popup}", intro, line, null, "");
    }

    // One trait of the trait list, with the bonus marked and the trait's own description.
    private static unsafe Said? TraitSelect(IntPtr work)
    {
        // The trait title pointer is at +56 and the count at +64, which must be 1 to 8, with
        // scroll and cursor at +110 and +112.
        IntPtr title = 0;
        int count = 0, id = 0;
        short first = 0, step = 0;
        if (!(Utils.TryReadRaw(work + 56, &title, 8) && title >= 0x10000
              && Utils.TryReadRaw(work + 64, &count, 4) && count is >= 1 and <= 8
              && Utils.TryReadRaw(work + 110, &first, 2) && Utils.TryReadRaw(work + 112, &step, 2))) return null;
        // Scroll plus cursor gives the row, whose id is four bytes at title + row × 4.
        var row = first + step;
        if ((uint)row >= (uint)count || !Utils.TryReadRaw(title + row * 4, &id, 4)) return null;
        // An id of 0x40007 reads as a bonus and is looked up as 7.
        var bonus = (id & BonusTrait) != 0;
        if (PersonaData.TraitOfId(id & ~BonusTrait) is not var (trait, note)) return null;
        // The work address in the key keeps readings of different trait lists apart.
        return new Said($"trait|{work:X}|{row}|{id}", "Select Trait. Which trait will you select? ",
                $"{trait}{(bonus ? ", bonus" : "")}. {row + 1} of {count}."
                + (note is not null ? " " + note : ""), null, "");
    }

    // How many materials the Advanced Fusion preview of the last read row holds, or -1 where
    // the persona on show is not the one on that tab.
    private static unsafe int AdvancedPreviewMaterials(ushort onPage, short tab)
    {
        // The high spread cell must be in preview state 5, and _advancedRow must name a row from 0
        // to 47.
        var combine = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCmbHighSpread"));
        IntPtr record = 0;
        int palette = 0;
        int index = _advancedRow;
        ushort rowId = 0;
        // Row blocks are 0x2C0 bytes from +0xC10, the same blocks Advanced reads. The pointer at
        // +32 of each leads to a record whose first id is the result.
        if (combine == 0 || (uint)index >= 48 || tab < 0
            || !Utils.TryReadRaw(combine + CellUseItem, &palette, 4) || palette != AdvancedPreviewState
            || !Utils.TryReadRaw(combine + 0xC10 + index * 0x2C0 + CellUseItem, &record, 8) || record < 0x10000
            || !Utils.TryReadRaw(record, &rowId, 2)) return -1;
        ushort card = 0;
        int count = 0;
        // Materials are two-byte ids from record + 12, up to six, ending at the first zero. The
        // one at the tab's position is kept.
        for (; count < 6; count++)
        {
            ushort material = 0;
            if (!Utils.TryReadRaw(record + 12 + count * 2, &material, 2) || material == 0) break;
            if (count == tab) card = material;
        }
        // The tab just past the materials is the result.
        if (tab == count) card = rowId;
        // With 3 materials and tab 1, the second material must be the persona on the page. Fewer
        // than 2 materials or a mismatch gives -1.
        if (count < 2 || tab > count || onPage != card) return -1;
        return count;
    }

    // Advanced Fusion's list: the row under the cursor with the record's own materials, each
    // named with whether it is held or how it can be had.
    private static unsafe Said? Advanced(IntPtr root)
    {
        // The list is read in state 4. State 5 keeps the remembered row for the preview but reads
        // nothing here.
        var cell = TaskRegistry.FindNode("fclCmbHighSpread");
        var work = TaskRegistry.WorkOf(cell);
        int palette = 0;
        bool ready = work != 0 && Utils.TryReadRaw(work + 32, &palette, 4)
            && palette is 4 or 5;
        if (!ready) _advancedRow = -1;
        if (!ready || palette != 4) return null;
        var row = VelvetData.MouseList(cell, 0x18);
        // The cursor must be a row from 0 to 47, matching the preview's bound.
        if (row is not { } r || (uint)r.cursor >= 48) return null;
        var at = r.cursor;
        _advancedRow = at;
        // The row's persona sits in 48-byte records from +40.
        if (PersonaData.At(work + 40 + at * 48) is not { } entry) return null;
        // The row's 704-byte info block, the same block AdvancedPreviewMaterials reads.
        var info = work + 3088 + at * 704;
        IntPtr materials = 0;
        int pair = 0;
        uint cost = 0;
        // A failed read leaves 0, so no price is offered.
        Utils.TryReadRaw(info + 136, &pair, 4);
        Utils.TryReadRaw(info + 140, &cost, 4);
        List<string> mats = [];
        var stock = PersonaData.StockLevels();
        ushort mythic = 0;
        // Materials are listed only when the record's first id is the row's own persona.
        if (Utils.TryReadRaw(info + CellUseItem, &materials, 8) && materials >= 0x10000
            && Utils.TryReadRaw(materials, &mythic, 2) && mythic == entry.Id)
            for (var slot = 0; slot < 6; slot++)
            {
                ushort id = 0;
                if (!Utils.TryReadRaw(materials + 12 + slot * 2, &id, 2) || id == 0) break;
                // The price is passed only when the pair word is 1. Otherwise registered materials
                // carry no price.
                mats.Add(Material(id, stock, pair == 1 ? cost : 0u));
            }
        List<string> head = new() { entry.Name, entry.Arcana, $"level {entry.Level}" };
        if (!PersonaData.Registered(entry.Id)) head.Add("new");
        if (stock.ContainsKey(entry.Id)) head.Add("owned");
        if (Party.Stats(1) is var (level, _, _) && entry.Level > level) head.Add("level too high");
        // Null parts, such as a missing arcana, are dropped before joining.
        var line = $"{string.Join(", ", head.Where(h => h != null))}. {r.cursor + 1} of {r.count}.";
        if (mats.Count > 0) line += " Needs " + string.Join("; ", mats) + ".";
        var intro = VelvetData.Bubble(root);
        // The position is added after the line, so it appears only in the panel's head row.
        head.Add($"{r.cursor + 1} of {r.count}");
        return new Said($"advanced|{at}|{entry.Id}", intro != null ? intro + " " : "", line,
                () =>
                [
                    VelvetData.Row([.. head]),
                    NeedsRow(mats),
                    VelvetData.PlayerRow()
                ], "advanced");
    }

    // The Needs line as a row, with the materials as the sub-selectable breakdown under it.
    private static PanelCursor.Row NeedsRow(List<string> needs) => needs.Count == 0
        ? VelvetData.Row("No materials shown")
        : new("Needs " + string.Join("; ", needs) + ".", needs);

    /// <summary>
    /// Describes one material: name or "Persona {id}", arcana, then either the owned level or the
    /// base level with where it can be had.
    /// </summary>
    private static string Material(int id, Dictionary<int, int> stock, uint summonCost)
    {
        var what = ItemText.Name(4, id) ?? $"Persona {id}";
        List<string> parts = [what];
        if (PersonaData.Arcana(id) is { } arcana) parts.Add(arcana);
        if (stock.TryGetValue(id, out var owned))
        {
            parts.Add($"level {owned}");
            parts.Add("you have it");
        }
        else
        {
            if (PersonaData.BaseLevel(id) is { } level) parts.Add($"level {level}");
            // A registered material with price 12000 reads "from the compendium for 12,000 yen".
            // One that is not registered and not owned reads "you don't have it".
            parts.Add(PersonaData.Registered(id)
                ? summonCost > 0 ? $"from the compendium for {summonCost:N0} yen"
                                 : "from the compendium"
                : "you don't have it");
        }
        return string.Join(", ", parts);
    }

    // The fusion search list: the result under the cursor with the two personas it is made from.
    private static Said? Search(IntPtr root)
    {
        // Search results are 632-byte records from +28, with the result at the start and its two
        // materials at +48 and +96.
        var cell = TaskRegistry.FindNode("fclCmbSearch");
        var work = TaskRegistry.WorkOf(cell);
        (int count, int cursor)? row = work != 0
            ? VelvetData.MouseList(cell, 0x18) : null;
        // Needs both a readable list and a persona at the cursor's record.
        if (row is not { } r || PersonaData.At(work + 28 + r.cursor * 632) is not { } result)
            return null;
        var stock = PersonaData.StockLevels();
        List<string> head = new() { result.Name, result.Arcana, $"level {result.Level}" };
        if (!PersonaData.Registered(result.Id)) head.Add("new");
        if (Party.Stats(1) is var (level, _, _) && result.Level > level) head.Add("level too high");
        List<string> mats = [];
        foreach (var slot in new[] { 48, 96 })
            if (PersonaData.At(work + 28 + r.cursor * 632 + slot) is { } material)
                mats.Add(Material(material.Id, stock, 0));
        var line = $"{string.Join(", ", head.Where(h => h != null))}. {r.cursor + 1} of {r.count}.";
        if (mats.Count > 0) line += " Needs " + string.Join("; ", mats) + ".";
        var intro = VelvetData.Bubble(root);
        head.Add($"{r.cursor + 1} of {r.count}");
        return new Said($"search|{r.cursor}|{result.Id}", intro != null ? intro + " " : "", line,
                () =>
                [
                    VelvetData.Row([.. head]),
                    NeedsRow(mats),
                    VelvetData.PlayerRow()
                ], "search");
    }

    // The network fusion page's own state, or -1 off the screen.
    private static unsafe int PublicState()
    {
        // Read by Preview to label the network preview's tabs.
        var work = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCmbPublic"));
        int state = -1;
        return work == 0 || !Utils.TryReadRaw(work + 40, &state, 4) ? -1 : state;
    }

    // The network fusion: the persona offered, then each result with the persona it is made
    // with. The offering is spoken again whenever it changes.
    private static unsafe Said? Network(IntPtr root)
    {
        // Reads the network fusion page in its offer or create state.
        var cell = TaskRegistry.FindNode("fclCmbPublic");
        var work = TaskRegistry.WorkOf(cell);
        int state = 0;
        // Outside the create state the offering is forgotten, so the next visit starts with the
        // full intro.
        if (work == 0 || !Utils.TryReadRaw(work + 40, &state, 4) || state != PubCreate) _pubOffered = -1;
        if (work == 0 || state is not (PubOffer or PubCreate)) return null;
        var row = VelvetData.MouseList(cell, CellUseItem);
        if (row is not { } r) return null;
        var intro = VelvetData.Bubble(root);
        var prefix = intro != null ? intro + " " : "";
        // The offer list reads stock personas by cursor.
        if (state == PubOffer)
        {
            if (PersonaData.Get(r.cursor) is not { } offer) return null;
            return new Said($"puboffer|{r.cursor}", prefix,
                    $"{VelvetData.Persona(offer)}. {r.cursor + 1} of {r.count}.", () =>
                    [
                        VelvetData.Row(offer.Name, offer.Arcana, $"level {offer.Level}",
                                       $"{r.cursor + 1} of {r.count}"),
                        VelvetData.PlayerRow()
                    ], "puboffer");
        }
        var cursor = -1;
        // The result list has at most six rows.
        if ((uint)r.cursor >= 6) return null;
        // Offered stock slot at +0x1994, the result in 148-byte rows from +344 (+4), and the other
        // persona in 48-byte rows from +0x19A8.
        if (Utils.TryReadRaw(work + 0x1994, &cursor, 4) && PersonaData.Get(cursor) is { } mine
            && PersonaData.At(work + 344 + r.cursor * 148 + 4) is { } received
            && PersonaData.At(work + 0x19A8 + r.cursor * 48) is { } theirs)
        {
            List<string> head = new() { received.Name, received.Arcana, $"level {received.Level}" };
            if (!PersonaData.Registered(received.Id)) head.Add("new");
            if (PersonaData.StockLevels().ContainsKey(received.Id)) head.Add("owned");
            if (Party.Stats(1) is var (level, _, _) && received.Level > level) head.Add("level too high");
            var heart = "with " + VelvetData.Persona(theirs);
            var offering = "Offering " + VelvetData.Persona(mine);
            var line = $"{string.Join(", ", head.Where(h => h != null))}; {heart}. {r.cursor + 1} of {r.count}.";
            // The first entry gets the bubble. A later change of offering drops it. The offering's
            // slot in the key prefix makes Poll speak this intro again whenever the slot changes.
            var said = (_pubOffered >= 0 && _pubOffered != cursor ? "" : prefix) + offering + ". ";
            _pubOffered = cursor;
            head.Add($"{r.cursor + 1} of {r.count}");
            return new Said($"pubcreate{cursor}|" + $"{r.cursor}|{received.Id}|{theirs.Id}",
                    said, line, () =>
                    [
                        VelvetData.Row([.. head]),
                        VelvetData.Row("With " + theirs.Name, theirs.Arcana, $"level {theirs.Level}"),
                        VelvetData.Row([.. offering.Split(", ")]),
                        VelvetData.PlayerRow()
                    ], $"pubcreate{cursor}");
        }
        return null;
    }

    /// <summary>
    /// The Compendium task's state short at +44, or -1 when the task is absent or unreadable.
    /// </summary>
    private static unsafe short CpdState(IntPtr work)
    {
        short mode = -1;
        return work == 0 || !Utils.TryReadRaw(work + 44, &mode, 2) ? (short)-1 : mode;
    }

    // The Compendium's register page: the persona under the cursor.
    private static unsafe Said? Register(IntPtr root)
    {
        // Only in the register state.
        var work = TaskRegistry.WorkOf(TaskRegistry.FindNode("fclCmbCpd"));
        if (CpdState(work) != CpdRegister) return null;
        int got = 0, selected = 0;
        short table = 0;
        short offset = 0;
        // Up to 13 entries at +26376, with scroll and cursor at +26384 and +26386 summed for the
        // selection.
        if (!(Utils.TryReadRaw(work + 26376, &got, 4) && got > 0 && got <= 13
              && Utils.TryReadRaw(work + 26384, &table, 2)
              && Utils.TryReadRaw(work + 26386, &offset, 2))) return null;
        selected = table + offset;
        IntPtr entry = 0;
        // Entries are 8-byte persona pointers from +26272.
        if ((uint)selected >= (uint)got
            || !Utils.TryReadRaw(work + 26272 + selected * 8, &entry, 8) || entry < 0x10000
            || PersonaData.At(entry) is not { } persona) return null;
        var prefix = "Register Personas. ";
        var intro = VelvetData.Bubble(root);
        // "Register Personas." always leads the intro, with the bubble after it when present.
        return new Said($"register|{selected}|{persona.Id}", intro != null ? prefix + intro + " " : prefix,
                $"{VelvetData.Persona(persona)}. {selected + 1} of {got}.", null, "");
    }

    // The Compendium list: the game's 56-byte rows (+2 id, +4 level, +48 price, +52
    // unregistered flag), with the sort and the All/Registered toggle announced once when
    // either changes.
    private static unsafe Said? Compendium(IntPtr root)
    {
        // Only the list state is read. Its rows are 56 bytes, passed as the list read's second
        // argument.
        var cell = TaskRegistry.FindNode("fclCmbCpd");
        var work = TaskRegistry.WorkOf(cell);
        (int count, int cursor)? row = CpdState(work) == CpdView
            ? VelvetData.MouseList(cell, 56) : null;
        // Leaving the list forgets the sort, the toggle and any pending news.
        if (row is not { } r) { _cpdView = (-1, -1); _cpdNews = null; return null; }
        // Being on the list means the detail page is closed, so its hints will show on the next
        // opening.
        _cpdPageOpen = false;
        const int SortAt = CpdSortAt, RegisteredAt = CpdRegisteredOnly;
        short sort = 0, registered = 0;
        // Failed reads leave 0, which reads as the first sort and "All Personas".
        Utils.TryReadRaw(work + SortAt, &sort, 2);
        Utils.TryReadRaw(work + RegisteredAt, &registered, 2);
        var sortWord = (uint)sort < (uint)CpdSorts.Length ? CpdSorts[sort] : "";
        var registeredWord = registered != 0 ? "Registered Only" : "All Personas";
        // A change to either is announced once, with the opening page's own value left unmentioned.
        if (sort != _cpdView.page || registered != _cpdView.row)
        {
            // The first reading after opening only records values. When both change at once, the
            // sort is announced.
            if (_cpdView.page >= 0) _cpdNews = sort != _cpdView.page ? sortWord : registeredWord;
            _cpdView = (sort, registered);
        }
        // Row n sits at work + 56 + n × 56, so the first row starts at +56.
        var entry = work + 56 + r.cursor * 56;
        byte* blob = stackalloc byte[56];
        if (!Utils.TryReadRaw(entry, blob, 56)) return null;
        int id = *(ushort*)(blob + 2);
        var level = *(ushort*)(blob + 4);
        uint yen = *(uint*)(blob + 48);
        var unregistered = *(ushort*)(blob + 52) != 0;
        var arcana = PersonaData.Arcana(id) ?? "";
        // Unregistered rows have no name and are described by arcana and level alone.
        var name = unregistered ? null : ItemText.Name(4, id) ?? $"Persona {id}";
        byte pattern = 0;
        // The display byte at +26050. When it is 1, rows show the Electric Chair result item
        // instead of the name.
        Utils.TryReadRaw(work + 26050, &pattern, 1);
        var alarm = GameFlags.IsSet(FusionAlarm) is true;
        // A result item is looked up only in that display and only for registered personas.
        ushort arranged = pattern == 1 && !unregistered
            ? ElectricResult(id, alarm) : (ushort)0;
        // An item is named only when its wielder is known. Otherwise it reads "Unknown".
        var item = arranged != 0 && ItemWielder.Known(arranged) is true
            ? ItemText.ItemName(arranged) : null;
        var yenWord = $"{yen:N0} yen";
        // Display 1 gives the item (or "Unknown") with the price, or just "Unknown" when
        // unregistered. Otherwise an unregistered row gives arcana and level, and a registered one
        // name, arcana, level and price.
        var best = unregistered ? $"{arcana}, level {level}, not registered" : null;
        if (pattern == 1)
            best = !unregistered
                ? $"{item ?? "Unknown"}, {yenWord}"
                : "Unknown";
        var line = best ?? $"{name}, {arcana}, level {level}, {yenWord}";
        line += $". {r.cursor + 1} of {r.count}.";
        var money = VelvetData.MoneyText();
        // Money is spoken only on registered rows.
        if (money is { } wallet && !unregistered)
            line += " You have " + wallet + ".";
        var tabs = $"{KeyBindings.Keys(TabLeftAction) ?? "Q"} and {KeyBindings.Keys(TabRightAction) ?? "E"}";
        var oneKey = KeyBindings.Keys(MenuAction) ?? "Tab";
        var bubble = VelvetData.Bubble(root);
        var intro = $"Compendium. {sortWord}, {registeredWord}. {tabs}: the sort. {oneKey}: "
                    + "all or registered. " + (bubble != null ? bubble + " " : "");
        int cursor = r.cursor, count = r.count;
        // The money is in the key, so a purchase re-speaks the row.
        var key = $"cpd|{sort}|{registered}|{pattern}|{r.cursor}|{id}|{money}";
        // The news goes in front of the line while the key differs from the last one. When the
        // same key comes again the news is dropped, and Poll does not repeat a key it has already
        // spoken.
        if (_cpdNews is not null)
        {
            if (key == _cpdNewsKey) _cpdNews = null;
            else line = _cpdNews + ". " + line;
        }
        _cpdNewsKey = key;
        return new Said(key, intro, line, () =>
        {
            List<PanelCursor.Row> rows =
            [
                unregistered ? VelvetData.Row(arcana, $"level {level}", "not registered",
                                              $"{cursor + 1} of {count}") :
                VelvetData.Row(name, arcana, $"level {level}", yenWord,
                               item != null ? "becomes " + item : null, $"{cursor + 1} of {count}"),
                VelvetData.PlayerRow()
            ];
            // A completion row is added when a percentage is reported.
            if (VelvetData.CompendiumRate() is { } pct) rows.Add(VelvetData.Row($"Completed {pct}%"));
            return rows;
        }, "cpd");
    }
}
