using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using p5r.accessibility.Native;
using p5r.accessibility.Components.Battle;

namespace p5r.accessibility.Components;

//The title-screen load screen and the in-game save screen. Both share one manager; the task
//name and the header node are the only per-screen data.
internal class SaveLoadMenu
{
  //Each screen's task name, and the offset of its header node under the layout root.
  private static readonly (string Task, int HeaderNode)[] Screens =
  {
    ("load", 0x2C8),
    ("save", 0xAD8),
  };

  /// <summary>
  /// Slot info is 16 entries of 0xE0 bytes from 0x30 in the work struct.
  /// </summary>
  private const int InfoArrayOffset = 0x30, InfoStride = 0xE0, SlotCount = 16;
  private const int WindowCursorOffset = 0xE30, StateOffset = 0x14;
  private const int InputState = 8;
  private const int ReadyFlagsOffset = 0x18;
  private const int LayoutRootOffset = 0xFC8;
  private const int NodeTextOffset = 0x9C;
  private const int NodeType = 0x10;
  private const int OffState = 0x00;
  private const int OffLevel = 0x10;
  private const int OffHours = 0x12;
  private const int OffMinutes = 0x16;
  private const int OffMonth = 0x1A;
  private const int OffDay = 0x1E;
  private const int OffWeekday = 0x22;
  private const int OffTimeOfDay = 0x2A;
  private const int OffDifficulty = 0x42;
  private const int OffLocation = 0x56;
  private const int OffGivenName = 0xA6;
  internal static volatile int LoadOpenings; //Times the load screen has been opened.
  //A description of the load screen's look.
  private static string LoadLook() => "Big ransom-note letters spell LOAD at the top left; the save slots fan out across the screen as tilted cards, the chosen one red with its date in huge numbers, the empty ones grey and marked NONE. Bottom left: Back, " + (KeyBindings.Keys(1) ?? "Cancel") + "; Confirm, " + (KeyBindings.Keys(0) ?? "Confirm") + ".";
  private readonly ShopPanel.Offer _rows = new();
  private int _candidate = -1;
  private int _spokenSlot = -1;
  private int _spokenState = int.MinValue;
  private readonly Thread _thread;
  private nint _node; //The screen's task node that was open, so a new visit announces again.

  internal SaveLoadMenu()
  {
    _thread = new(Poll) { IsBackground = true, Name = "P5RAccess.SaveLoadMenu" };
    _thread.Start();
  }

  private void Reset() { _candidate = -1; _spokenSlot = -1; _spokenState = int.MinValue; }

  private unsafe void Poll()
  {
    // One entry's worth; Str never reads past InfoStride.
    byte* buf = stackalloc byte[InfoStride];
    int* pair = stackalloc int[2];
    while(true)
    {
      Thread.Sleep(40);
      try
      {
        if(!Utils.GameHasFocus()) continue;
        //Whichever screen's task is registered is the open one.
        nint node = 0;
        int headerNode = 0;
        // Load is checked before save; the first registered task wins.
        foreach((string task, int nodeOffset) in Screens) if((node = TaskRegistry.FindNode(task)) != 0) { headerNode = nodeOffset; break; }
        if(node == 0) { _node = 0; Reset(); _rows.Withdraw(); continue; }
        //A new node is a new visit.
        if(node != _node)
        {
          _node = node;
          Reset();
          // Counts each new load-screen node, not each poll.
          if(headerNode == Screens[0].HeaderNode) LoadOpenings++;
        }
        nint w = TaskRegistry.WorkOf(node);
        if(w == 0) continue;
        // One 8-byte read takes both the state (0x14) and the ready flags (0x18).
        if(!Utils.TryReadRaw(w + StateOffset, pair, 8)) continue;
        //The cursor is settled only while the input step runs and its ready flag is set.
        if(pair[0] != InputState || (pair[1] & 1) == 0) { _candidate = -1; continue; }
        if(!Utils.TryReadRaw(w + WindowCursorOffset, pair, 8)) continue;
        //The slot is the window's top plus the cursor within it.
        int slot = pair[0] + pair[1];
        if(pair[0] < 0 || pair[1] < 0 || slot >= SlotCount) continue;
        //A slot counts once it reads the same on two polls.
        if(slot != _candidate) { _candidate = slot; continue; }
        if(!Utils.TryReadRaw(w + InfoArrayOffset + slot * InfoStride, buf, InfoStride)) continue;
        //The state decides which fields follow, read from the same buffer so the two cannot disagree.
        int state = *(int*)buf;
        List<List<string>> groups = Groups(buf, state);
        //The rows are built over the settled slot, not whatever the cursor moves on to.
        int shown = slot;
        // The key holds slot and state, so either change rebuilds the rows.
        _rows.Show($"saveload|{slot}|{state}", () => Rows(shown, groups));
        //Speak only a new slot or state.
        if(slot == _spokenSlot && state == _spokenState) continue;
        // The header is read only for the first announcement of a visit, because Reset sets
        // _spokenSlot to -1.
        string? header = _spokenSlot < 0 ? ReadHeader(w, headerNode) : null;
        _spokenSlot = slot;
        _spokenState = state;
        string text = $"Slot {slot + 1}, {string.Join(", ", groups.SelectMany(g => g))}";
        if(header != null) text = header + " " + text;
        //The load screen's first announcement may carry its look.
        if(header != null && headerNode == Screens[0].HeaderNode) text = Looks.After(text, "load.screen", LoadLook());
        Speech.SayAsync(text);
      }
      catch(Exception ex)
      {
        Utils.LogError($"[SaveLoad] poll failed: {ex.GetType().Name}: {ex.Message}");
        Thread.Sleep(1000);
      }
    }
  }

  //--The screen's header text, read from its layout node; null when it cannot be read.
  private static unsafe string? ReadHeader(nint work, int headerNodeOffset)
  {
    nint root = 0, node = 0;
    // A pointer below 0x10000 counts as unset.
    if(!Utils.TryReadRaw(work + LayoutRootOffset, &root, 8) || root < 0x10000)
    {
      Utils.LogDebug($"[SaveLoad] header: no layout root at work+0x{LayoutRootOffset:X} ({root:X})");
      return null;
    }
    if(!Utils.TryReadRaw(root + headerNodeOffset, &node, 8) || node < 0x10000)
    {
      Utils.LogDebug($"[SaveLoad] header: no text node at root+0x{headerNodeOffset:X} ({node:X})");
      return null;
    }
    byte* text = stackalloc byte[128];
    int flags = 0, n = 0;
    //A few immediate retries.
    for(int attempt = 0; attempt < 6; attempt++)
    {
      // The text is read only while flag bit 0x10 is set.
      if(Utils.TryReadRaw(node, &flags, 4) && (flags & 0x10) != 0 && Utils.TryReadRaw(node + 0x9C, text, 128))
      {
        n = 0;
        while(n < 128 && text[n] >= 0x20) n++;
        //A complete reading is printable text ended by a zero.
        if(n > 0 && n < 128 && text[n] == 0) return Encoding.UTF8.GetString(text, n).Trim();
      }
    }
    Utils.LogDebug($"[SaveLoad] header: unreadable after retries (flags 0x{flags:X}, length {n})");
    return null;
  }

  //--The slot's facts in groups: date and time of day, location, level and name, play time and difficulty.
  private static unsafe List<List<string>> Groups(byte* info, int state)
  {
    //State 0 is an empty slot and 1 a save; anything else cannot be read.
    if(state == 0) return [["empty"]];
    if(state != 1) return [["unreadable data"]];
    List<string> dateGroup = new(2);
    string date = FormatDate(Str(info, OffMonth, 4), Str(info, OffDay, 4));
    string weekday = Str(info, OffWeekday, 8);
    if(Weekdays.TryGetValue(weekday, out string? full)) weekday = full;
    if(date.Length > 0 && weekday.Length > 0) dateGroup.Add(weekday + ", " + date);
    else if(date.Length > 0) dateGroup.Add(date);
    Add(dateGroup, Str(info, OffTimeOfDay, 0x18));
    List<string> locationGroup = new(1);
    Add(locationGroup, Str(info, OffLocation, 0x30));
    // The level is a single byte.
    List<string> levelGroup = [$"level {info[OffLevel]}"];
    Add(levelGroup, Fullwidth(Str(info, OffGivenName, 0x20)));
    List<string> playGroup = new(2);
    string hours = Str(info, OffHours, 4), minutes = Str(info, OffMinutes, 4);
    // For example, hours "12" with no minutes gives "play time 12 hours 0 minutes".
    if(hours.Length > 0 || minutes.Length > 0) playGroup.Add($"play time {(hours.Length > 0 ? hours : "0")} hours {(minutes.Length > 0 ? minutes : "0")} minutes");
    Add(playGroup, Str(info, OffDifficulty, 0x14));
    // Empty groups are dropped, so Rows treats whichever group remains first as the first. The
    // level group never empties, so a save always has a row.
    return new List<List<string>> { dateGroup, locationGroup, levelGroup, playGroup }.Where(g => g.Count > 0).ToList();
  }

  //--One row per group; the first also gives the slot's place.
  private static List<PanelCursor.Row> Rows(int slot, List<List<string>> groups)
  {
    List<PanelCursor.Row> rows = [];
    for(int i = 0; i < groups.Count; i++)
    {
      List<string> facts = i == 0 ? new List<string> { $"Slot {slot + 1} of {SlotCount}" }.Concat(groups[0]).ToList() : groups[i];
      rows.Add(new(string.Join(", ", facts) + ".", facts));
    }
    return rows;
  }

  private static void Add(List<string> parts, string s) { if(s.Length > 0) parts.Add(s); }

  private static unsafe string Str(byte* info, int offset, int max)
  {
    int n = 0;
    while(n < max && offset + n < InfoStride && info[offset + n] != 0) n++;
    return n == 0 ? "" : Encoding.UTF8.GetString(info + offset, n).Trim();
  }

  //Months are stored as numbers, so name them.
  private static readonly string[] Months =
  {
    "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"
  };

  private static string FormatDate(string month, string day)
  {
    if(month.Length == 0 || day.Length == 0) return "";
    // For example, "3" and "14" give "March 14", while "13" and "5" fall back to "13/5".
    return int.TryParse(month, out int m) && m is >= 1 and <= 12 ? Months[m - 1] + " " + day : month + "/" + day;
  }

  //The weekday is stored abbreviated.
  private static readonly Dictionary<string, string> Weekdays = new(StringComparer.OrdinalIgnoreCase)
  {
    ["Mon"] = "Monday", ["Tue"] = "Tuesday", ["Wed"] = "Wednesday", ["Thu"] = "Thursday",
    ["Fri"] = "Friday", ["Sat"] = "Saturday", ["Sun"] = "Sunday"
  };

  private static string Fullwidth(string s)
  {
    StringBuilder sb = new(s.Length);
    // Fullwidth U+FF01..U+FF5E map onto ASCII 0x21..0x7E. For example, 'Ａ' (U+FF21) minus 0xFEE0
    // gives 'A' (U+0041).
    foreach(char c in s) sb.Append(c is >= '！' and <= '～' ? (char)(c - 0xFEE0) : c);
    return sb.ToString();
  }
}
