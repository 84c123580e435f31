using System;
using System.Linq;
using System.Threading;
using p5r.accessibility.Native;
namespace p5r.accessibility.Components;
/// <summary>
/// System Config narration: the five tabs and their settings pages. On a page it speaks the
/// focused row, its value, its position and its help text, and the OK button below the rows.
/// Cursors, values and help ids are read from the page task's work object; help text comes
/// either by row from a pair table or by the row's associated id.
/// </summary>
internal class ConfigMenu {
	private const string TabTask = "ConfigCategoryMenu";
	// Cursor offset and widget hop of the tab row.
	private const int WidgetCursor = 0x5c, TabWidget = 0x90;
	// Focus bit in the OK window's state word at +28.
	private const uint OkFocusBit = 0x10;
	/// <summary>
	/// Kept apart from -1, the reset value, so that moving from OK back to any row still counts as
	/// a change and the row is spoken again.
	/// </summary>
	private const int OkRow = -2;
	private readonly Thread _thread;
	private nint _tabNode;
	private bool _introPending;
	// Associated id of the difficulty row, read through the wide value tile.
	private const int DifficultyId = 22;
	// Value labels for the Ex page: the three sensitivity rows, controller type and difficulty.
	private static string[][] SystemOptions() {
		var sensitivity = new[] { "1 of 5", "2 of 5", "3 of 5", "4 of 5", "5 of 5" };
		// Sized to the 21 Ex rows; the first 16 stay null so those toggles speak on/off.
		var options = new string[21][];
		options[16] = sensitivity;
		options[17] = sensitivity;
		options[18] = sensitivity;
		options[19] = ["Auto Find", "DualShock 4", "DualSense", "XInput", "Pro Controller"];
		options[20] = ["Safe", "Easy", "Normal", "Hard", "Merciless"];
		return options;
	}
	// Resolve each hop, then read +28 as u32 and test the focus bit.
	private static unsafe bool OkFocused(nint work, int[] path) {
		nint node = work;
		foreach (var hop in path) {
			nint next = 0;
			// Anything below 0x10000, null included, is rejected as a pointer.
			if (!Utils.TryReadRaw(node + hop, &next, 8) || next < 0x10000) return false;
			node = next;
		}
		uint state = 0;
		return Utils.TryReadRaw(node + 28, &state, 4) && (state & OkFocusBit) != 0;
	}
	// Change tracking: a tab, row or value is announced when it changes.
	private int _lastTab = -1;
	private string _lastSub = "";
	private int _lastRow = -1;
	private long _lastValue = -1;
	internal ConfigMenu() {
		// A background thread does not keep the game process alive on exit.
		_thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ConfigMenu" };
		_thread.Start();
	}
	private void Poll() {
		while (true) {
			Thread.Sleep(40);
			try {
				if (!Utils.GameHasFocus()) continue;
				var tabNode = TaskRegistry.FindNode(TabTask);
				nint tabWork = tabNode == 0 ? (nint)0 : TaskRegistry.WorkOf(tabNode);
				if (tabNode != _tabNode) {
					// A new tab task means the menu was (re)opened: reset and announce the
					// current tab once.
					_tabNode = tabNode;
					// Clearing every field makes the same tab and row speak again after a reopen.
					_lastTab = -1; _lastRow = -1; _lastSub = ""; _lastValue = -1;
					_introPending = tabNode != 0;
				}
				// An open settings page takes priority over the tab row.
				if (ActiveSubScreen(out var node) is {} sub) {
					// When the page names itself as owner, the node already found is reused
					// instead of searching again.
					var owner = sub.Owner == sub.Present ? node : TaskRegistry.FindNode(sub.Owner);
					var work = TaskRegistry.WorkOf(owner);
					if (work != 0) {
						// The OK button below the rows has its own focus bit; it outranks the cursor.
						if (sub.OkPath is {} okPath && OkFocused(work, okPath)) {
							if (_lastSub != sub.Owner || _lastRow != OkRow) {
								// Clearing _lastTab makes the tab name speak again on return to
								// the tab row.
								_lastSub = sub.Owner; _lastRow = OkRow; _lastTab = -1; _lastValue = -1;
								_introPending = false;
								Speech.SayAsync("OK", true);
							}
						} else {
							var cursor = ReadCursor(work, sub.Cursor, sub.Widget, sub.Rows.Length);
							if (cursor >= 0) {
								var value = ReadValue(sub, work, cursor);
								if (_lastSub != sub.Owner || cursor != _lastRow) {
									// Storing the value here keeps the next poll from speaking it
									// a second time as a change.
									_lastSub = sub.Owner; _lastRow = cursor; _lastTab = -1; _lastValue = value;
									// A value of -1 means it could not be read, so only the row
									// name is spoken.
									var line = value >= 0 ? $"{sub.Rows[cursor]}, {Spoken(sub, work, cursor, value)}" : sub.Rows[cursor];
									var announce = $"{line}, {cursor + 1} of {RowCount(sub, work)}";
									var description = Description(sub, work, cursor);
									_introPending = false;
									Speech.SayAsync(description == null ? announce : $"{announce}. {description}", true);
								} else if (value >= 0 && value != _lastValue) {
									_lastValue = value;
									Speech.SayAsync(Spoken(sub, work, cursor, value), true);
								}
							}
						}
					}
				} else if (tabWork != 0) {
					var cursor = ReadCursor(tabWork, WidgetCursor, TabWidget, Tabs.Length);
					if (cursor >= 0) {
						// Clearing row state here makes reopening a page announce its focused row
						// afresh.
						_lastSub = ""; _lastRow = -1; _lastValue = -1;
						if (cursor != _lastTab) {
							_lastTab = cursor;
							if (_introPending) {
								// First tab after opening: the menu's prompt line, then the tab.
								_introPending = false;
								// The fallback line is used when help id 45 yields no text.
								var intro = ConfigText.Help(45) ?? "What setting will you change?";
								Speech.SayAsync($"{intro} {Tabs[cursor]}", true);
							} else Speech.SayAsync(Tabs[cursor], true);
						}
					}
				}
			} catch (Exception e) {
				// Menu memory can be freed mid-read; log and back off.
				Utils.LogError($"[Config] poll failed: {e.GetType().Name}: {e.Message}");
				// One second on top of the usual 40 ms keeps a repeating failure from flooding the
				// log.
				Thread.Sleep(1000);
			}
		}
	}
	// Help text: by row from a pair table, or by the row's associated id.
	private static unsafe string? Description(SubScreen sub, nint work, int row) {
		// A pair table wins over the id table when both are set.
		if (sub.HelpPairs != 0) return ConfigText.HelpForRow((nint)sub.HelpPairs, row);
		if (sub.HelpById == 0) return null;
		if (!ResolveObject(sub, work, row, out var obj, out var id)) return null;
		// Id 0 only has help when the object's type word at +20 is 2.
		if (id == 0) {
			int type = 0;
			if (!Utils.TryReadRaw(obj + 20, &type, 4) || type != 2) return null;
		}
		return ConfigText.HelpForId((nint)sub.HelpById, id);
	}
	// Indirect sub-tables: hop from the work object (value tables) and/or read the row's
	// associated_id from a short array in the resolved object.
	private static unsafe bool ResolveObject(SubScreen sub, nint work, int row, out nint obj, out int id) {
		obj = work;
		id = row;
		if (sub.ValueHops != null)
			foreach (var hop in sub.ValueHops) {
				nint next = 0;
				if (!Utils.TryReadRaw(obj + hop, &next, 8) || next < 0x10000) return false;
				obj = next;
			}
		if (sub.IdArray >= 0) {
			short byteId = 0;
			// Ids are 2-byte entries, so row 3 reads IdArray + 6.
			if (!Utils.TryReadRaw(obj + sub.IdArray + row * 2, &byteId, 2)) return false;
			// Ids outside 0..63 are treated as a failed read.
			if (byteId is < 0 or > 63) return false;
			id = byteId;
		}
		return true;
	}
	// Live row count where the layout publishes one; otherwise every row.
	private static unsafe int RowCount(SubScreen sub, nint work) {
		// Only the hops are followed; the per-row id lookup is switched off because the count sits
		// on the page object, not on a row.
		if (sub.CountAt >= 0 && ResolveObject(sub with { IdArray = -1 }, work, 0, out var obj, out _)) {
			short count = 0;
			if (Utils.TryReadRaw(obj + sub.CountAt, &count, 2) &&
				count >= 1 && count <= sub.Rows.Length) return count;
		}
		return sub.Rows.Length;
	}
	private unsafe long ReadValue(SubScreen sub, nint work, int row) {
		if (sub.ValueBase < 0) return -1;
		// Display row 3 (V Sync) is a byte flag at +153 (0 off, 1 on).
		if (sub.IsDisplay && row == 3) {
			byte onOff = 0;
			// Any byte other than 0 or 1 yields -1, and the row is spoken without a value.
			return Utils.TryReadRaw(work + 0x99, &onOff, 1) && onOff <= 1 ? onOff : -1;
		}
		if (!ResolveObject(sub, work, row, out var obj, out var id)) return -1;
		// Rows past the toggles read a wide tile, gated by the row's entry type
		// (2 or 5, or 4 for the difficulty row).
		if (sub.ToggleRows > 0 && row >= sub.ToggleRows) {
			if (sub.WideValueBase < 0) return -1;
			int tag = 0;
			// Entries are 8 bytes with the tag in the first 4, so id 22 reads the table at +176.
			if (!Utils.TryReadRaw(ControlTypeTable + id * 8, &tag, 4) ||
				(tag != 2 && tag != 5 && (tag != 4 || id != DifficultyId))) return -1;
			int word = 0;
			// On the Ex page, id 17 reads obj + 0x38c + 17 * 32.
			if (!Utils.TryReadRaw(obj + sub.WideValueBase + id * sub.ValueStride, &word, 4))
				return -1;
			// Only 0..31 is accepted as a wide value.
			return word >= 0 && word <= 31 ? word : -1;
		}
		uint value = 0;
		var ptr = obj + sub.ValueBase + id * sub.ValueStride;
		// Pages reached through value hops store one byte per value; the rest store four. For
		// example, Sound row 2 reads four bytes at work + 0xd0 + 2 * 36 = work + 0x118.
		if (!(sub.ValueHops == null ? Utils.TryReadRaw(ptr, &value, 4) : Utils.TryReadRaw(ptr, &value, 1)))
			return -1;
		// Above ValueMax is treated as unreadable, so the row is spoken by name only.
		if (value > sub.ValueMax) return -1;
		return value;
	}
	private SubScreen? ActiveSubScreen(out nint node) {
		node = TaskRegistry.FindAny(PresentNames, out var index);
		// The index lines up with SubScreens because PresentNames is built from it in the same
		// order.
		return index < 0 ? null : SubScreens[index];
	}
	// Display values: resolution from the mode list at +400 (count at +408, 24-byte
	// entries holding width and height), screen mode, monitor number and V Sync.
	private static unsafe string? SpokenDisplay(nint work, int row, long value) {
		switch (row) {
			case 0: {
				nint modes = 0;
				long count = 0;
				if (!Utils.TryReadRaw(work + 400, &modes, 8) || modes < 0x10000) return null;
				// The index must fall inside the live mode count.
				if (!Utils.TryReadRaw(work + 408, &count, 8) || value >= count) return null;
				int* size = stackalloc int[2];
				// Value 2 reads width and height from modes + 48.
				if (!Utils.TryReadRaw(modes + (nint)value * 24, size, 8)) return null;
				// Sizes outside 1..19999 are treated as a bad read.
				if (size[0] is <= 0 or >= 20000 || size[1] is <= 0 or >= 20000) return null;
				return $"{size[0]} by {size[1]}";
			}
			case 1:
				return value < ScreenModes.Length ? ScreenModes[value] : null;
			case 2:
				// Monitors are stored from 0 and spoken from 1.
				return (value + 1).ToString();
			case 3:
				return value != 0 ? "on" : "off";
			default:
				return null;
		}
	}
	private static string Spoken(SubScreen sub, nint work, int row, long value) {
		if (sub.IsDisplay) return SpokenDisplay(work, row, value) ?? "unknown";
		// A null entry, as for Screen Brightness, falls through to on/off or the plain number.
		var options = sub.Options != null && row < sub.Options.Length ? sub.Options[row] : null;
		if (options != null && value >= 0 && value < options.Length) return options[value];
		if (row < sub.ToggleRows) return value != 0 ? "on" : "off";
		return value.ToString();
	}
	private static readonly string[] Tabs = [
		"System Settings", "Sound Settings", "Graphics Settings", "Display Settings", "Key Configuration"];

	// OkPath: hops from the work object to the OK window.
	private static readonly SubScreen[] SubScreens = [
		new("ConfigSoundMenu", "ConfigSoundMenu",
			["Master Volume", "BGM Volume", "SE Volume", "Voice Volume", "Movie Volume"],
			0x5c, 0x90, ValueBase: 0xd0, ValueStride: 36, ValueMax: 10,
			HelpPairs: 0x141885CE0, OkPath: [0xc0]),
		new("ConfigGraphicsMenu", "ConfigGraphicsMenu",
			["Graphic Quality", "Rendering Scale", "Shadow Quality", "Screen Brightness",
				"Framerate Limit", "Anti-aliasing", "Depth of Field"],
			0x5c, 0x230, ValueBase: 0xa0, ValueStride: 4, ValueMax: 31,
			Options: [
				["low", "middle", "high", "custom"],
				["50%", "75%", "100%", "125%", "150%", "175%", "200%"],
				["low", "middle", "high"], null, ["30", "60", "120"],
				["none", "FXAA", "SMAA"], ["off", "low", "high"]
			],
			HelpPairs: 0x141885270, OkPath: [0x88]),
		new("ConfigDisplayMenu", "ConfigDisplayMenu",
			["Resolution", "Screen Mode", "Monitor", "V Sync"],
			0x5c, 0x188, ValueBase: 0x9c, ValueStride: 4, ValueMax: 63, ToggleRows: 4,
			HelpPairs: 0x141884F50, IsDisplay: true, OkPath: [0x80]),
		new("ConfigExMenu", "ConfigExMenu",
			["Japanese Voice", "Vibration", "Dialogue Voices", "Auto-Advance",
				"Animation Subtitles", "Maintain Fast-Forward", "Cursor Memory", "Battle Memory",
				"Persona Memory", "Horizontal Invert", "Vertical Invert", "Camera Shake",
			"Camera Auto-Adjust", "Camera Auto-Adjust During Cover",
			"Rotate Mini Map with Camera", "Network Functions", "Camera Speed",
				"Mouse Sensitivity", "Controller Sensitivity", "Button Display",
				"Change Difficulty"],
			0x5c, 0xb8, 0x388, 32, 63,
			new[] { 0x88, 0x48 },
			32, 16, SystemOptions(),
			0, 0x141884CD0, WideValueBase: 0x38c,
			OkPath: [0x88, 0x48],
			CountAt: 0x50), // live row count
	];
	private static readonly nint ControlTypeTable = (nint)0x142400D10;
	// Names searched for the active page; the found index picks its layout.
	private static readonly string[] PresentNames =
		[.. SubScreens.Select(static s => s.Present)];
	private unsafe int ReadCursor(nint work, int cursorOff, int widget, int rows) {
		// The cursor lives behind the widget hop when one is given.
		if (widget >= 0) {
			nint node = 0;
			if (!Utils.TryReadRaw(work + widget, &node, 8) || node < 0x10000) return -1;
			work = node;
		}
		uint row = 0;
		// The cursor is read unsigned, so a negative word becomes huge and fails the bound check
		// instead of indexing Rows.
		if (!Utils.TryReadRaw(work + cursorOff, &row, 4) || row >= rows) return -1;
		return (int)row;
	}
	private static readonly string[] ScreenModes = ["Full Screen", "Borderless", "Window"];
	private readonly record struct SubScreen(
		string Present, string Owner, string[] Rows, int Cursor, int Widget = -1,
		int ValueBase = -1, int ValueStride = 0, uint ValueMax = 0, int[]? ValueHops = null,
		int IdArray = -1, int ToggleRows = 0, string[]?[]? Options = null, long HelpPairs = 0,
		long HelpById = 0, int WideValueBase = -1, bool IsDisplay = false, int[]? OkPath = null,
		int CountAt = -1);
}
