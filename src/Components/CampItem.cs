/*
 * Two background pollers read the camp menu task's memory every 40 ms while the game has focus,
 * and speak the equipment and use-item pages. Each one finds the CAMP_MAIN task node and checks
 * its state and command. It then reads the page phase, and builds a spoken line and a set of
 * MenuPanel rows from the cursor and list fields in a fixed block. A signature tuple of the last
 * spoken state stops a line from repeating until the cursor, member, slot or phase changes. A
 * welcome flag adds the page name and a look description once per visit. The item poller also
 * remembers the persona picked for a skill card, so it can report what that persona learned once
 * the status page shows the new skill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;
using static p5r.accessibility.Native.TaskRegistry;

namespace p5r.accessibility.Components;

/// <summary>
/// Constructing this starts its own background polling thread, whose loop never returns; the
/// constructor is the only entry point.
/// </summary>
internal class CampEquip
{
  /*
      Member, cursor, the item list and compare only exist while the command is Equip.
      `details` is the accessory description setting.
  */
  private const string TaskName = "CAMP_MAIN";
  /// <summary>
  /// The first int of the task state must equal StateCommand, and the short at state offset 10 must
  /// equal CommandEquip, or the page counts as left.
  /// </summary>
  private const int StateCommand = 6;
  private const int CommandEquip = 2;
  /// <summary>
  /// Phase values are read from the int at state offset 4; only these four phases are voiced.
  /// </summary>
  private const int MemberInput = 5;
  private const int SlotInput = 7;
  private const int ListInput = 10;
  private const int CompareInput = 12;
  /// <summary>
  /// This is the offset from the task work pointer to the block that holds the cursor, slot, member
  /// list and item rows; DetailsFlag is relative to this block.
  /// </summary>
  private const int Block = 301072;
  private const int DetailsFlag = 12736;
  private const int DetailsBit = 4;

  /// <summary>
  /// Passed to Looks.After with the first line of each visit.
  /// </summary>
  private const string Look = "Joker stands in silhouette on the left, a large pistol held low at his side.";

  private readonly Thread _thread;
  /// <summary>
  /// Only the poll thread touches these two fields; together they limit rebuilds of the same panel
  /// key to once per 500 ms.
  /// </summary>
  private long _panelAt;
  private string _panelKey = "";

  internal CampEquip()
  {
    // Init runs before the thread starts, so the poll loop never reaches MenuPanel first.
    MenuPanel.Init();
    _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.CampEquip" };
    _thread.Start();
  }

  private unsafe void Poll()
  {
    // These stack buffers last for the whole loop and are refilled every tick: 16 bytes of task
    // state and 80 bytes of the equip block.
    var state = stackalloc byte[16];
    var block = stackalloc byte[80];
    // sig holds (phase, member, slot, step) of the last spoken line; all -1 means nothing has been
    // spoken on this page, so the next line also gets its page prompt.
    var sig = (-1, -1, -1, -1);
    var welcome = true;
    while (true)
    {
      Thread.Sleep(40);
      try
      {
        if (!Utils.GameHasFocus()) { continue; }
        var work = WorkOf(FindNode(TaskName));
        // Leaving Equip resets both sig and welcome, so entering again announces the page name.
        // This covers no task, unreadable state, another state or another command.
        if (work == 0 || !Utils.TryReadRaw(work, state, 16) || *(int*)state != StateCommand
            || *(short*)(state + ListInput) != CommandEquip)
        {
          sig = (-1, -1, -1, -1);
          welcome = true;
          Panel(null, () => []);
          continue;
        }
        var b = work + Block;
        var phase = *(int*)(state + 4);
        // An unvoiced phase resets sig but keeps welcome, so moving between phases inside Equip
        // does not repeat the page name; a failed block read only waits a tick.
        if (phase is not (MemberInput or SlotInput or ListInput or CompareInput) || !Utils.TryReadRaw(b, block, 80))
        {
          if (phase is not (MemberInput or SlotInput or ListInput or CompareInput))
          {
            sig = (-1, -1, -1, -1);
            Panel(null, () => []);
          }
          continue;
        }
        ushort flags = 0;
        // details is true only when the 2-byte read succeeds and the flag word has the DetailsBit
        // mask (value 4) set.
        var details = Utils.TryReadRaw(b + DetailsFlag, &flags, 2) && (flags & DetailsBit) != 0;
        var cursor = *(short*)(block + 38);
        var count = *(short*)(block + 74);
        // The member list holds at most 12 entries, and the cursor must index into it, or the tick
        // is skipped.
        if (count <= 0 || count > CompareInput || cursor < 0 || cursor >= count) { continue; }
        // Member ids are a short array at block offset 54, indexed by cursor; for example, cursor
        // 2 reads offset 58.
        var member = *(short*)(block + 54 + (cursor * 2));
        var slot = *(short*)(block + 40);
        if (phase is ListInput or CompareInput)
        {
          ushort items = 0;
          // The item index is the sum of the shorts at offsets 42 and 44; for example, 3 and 5
          // give row 8.
          var index = *(short*)(block + 42) + *(short*)(block + 44);
          // The panel follows list and compare only while the item count is 1 to 999 and the index
          // falls inside it; otherwise it is cleared.
          if (Utils.TryReadRaw(b + 12364, &items, 2) && items > 0 && items <= 999 && index >= 0 && index < items)
          {
            if (phase == ListInput) { Panel($"equip|{member}|{slot}|{index}|{details}", () => ItemRows(b, member, slot, index, details)); }
            else { Panel($"compare|{member}|{slot}|{index}|{details}", () => CompareRows(b, member, slot, index, details)); }
          }
          else { Panel(null, () => []); }
        }
        else
        {
          Panel($"member|{member}", () => CampText.MemberRows(member));
        }
        string? said = null;
        if (phase == MemberInput)
        {
          // The member phase speaks once per member; slot and step stay 0 in its signature.
          if (sig == (phase, member, 0, 0)) { continue; }
          said = MemberLine(member, cursor, count);
          // The question is added only when arriving from another phase.
          if (said != null && sig.Item1 != MemberInput) { said = "Whose equipment do you want to change? " + said; }
          if (said != null) { sig = (phase, member, 0, 0); }
        }
        else if (phase == SlotInput)
        {
          // The slot must be 0 to 4, matching the "of 5" that SlotLine speaks.
          if (sig == (phase, member, slot, 0) || slot < 0 || slot >= 5) { continue; }
          said = SlotLine(member, slot);
          // The member's name is added when the member differs from the last spoken line.
          if (sig.Item2 != member)
          {
            var name = Party.Name(member);
            if (name != null) { said = name + ". " + said; }
          }
          if (said != null) { sig = (phase, member, slot, 0); }
        }
        else
        {
          ushort items = 0;
          if (!Utils.TryReadRaw(b + 12364, &items, 2)) { continue; }
          var index = *(short*)(block + 42) + *(short*)(block + 44);
          // step folds the details toggle into the index, so toggling on the same item changes the
          // signature: index 3 gives step 6 without details and 7 with details.
          var step = index * 2 + (details ? 1 : 0);
          if (sig == (phase, member, slot, step) || items == 0 || items > 999
              || index < 0 || index >= items) { continue; }
          if (phase == CompareInput)
          {
            // Equipped, and what this would replace it with; the detail toggle speaks again.
            said = CompareLine(b, member, slot, index, details);
          }
          else
          {
            // This is true when member, slot and row are unchanged and only the toggle flipped
            // (step / 2 recovers the index: 7 / 2 = 3); then only the description box is reread.
            var rereadingRows = sig.Item1 == ListInput && sig.Item2 == member && sig.Item3 == slot
                && sig.Item4 / 2 == index;
            said = rereadingRows ? BoxLine(b, index, details) : RowLine(b, member, slot, index, items, details);
            if (said != null && !rereadingRows)
            {
              if (sig.Item2 != member)
              {
                var name = Party.Name(member);
                if (name != null) { said = name + ". " + said; }
              }

              // The question is added only when entering from a phase other than list or compare,
              // so moving between those two stays quiet.
              if (sig.Item1 != ListInput && sig.Item1 != CompareInput) { said = "What will you equip? " + said; }
            }
          }
          if (said == null) { continue; }
          // sig changes only after a line is produced, so a failed read is retried on the next
          // tick.
          sig = (phase, member, slot, step);
        }
        if (said == null) { continue; }
        if (welcome)
        {
          welcome = false;
          said = Looks.After("Equip. " + said, "camp.equip", Look);
        }
        Speech.SayAsync(said, interrupt: true);
      }
      catch (Exception e)
      {
        // An exception is logged and the loop pauses a second instead of ending; sig is kept, so
        // the same line is not repeated after recovery.
        Utils.LogError($"[Equip] poll failed: {e.GetType().Name}: {e.Message}");
        Thread.Sleep(1000);
      }
    }
  }

  /// <summary>
  /// A null key clears the panel once, tracked by an empty _panelKey. Any other key rebuilds unless
  /// that key was set within 500 ms. An empty row list leaves the panel and the timestamp as they
  /// were, so the build is tried again next tick.
  /// </summary>
  private void Panel(string? key, Func<List<PanelCursor.Row>> build)
  {
    if (key == null)
    {
      if (_panelKey.Length > 0)
      {
        MenuPanel.Clear(this);
        _panelKey = "";
      }
      return;
    }
    var now = Environment.TickCount64;
    if (key == _panelKey && now - _panelAt < 500) { return; }
    var rows = build();
    if (rows.Count == 0) { return; }
    MenuPanel.Set(this, key, rows);
    _panelKey = key;
    _panelAt = now;
  }

  /*
      Summary, stats, effect and description, one row each.
  */
  private static unsafe List<PanelCursor.Row> ItemRows(nint block, int member, int slot, int index, bool details)
  {
    var rows = new List<PanelCursor.Row>();
    ushort* view = stackalloc ushort[2];
    // Id and quantity are read together as two ushorts from the item's row; a failed read or an
    // unknown name gives no rows, which Panel ignores.
    if (!Utils.TryReadRaw(block + 76 + (index * 24), view, 4)) { return rows; }
    var id = view[0];
    string? name = ItemText.ItemName(id);
    if (name == null) { return rows; }
    var qty = view[1];
    var equipped = Party.Equipped(member, slot);
    // The equipped tag wins over the new tag; when neither applies, the tag is left out of the
    // summary.
    var tag = id == equipped ? "equipped" : ItemData.IsNew(id) ? "new" : "";
    var summary = new List<string> { name, $"{qty} owned" };
    if (tag.Length > 0) { summary.Add(tag); }
    rows.Add(new PanelCursor.Row(string.Join(", ", summary) + ".", summary));

    // Stat rows name the change where the carried item would differ from what is worn already;
    // equipped rows compare with themselves, so nothing gets flagged there.
    var current = equipped > 0 && equipped != id ? ItemData.Stats(equipped) : null;
    // Stats are compared by position, each one against the same index in the worn item's list; for
    // example, 120 against a worn 100 reads "<stat> 120, up".
    var stats = ItemData.Stats(id).Select((s, i) =>
        $"{s.name} {s.value}{(current != null && i < current.Count && current[i].value != s.value
            ? s.value > current[i].value ? ", up" : ", down" : "")}").ToList();
    if (stats.Count > 0) { rows.Add(new PanelCursor.Row(string.Join(". ", stats) + ".", stats)); }
    var effect = ItemData.Effect(id);
    if (effect != null) { rows.Add(new PanelCursor.Row($"Effect: {effect}.", [effect])); }
    // The accessory detail setting trades the item line for its granted skill's description.
    var help = Description(id, details);
    if (help != null) { rows.Add(new PanelCursor.Row(help, [help])); }
    return rows;
  }

  /// <summary>
  /// With details on, a positive accessory skill with non-empty message text gives that text; every
  /// other case falls back to the item description, which may be null.
  /// </summary>
  private static string? Description(int id, bool details)
  {
    if (details)
    {
      var skill = ItemData.AccessorySkill(id);
      if (skill > 0 && MessagePanel.ReadMessage(8, skill) is { Length: > 0 } granted) { return granted; }
    }
    return ItemText.ItemDescription(id);
  }

  /// <summary>
  /// This is used when only the toggle changed. With details on, it speaks the skill's name and
  /// text; otherwise the item description. An id of 0 counts as an empty row.
  /// </summary>
  private static unsafe string? BoxLine(nint block, int index, bool details)
  {
    ushort id = 0;
    if (!Utils.TryReadRaw(block + 76 + (index * 24), &id, 2) || id == 0) { return null; }
    if (details)
    {
      var skill = ItemData.AccessorySkill(id);
      if (skill > 0 && ItemText.Name(KindAccessorySkill, skill) is { } name
          && MessagePanel.ReadMessage(8, skill) is { Length: > 0 } granted)
      {
        return $"{name}: {granted}";
      }
    }
    return ItemText.ItemDescription(id);
  }

  private const int KindAccessorySkill = 1;

  /*
      Name, stats, effect and description as one line, for the compare page.
  */
  private static string? ItemSummary(int id, bool details)
  {
    // Ids of 0 or below, and ids without a name, give null; callers turn that into "nothing" or a
    // missing row.
    if (id <= 0 || ItemText.ItemName(id) is not { } name) { return null; }
    var parts = new List<string> { name };
    if (ItemData.Stats(id) is { Count: > 0 } stats) { parts.Add(string.Join(", ", stats.Select(s => $"{s.name} {s.value}"))); }
    if (ItemData.Effect(id) is { } effect) { parts.Add(effect); }
    if (Description(id, details) is { } help) { parts.Add(help); }
    return string.Join(". ", parts);
  }

  private static unsafe string? CompareLine(nint block, int member, int slot, int index, bool details)
  {
    ushort id = 0;
    // Nothing is spoken when the carried item has no summary; a missing worn item is spoken as
    // "nothing".
    if (!Utils.TryReadRaw(block + 76 + (index * 24), &id, 2) || ItemSummary(id, details) is not { } carried) { return null; }
    string worn = ItemSummary(Party.Equipped(member, slot), details) ?? "nothing";
    return $"Compare. Equipped: {Ended(worn)} {Ended(carried)}";
  }

  /// <summary>
  /// A period is added only when missing, so text that already ends with one does not get a second.
  /// </summary>
  private static string Ended(string text) => text.EndsWith('.') ? text : text + ".";

  private static unsafe List<PanelCursor.Row> CompareRows(nint block, int member, int slot, int index, bool details)
  {
    var rows = new List<PanelCursor.Row>();
    ushort id = 0;
    if (!Utils.TryReadRaw(block + 76 + (index * 24), &id, 2)) { return rows; }
    if (ItemSummary(Party.Equipped(member, slot), details) is { } worn)
    {
      // Splitting on ". " undoes the join in ItemSummary, so each part becomes its own entry; the
      // stat list, joined with ", ", stays one part.
      rows.Add(new PanelCursor.Row("Equipped: " + Ended(worn), worn.Split(". ")));
    }
    if (ItemSummary(id, details) is { } carried)
    {
      rows.Add(new PanelCursor.Row(Ended(carried), carried.Split(". ")));
    }
    return rows;
  }

  /// <summary>
  /// Only slots holding a named item are listed; for example, cursor 0 of 4 gives "&lt;name&gt;, 1
  /// of 4. &lt;slot&gt;: &lt;item&gt;.".
  /// </summary>
  private static string? MemberLine(int member, int cursor, int count)
  {
    var name = Party.Describe(member);
    if (name == null) { return null; }
    var slots = new List<string>();
    for (var slot = 0; slot < 5; slot++)
    {
      var id = Party.Equipped(member, slot);
      if (id > 0 && ItemText.ItemName(id) is { } itemName)
      {
        slots.Add($"{Party.SlotNames[slot]}: {itemName}");
      }
    }
    return $"{name}, {cursor + 1} of {count}. {string.Join(". ", slots)}.";
  }

  private static string? SlotLine(int member, int slot)
  {
    var id = Party.Equipped(member, slot);
    // An id of 0 or an unnamed item is read as "nothing".
    var item = id > 0 ? ItemText.ItemName(id) ?? "nothing" : "nothing";
    return $"{Party.SlotNames[slot]}: {item}, {slot + 1} of 5";
  }

  /*
      Item rows are 24 bytes each from +76: id:u16, then count:u16.
  */
  private static unsafe string? RowLine(nint block, int member, int slot, int index, int count, bool details)
  {
    // This is the spoken form of the list row: tag, name, quantity, position, marked stats, effect
    // and description, joined with ". ".
    ushort* view = stackalloc ushort[2];
    if (!Utils.TryReadRaw(block + 76 + (index * 24), view, 4)) { return null; }
    var id = view[0];
    var qty = view[1];
    string? name = ItemText.ItemName(id);
    if (name == null) { return null; }
    var equipped = Party.Equipped(member, slot);
    var parts = new List<string>();
    var tag = id == equipped ? "Equipped, " : ItemData.IsNew(id) ? "New, " : "";
    // For example, index 2 of 7 with 3 owned gives "New, <name> ×3, 3 of 7".
    parts.Add($"{tag}{name} ×{qty}, {index + 1} of {count}");
    var stats = ItemData.Stats(id);
    if (stats.Count > 0)
    {
      var current = equipped > 0 && equipped != id ? ItemData.Stats(equipped) : null;
      parts.Add(string.Join(", ", stats.Select((s, i) =>
      {
        var mark = current != null && i < current.Count && current[i].value != s.value
            ? s.value > current[i].value ? " up" : " down"
            : "";
        return $"{s.name} {s.value}{mark}";
      })));
    }
    var effect = ItemData.Effect(id);
    if (effect != null) { parts.Add(effect); }
    if (Description(id, details) is { } help) { parts.Add(help); }
    return string.Join(". ", parts);
  }
}

/// <summary>
/// Like CampEquip, constructing this starts a background thread that handles all speech for the
/// use-item pages.
/// </summary>
internal class CampItem
{
  /*
      The use-item pages: the category/item list, the party and persona target pickers, and,
      once a skill card is used, the card page readout and what the persona learned.
  */
  private const string TaskName = "CAMP_MAIN";
  private const int StateCommand = 6;
  private const int CommandItem = 1;
  /// <summary>
  /// These are phase values read from the int at task offset 4. Each target phase and the card
  /// phase is handled by its own method below.
  /// </summary>
  private const int ListInput = 4;
  private const int TargetInput = 8;
  private const int AllTargets = 10;
  private const int PersonaTargetInput = 12;
  private const int CardPage = 20;
  /// <summary>
  /// These masks are tested against the first uint of the persona status page work area in
  /// PollCard.
  /// </summary>
  private const uint CardWaiting = 0x200000;
  private const uint PageShown = 0x2;
  private const uint Browsing = 0x2000000;
  /// <summary>
  /// This is the offset from the task work pointer to the list block; the picker offsets below are
  /// relative to it.
  /// </summary>
  private const int Block = 4176;

  /// <summary>
  /// Indexed by the category short at block offset 52. A category outside the table is spoken as
  /// "Category n", with n counted from 1.
  /// </summary>
  private static readonly string[] Categories =
      ["Order Obtained", "Items", "Tools/Materials", "Skill Cards", "Treasure", "Key Items & Essentials"];

  private const string Look = "Joker's black-and-white face fills the middle; the party runs down the left with their HP and SP, and the item list down the right.";

  private readonly Thread _thread;
  /// <summary>
  /// The persona picker sets this, and PollCard checks it, so the card readout runs only for the
  /// persona just chosen.
  /// </summary>
  private int _pickedPersona;
  /// <summary>
  /// This holds persona, name, card skill and the skills known before the card. It is set only when
  /// the skill is not yet known, and dropped when the phase leaves CardPage.
  /// </summary>
  private (int Persona, string PersonaName, int Item, List<int> Before)? _card;
  private string _panelKey = "";
  /// <summary>
  /// This is the persona|skill key last spoken on the card page, so each card is read once.
  /// </summary>
  private string _cardSaid = "";

  internal CampItem()
  {
    MenuPanel.Init();
    _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.CampItem" };
    _thread.Start();
  }

  /// <summary>
  /// Unlike the panel in CampEquip, there is no refresh timer: a key is built once until it changes
  /// or the panel is cleared. A null build does nothing for a non-null key.
  /// </summary>
  private void Panel(string? key, Func<List<PanelCursor.Row>>? build = null)
  {
    if (key == null)
    {
      if (_panelKey.Length > 0)
      {
        MenuPanel.Clear(this);
        _panelKey = "";
      }
      return;
    }
    if (key == _panelKey || build == null) { return; }
    MenuPanel.Set(this, key, build());
    _panelKey = key;
  }

  private unsafe void Poll()
  {
    var task = stackalloc byte[16];
    var block = stackalloc byte[64];
    var cell = stackalloc byte[8];
    // sig is (category, cursor, items) of the last list line. spokenTarget is the cursor last
    // spoken in a picker, AllTargets after the all-allies line, or -1 outside a picker.
    var sig = (-1, -1, -1);
    var spokenTarget = -1;
    var welcome = true;
    while (true)
    {
      Thread.Sleep(40);
      try
      {
        if (!Utils.GameHasFocus()) { continue; }
        var work = WorkOf(FindNode(TaskName));
        if (work == 0 || !Utils.TryReadRaw(work, task, 16) || *(int*)task != StateCommand
            || *(short*)(task + 10) != CommandItem)
        {
          sig = (-1, -1, -1);
          welcome = true;
          Panel(null);
          continue;
        }
        var phase = *(int*)(task + 4);
        // Leaving the card page drops any pending card, so a later card starts fresh.
        if (phase != CardPage) { _card = null; _cardSaid = ""; }
        if (phase == PersonaTargetInput)
        {
          // The pickers do their own speech and deduplication through spokenTarget; sig is reset
          // so that returning to the list speaks its row again.
          PollPersonaTarget(work + Block, ref spokenTarget);
          sig = (-1, -1, -1);
          continue;
        }
        if (phase == CardPage)
        {
          PollCard();
          // Resetting here makes a later picker add its question again.
          spokenTarget = -1;
          sig = (-1, -1, -1);
          continue;
        }
        if (phase == TargetInput)
        {
          PollTarget(work + Block, ref spokenTarget);
          sig = (-1, -1, -1);
          continue;
        }
        if (phase == AllTargets)
        {
          // The all-allies line is spoken once until the phase changes.
          if (spokenTarget != AllTargets)
          {
            Speech.SayAsync("Who will you use the item on? All allies.", interrupt: true);
          }
          spokenTarget = AllTargets;
          sig = (-1, -1, -1);
          continue;
        }
        spokenTarget = -1;
        if (phase != ListInput) { sig = (-1, -1, -1); Panel(null); continue; }
        var b = work + Block;
        short items = 0;
        // The 64-byte block and the item count short are both needed, or the tick is skipped.
        if (!Utils.TryReadRaw(b, block, 64) || !Utils.TryReadRaw(b + 295544, &items, 2)) { continue; }
        var category = *(short*)(block + 52);
        // The list cursor is the sum of the shorts at offsets 48 and 50.
        var cursor = *(short*)(block + 48) + *(short*)(block + 50);
        (int, int, int) s = (category, cursor, items);
        // Because items is in the signature, a change in list length speaks the row again even
        // when the cursor stays put.
        if (s == sig) { continue; }
        var categoryName = category >= 0 && category < Categories.Length ? Categories[category] : $"Category {category + 1}";
        string said;
        if (items <= 0) { said = categoryName + ". No items."; Panel(null); }
        else
        {
          // A cursor outside the list, or a count above 1000, waits for a later tick.
          if (cursor < 0 || cursor >= items || items > 1000) { continue; }
          // Cells are 8 bytes from offset 640: bit 0 of the first uint marks the item as new, the
          // id is at +4 and the quantity at +6. For example, cursor 3 reads offset 664.
          if (!Utils.TryReadRaw(b + 640 + (cursor * 8), cell, 8)) { continue; }
          var id = *(ushort*)(cell + 4);
          var quantity = *(ushort*)(cell + 6);
          string? name = ItemText.ItemName(id);
          if (name == null) { Utils.LogDebug($"[Item] no name for item {id:X4}"); Panel(null); continue; }
          said = $"{((*(uint*)cell & 1u) != 0 ? "New, " : "")}{name} ×{quantity}, {cursor + 1} of {items}";
          string? help = ItemText.ItemDescription(id);
          if (help != null) { said += ". " + help; }
          // The category name is added when the category changes, including the first line,
          // because sig starts at -1.
          if (category != sig.Item1) { said = categoryName + ". " + said; }
          var place = cursor + 1;
          var total = (int)items;
          Panel($"item|{category}|{cursor}|{id}|{quantity}", () =>
          {
            var summary = new List<string> { name, $"{quantity} owned", $"{place} of {total}" };
            List<PanelCursor.Row> rows = [new($"{name} ×{quantity}, {place} of {total}.", summary)];
            if (help is { Length: > 0 }) { rows.Add(new(help, [help])); }
            return rows;
          });
        }
        // The page name and look are added once per visit to the Item command.
        if (welcome) { welcome = false; said = Looks.After("Item. Which item do you want to use? " + said, "camp.item", Look); }
        sig = (category, cursor, items);
        Speech.SayAsync(said, interrupt: true);
      }
      catch (Exception e)
      {
        Utils.LogError($"[Item] poll failed: {e.GetType().Name}: {e.Message}");
        Thread.Sleep(1000);
      }
    }
  }

  /// <summary>
  /// _pickedPersona is updated every tick, even when nothing is spoken, so it matches the cursor
  /// when the card is used. Count is capped at 32, and persona ids come from a short array at
  /// +295568.
  /// </summary>
  private unsafe void PollPersonaTarget(nint block, ref int spokenTarget)
  {
    short cursor = 0;
    short count = 0;
    short persona = 0;
    if (!Utils.TryReadRaw(block + 56, &cursor, 2) || !Utils.TryReadRaw(block + 295592, &count, 2)) { return; }
    if (count <= 0 || count > 32 || cursor < 0 || cursor >= count) { return; }
    if (!Utils.TryReadRaw(block + 295568 + (cursor * 2), &persona, 2)) { return; }
    if (PersonaData.Get(persona) is not { } data) { return; }
    _pickedPersona = data.Id;
    if (cursor == spokenTarget) { return; }
    var arcana = data.Arcana == null ? "" : $", {data.Arcana}";
    var said = $"{data.Name}{arcana}, level {data.Level}, {cursor + 1} of {count}";
    // The question is added only on entering the picker.
    if (spokenTarget < 0) { said = "Who will you use the item on? " + said; }
    spokenTarget = cursor;
    Speech.SayAsync(PersonaLooks.After(said, PersonaDescriptions.Persona(data.Id)), interrupt: true);
  }

  /// <summary>
  /// Two stages. While CardWaiting is set and not browsing, the card's skill and page readout are
  /// spoken once per persona and skill, and _card is recorded. Once the skill appears in the
  /// persona's skill list (Item5), it is announced with the replaced skill.
  /// </summary>
  private unsafe void PollCard()
  {
    nint work = PersonaStatusPage.Work;
    uint flags = 0;
    if (work == 0 || !Utils.TryReadRaw(work, &flags, 4) || (flags & PageShown) == 0) { return; }
    if (PersonaStatusPage.Fields(work) is not { } page || page.Item1 != _pickedPersona) { return; }
    if (ItemText.Name(4, page.Item1) is not { } personaName) { return; }
    if ((flags & CardWaiting) != 0)
    {
      var cursor = (ushort)0;
      // A cursor of 0 means no card skill to name yet.
      if ((flags & Browsing) != 0 || !Utils.TryReadRaw(work + 14672, &cursor, 2) || cursor == 0) { return; }
      if (ItemText.Name(1, cursor) is not { } name) { return; }
      var key = $"{page.Item1}|{cursor}";
      if (key == _cardSaid) { return; }
      if (PersonaStatusPage.Read(work, flags, "", null, true) is not { } read) { return; }
      _cardSaid = key;
      // Before keeps the skill list as shown with the card; it is compared later to find the
      // replaced skill.
      _card = page.Item5.Contains(cursor) ? null : (page.Item1, personaName, cursor, page.Item5);
      Speech.SayAsync(PersonaLooks.After("Skill card: " + name + ". " + read.Item2, PersonaDescriptions.OnPage(work, flags)), interrupt: true);
      return;
    }
    // Once the card's skill shows up among the persona's skills, name it and the one it replaced.
    if (_card is not { } card || card.Persona != page.Item1 || !page.Item5.Contains(card.Item)) { return; }
    _card = null;
    var said = $"{card.PersonaName} learned {ItemText.Name(1, card.Item)}";
    // This is the first old skill missing from the new list; FirstOrDefault gives 0 when none is
    // missing, and then no "in place of" part is added.
    var gone = card.Before.FirstOrDefault(s => !page.Item5.Contains(s));
    if (gone > 0 && ItemText.Name(1, gone) is { } taken) { said += $", in place of {taken}"; }
    Speech.SayAsync(said + ".", interrupt: true);
  }

  /// <summary>
  /// Party picker: the cursor is at +54, the count at +295566 (capped at 12), and member ids are
  /// shorts from +295546. Unlike the persona picker, it returns before reading when the cursor is
  /// unchanged.
  /// </summary>
  private static unsafe void PollTarget(nint block, ref int spokenTarget)
  {
    short cursor = 0;
    short count = 0;
    short person = 0;
    if (!Utils.TryReadRaw(block + 54, &cursor, 2) || !Utils.TryReadRaw(block + 295566, &count, 2)) { return; }
    if (cursor == spokenTarget || count <= 0 || count > 12 || cursor < 0 || cursor >= count) { return; }
    if (!Utils.TryReadRaw(block + 295546 + (cursor * 2), &person, 2)) { return; }
    if (Party.Describe(person) is not { } name) { return; }
    var said = $"{name}, {cursor + 1} of {count}";
    if (spokenTarget < 0) { said = "Who will you use the item on? " + said; }
    spokenTarget = cursor;
    Speech.SayAsync(said, interrupt: true);
  }
}
