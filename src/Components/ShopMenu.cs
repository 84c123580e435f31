/*
 * Runs a background loop that reads the shop task's work block from game memory every 20 ms and
 * turns it into speech and a side panel. Poll reads 0x240 bytes of that block, picks a Shop
 * profile from the data pointer and passes the buffer to Offer for the panel and to State for the
 * spoken line. State compares a tuple of state, cursor and context against the last one spoken and
 * returns null when nothing changed, so each position is announced once. Purchases, sales and
 * custom jobs finish over several polls. A confirm screen records what was offered, and later
 * passes announce it once the money or the fitted part changes. Closing the shop resets all of
 * this per-visit state.
 */
using System.Globalization;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;
using static p5r.accessibility.Native.TaskRegistry;

namespace p5r.accessibility.Components;

// Speaks the shops. Every shop runs on the base task "fcl_shop_base"; the shop's data address at 2408 picks which one it is.
internal class ShopMenu
{
	private const string BaseTask = "fcl_shop_base"; // The task that runs every shop
	/// <summary>
	/// Screen numbers, compared with the short at offset 4 of the work block; State and Offer each
	/// switch on them.
	/// </summary>
	private const int Commands = 13;
	private const int Member = 14;
	private const int List = 16, Compare = 17;
	private const int Quantity = 18, Confirm = 19;
	private const int Equip = 26;
	private const int Appraisal = 28;
	private const int SellList = 30, SellQuantity = 32, SellConfirm = 33, SellAllConfirm = 34;
	private const int AccessoryList = 36, AccessoryConfirm = 37;
	private const int CustomGuns = 21, CustomParts = 22, CustomConfirm = 23;
	/// <summary>
	/// Equipment slot index passed for guns, so the gun list compares stats against the ranged
	/// weapon the member has equipped.
	/// </summary>
	private const int RangedSlot = 1;
	/// <summary>
	/// Id given to ConfidantAbility.Active; when it returns true, the custom gun list adds "Custom
	/// price: free." on entry.
	/// </summary>
	private const int OnTheHouse = 279;
	private const int Money = 0x028551FC; // Money, from the game's base address
	/// <summary>
	/// Static, so an unknown address is logged once and again only when a different one appears.
	/// </summary>
	private static nint loggedData; // The last unknown shop data address logged
	/// <summary>
	/// Arguments follow the Shop record: Name, Look, Menu, Who, Browse, HowMany, Sure, PutOn,
	/// TakeOld, Selling, SellHowMany, SellSure. An empty prompt leaves only a leading space before
	/// the spoken line.
	/// </summary>
	private static readonly Shop Clinic = new("Takemi Medical Clinic", "The medicine list sits on a white card at the left under the clinic's name and today's date; Takemi lounges as a white silhouette on the right, over a bright blue wash of bubbles.", "", "", "What are you buying...?", "How many...?", "Is this fine...?", "", "", "", "", "");
	/// <summary>
	/// Added through Looks.After when the clinic's accessory list is first entered.
	/// </summary>
	private const string ClinicAccessoriesLook = "The same white card lists the accessories with their prices under the clinic's name and the date; a card below it shows the chosen one's skill, its info and how many you have, Takemi's white silhouette on the right.";
	private static readonly Shop Airsoft = new("Airsoft Shop Untouchable, Munehisa Iwai", "Iwai stands behind a green chain-link fence in black and white, a lollipop stick in his mouth; your choices hang from the fence as green tags, Sell in yellow, with your money at the bottom right.", "Whaddya want?", "Who's it for?", "Which one ya want?", "How many?", "This good?", "They putting it on?", "Want me to take that?", "What're you selling?", "How many?", "That good?");
	/// <summary>
	/// Compared with the pointer at work+2408. Any other value, including 0 from a failed read,
	/// selects Generic.
	/// </summary>
	private static readonly nint ClinicData = unchecked((nint)0x14240EC38), AirsoftData = unchecked((nint)0x142416538);
	/// <summary>
	/// Keyed by screen number: 14 Member, 16 List, 17 Compare, 30 SellList, 21 CustomGuns, 22
	/// CustomParts. Poll appends a look only on entering that screen, and only while Looks.Take
	/// allows it for the key.
	/// </summary>
	private static readonly Dictionary<int, string> AirsoftScreenLooks = new()
	{
		[14] =
			"The party hangs from a chain as green dog tags down the middle, the chosen one white with their code name; their current gear is listed at the top left, Iwai on the right.",
		[16] =
			"A bright green board: the chosen member's code-name tag at the top left with LB and RB, the goods with price and how many you own in the middle, stats and an EFFECT INFO card along the bottom, Iwai behind the fence on the right.",
		[17] =
			"The equipped item sits on top in black, the one you are looking at on a white card below it, with orange arrows marking what goes up or down.",
		[30] =
			"Everything turns yellow: the tab at the top left with LB and RB, your items with their sell price and count in the middle, the EFFECT INFO card along the bottom.",
		[21] =
			"A yellow-green board: CUSTOM RANGED WEAPON in a black burst at the bottom left, the member's code-name tag at the top left with Q and E, the guns with their custom price in the middle, their numbers and an EFFECT INFO card along the bottom, Iwai on the right beside a red CUSTOM PRICE burst.",
		[22] =
			"CUSTOM in big letters at the top left over the gun and its numbers; the jobs hang as yellow-green cards down the middle, each with what it does, the chosen one showing the gun's numbers after it; Iwai's face fills the right.",
	};
	private static readonly Shop Generic = new("Shop", "", "", "Who's it for?", "", "How many?", "", "", "", "", "How many?", ""); // A shop not seen before; the data address is logged

	// What each command button does
	private static readonly Dictionary<int, string> CommandNames = new()
	{
		[0] = "Buy Melee Weapon", [1] = "Buy Ranged Weapon", [2] = "Buy Protector", [3] = "Buy Accessory",
		[11] = "Sell", [6] = "Buy Items", [13] = "Buy Accessories", [5] = "Customize"
	};

	// Sell-screen tabs
	private static readonly Dictionary<int, string> SellTabs = new()
	{
		[0] = "Melee Weapons", [1] = "Ranged Weapons", [2] = "Protectors", [3] = "Accessories", [4] = "Items", [5] = "Treasure"
	};

	/// <summary>
	/// Initializes MenuPanel before the thread starts. The thread is a background thread, so it
	/// does not keep the process alive.
	/// </summary>
	internal ShopMenu()
	{
		MenuPanel.Init();
		_thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ShopMenu" };
		_thread.Start();
	}

	/// <summary>
	/// Runs forever. An exception is logged and followed by a one-second pause, and the loop then
	/// goes on.
	/// </summary>
	private unsafe void Poll()
	{
		// One buffer is reused every pass. Every offset State and Offer read from it lies below
		// 0x240.
		var w = stackalloc byte[0x240];
		(int, int, int, int) spoken = (-1, -1, -1, -1); // state, cursor, tab or member, extra
		// While true, the next line spoken gets the shop name, the clinic half-off note and the
		// money around it. It is then cleared until the shop closes.
		bool browse = true; // Speak the shop name once per visit
		// lastMember and lastTab make list lines name the member or tab only when it changes.
		// lastState limits the unknown-state log to one entry per change.
		int lastMember = -1, lastTab = -1, lastState = -1;
		// Money at the moment a confirmation screen was entered. It is compared later to tell a
		// finished deal from a cancelled one.
		uint moneyBefore = 0;
		string done = null; // What a finished deal or job says
		(string, int, bool) deal = default; // Bought or sold: what, the item id, whether it was a sale

		while (true)
		{
			// Polls about fifty times a second.
			Thread.Sleep(20);
			try
			{
				// Out of focus, only the panel is withdrawn. spoken is kept, so regaining focus
				// does not repeat the current line.
				if (!Utils.GameHasFocus()) { _panel.Withdraw(); continue; }
				// A result of 0 means no shop task is running.
				nint work = WorkOf(FindNode(BaseTask));
				// No task, a failed read, or a state of 7 or 49 and above counts as leaving the
				// shop. Every per-visit value resets, so the next visit starts with the shop name
				// again.
				if (work == 0 || !Utils.TryReadRaw(work, w, 0x240) || *(short*)(w + 4) is >= 49 or 7)
				{
					_panel.Withdraw();
					spoken = (-1, -1, -1, -1);
					browse = true;
					lastMember = lastTab = -1;
					done = null;
					deal = default;
					continue;
				}
				// dataAddress stays 0 if the read fails, which maps to Generic below.
				nint dataAddress = 0; Utils.TryReadRaw(work + 2408, &dataAddress, 8);
				var shop = dataAddress == AirsoftData ? Airsoft : dataAddress == ClinicData ? Clinic : Generic;
				if (shop == Generic && dataAddress != loggedData) { Utils.LogDebug($"[Shop] unknown shop data {dataAddress:X}"); loggedData = dataAddress; }
				int state = *(short*)(w + 4);
				// Money stays 0 if this read fails.
				uint money = 0; Utils.TryReadRaw(Utils.BaseAddress + Money, &money, 4);
				// Once the confirmation is gone and the money moved, the deal went through
				if (deal.Item1 != null && state is not (Confirm or Appraisal or SellConfirm or SellAllConfirm or AccessoryConfirm) && money != moneyBefore)
				{
					// A zero in the low 12 bits marks a sell-all row, so the owned count is
					// skipped. For example, deal ("3 X", id, true) with money at 12,000 gives
					// "Sold 3 X. Have 2. 12,000 yen."
					int have = (deal.Item2 & 0xFFF) != 0 ? ItemData.Owned(deal.Item2) : -1;
					done = $"{(deal.Item3 ? "Sold" : "Bought")} {deal.Item1}.{(have >= 0 ? $" Have {have}." : "")} {Yen(money)}.";
					deal = default;
				}
				else if (deal.Item1 != null && state is Commands or List or SellList or AccessoryList && money == moneyBefore) deal = default;
				// A confirmed custom job is spoken once the fitted part changes, or given up after a second and a half
				if (_customOrder.Item1 != 0 && state != CustomConfirm)
				{
					// The timer starts on the first pass after the confirm screen closes.
					if (_customAt == 0) _customAt = Environment.TickCount64;
					// Compared with the part recorded at confirmation. A change means the job went
					// through.
					int fitted = ItemData.FittedPart(_customOrder.Item1);
					if (fitted != _customOrder.Item2 && ItemText.ItemName(_customOrder.Item1) is string gun)
					{
						// A negative fitted part means none is fitted now, so the job is read as a
						// removal.
						done = fitted >= 0 && ItemData.PartName(fitted) is string part ? $"Done: {gun} with {part}." : "Done: " + gun + ", custom part removed.";
						_customOrder = default;
					}
					else if (Environment.TickCount64 - _customAt > 1500) _customOrder = default;
					// The timer is cleared whenever the order ends, whether it was announced or
					// timed out.
					if (_customOrder.Item1 == 0) _customAt = 0;
				}
				// Runs every pass, whether or not anything is spoken. Each Show call gets a key
				// string that carries every value its panel displays.
				Offer(state, w, money);
				// Taken before State updates spoken, so the look additions below can tell a
				// freshly entered screen.
				int was = spoken.Item1;
				string line = State(shop, state, w, ref spoken, ref lastMember, ref lastTab, ref deal, money, ref moneyBefore);
				// The airsoft look for a screen is appended only when the state has just changed
				// and Looks.Take allows it for that key.
				if (line != null && shop == Airsoft && was != state && AirsoftScreenLooks.TryGetValue(state, out var look) && Looks.Take($"shop.airsoft.{state}")) line += " " + look;
				// The clinic's accessory look is attached through Looks.After, only when the
				// accessory list is first entered.
				if (line != null && shop == Clinic && state == AccessoryList && was != state) line = Looks.After(line, "shop.clinic.accessories", ClinicAccessoriesLook);
				if (done != null)
				{
					// On the lists the finished deal is said alone
					if (state is List or CustomGuns or CustomParts or SellList or AccessoryList) line = null;
					// A finished deal is said first, followed by any line for the screen that
					// follows it.
					line = line == null ? done : $"{done} {line}";
					done = null;
				}
				if (line == null)
				{
					// Logs screens the switch does not handle, once each time the state changes.
					if (state != lastState && state is not (Commands or Member or List or Compare or Quantity or Confirm or CustomGuns or CustomParts or CustomConfirm or Equip or Appraisal or SellList or SellQuantity or SellConfirm or SellAllConfirm or AccessoryList or AccessoryConfirm)) Utils.LogDebug($"[Shop] state {state:X}");
					lastState = state;
					continue;
				}
				// The first line of a visit becomes "Name. [Half off.] line. N yen." On the
				// clinic, the half-off note depends on ClinicHalfOff.
				if (browse) { browse = false; string halfOff = shop == Clinic && ClinicHalfOff() ? " Half off." : ""; line = $"{shop.Name}.{halfOff} {Sentence(line)} {Yen(money)}."; if (shop.Look.Length > 0) line = Looks.After(line, "shop." + shop.Name, shop.Look); }
				Speech.SayAsync(line, true);
			}
			catch (Exception ex) { Utils.LogError($"[Shop] poll failed: {ex.GetType().Name}: {ex.Message}"); Thread.Sleep(1000); }
		}
	}

	/// <summary>
	/// Returns the line for the current screen, or null when the data fails a bounds check or
	/// matches what was last spoken. It updates spoken, the last member and tab, and, on confirm
	/// screens, the pending deal and moneyBefore.
	/// </summary>
	private static unsafe string State(Shop shop, int state, byte* w, ref (int, int, int, int) spoken, ref int lastMember, ref int lastTab, ref (string, int, bool) deal, uint money, ref uint moneyBefore)
	{
		// The list index is the sum of the two shorts at 0x4A and 0x4C. Every list screen and
		// Offer use the same index.
		int count = *(int*)(w + 0x90), cursor = *(short*)(w + 0x4A) + *(short*)(w + 0x4C);
		nint rows = *(nint*)(w + 0x88);
		int member = MemberId(w), category = *(short*)(w + 0x1FA);
		int was = spoken.Item1;
		// True only on the first pass in a screen. It adds the shop's prompt for that screen.
		bool newScreen = was != state;
		string line = null;

		switch (state)
		{
			case Commands:
			{
				int command = *(int*)(w + 0x1DC), commands = *(ushort*)(w + 0x1DA);
				// At most 16 commands, because the button ids are 16 shorts starting at 0x1B8,
				// which ends just before the count at 0x1DA.
				if ((uint)command >= commands || commands > 16 || spoken == (state, command, 0, 0)) return null;
				// For example, command 2 of 5 whose button is 6 is read as "Buy Items, 3 of 5".
				int button = *(short*)(w + 0x1B8 + command * 2);
				string talk = CommandNames.TryGetValue(button, out string said) ? said : $"Option {button}";
				if (!CommandNames.ContainsKey(button)) Utils.LogDebug($"[Shop] unknown command {button}");
				line = $"{talk}, {command + 1} of {commands}";
				if (newScreen) line = shop.Menu + " " + line;
				spoken = (state, command, 0, 0);
				// Cleared so the next list names the member and tab again.
				lastMember = lastTab = -1;
				break;
			}
			case Member: // Who gets it
			{
				int picked = *(short*)(w + 0x1FC), members = *(short*)(w + 0x1F8);
				// At most 12 members, matching the id table at offset 482 that MemberId reads.
				if ((uint)picked >= (uint)members || members > 12 || spoken == (state, picked, 0, 0)) return null;
				string who = Party.Name(member);
				if (who == null) return null;
				var wearing = new List<string>();
				// Four equipment slots. An empty slot, or one whose name is unknown, is left out.
				for (int slot = 0; slot < 4; slot++)
				{
					int worn = Party.Equipped(member, slot);
					if (worn > 0) { string piece = ItemText.ItemName(worn); if (piece != null) wearing.Add(Party.SlotNames[slot] + ": " + piece); }
				}
				line = $"{who}, {picked + 1} of {members}. {string.Join(". ", wearing)}.";
				if (newScreen) line = shop.Who + " " + line;
				spoken = (state, picked, 0, 0);
				// Stored so the list that follows does not repeat the member's name.
				lastMember = member;
				break;
			}
			case List:
			case Compare:
			case SellList:
			case AccessoryList:
			{
				bool sale = state == SellList;
				int sellTab = sale ? *(short*)(w + 0x222) : -1;
				// A rows pointer below 0x10000 or a count outside 0 to 400 is treated as not
				// ready, and nothing is said.
				if (count < 0 || count > 400 || rows < 0x10000) return null;
				var items = new List<string>();
				// The tab name is added only when the sell tab differs from the last one spoken.
				if (sale && sellTab != lastTab) { items.Add(SellTabs.TryGetValue(sellTab, out string said) ? said : $"Tab {sellTab}"); lastTab = sellTab; }
				// The member is named only in equipment categories (below 4), and only when the
				// member has changed.
				if (!sale && category < 4 && member > 0 && member != lastMember) { string memberName = Party.Name(member); if (memberName != null) { items.Add(memberName); lastMember = member; } }
				if (count == 0)
				{
					// An empty list uses cursor -1 in its key, so "Nothing here." is said once per
					// tab and member.
					if (spoken == (state, -1, sellTab, member)) return null;
					items.Add("Nothing here.");
					spoken = (state, -1, sellTab, member);
				}
				else
				{
					if ((uint)cursor >= (uint)count) return null;
					var row = Row(rows, cursor);
					if (row == null) return null;
					// When buying, this is the owned count plus copies the party wears (equipment
					// only). When selling, it is the row's own count.
					int have = !sale
						? ItemData.Owned(row.Value.Id) + (category < 4 ? EquippedCount(w, row.Value.Id) : 0)
						: row.Value.Max;
					// Tab and member share one slot. Tab 2 with member 3 gives 2003, and a buy
					// list with tab -1 and member 3 gives -997.
					var key = (state, cursor, sellTab * 1000 + member, have);
					if (spoken == key && items.Count == 0) return null;
					if (state == List && was == Compare && spoken.Item2 == cursor && items.Count == 0) { spoken = key; return null; } // Backing out of the comparison says nothing more
					string text = sale ? SellRowLine(row.Value, cursor, count, sellTab) : BuyRowLine(row.Value, cursor, count, have, category < 4 ? member : -1, category);
					if (text == null) return null;
					items.Add(text);
					spoken = key;
				}
				line = string.Join(". ", items);
				// Entering Compare reads the equipped piece first. Returning from Compare to List
				// adds no prompt.
				if (newScreen && state == Compare) line = "Compare. " + EquippedLine(member, category) + " " + line;
				else if (newScreen && was != Compare) line = (sale ? shop.Selling : shop.Browse) + " " + line;
				break;
			}
			case CustomGuns: // A gun to customize
			{
				// Guns are limited to 64 rows. The same pointer and index checks as the lists
				// apply.
				if (count <= 0 || count > 64 || rows < 0x10000 || (uint)cursor >= (uint)count) return null;
				var gun = Row(rows, cursor);
				if (gun == null) return null;
				var gunTalk = new List<string>();
				if (member > 0 && member != lastMember) { string memberName = Party.Name(member); if (memberName != null) { gunTalk.Add(memberName); lastMember = member; } }
				// The gun id is in the key, so the line is spoken again if the row under the
				// cursor changes without the cursor moving.
				var gunKey = (state, cursor, member, gun.Value.Id);
				if (spoken == gunKey && gunTalk.Count == 0) return null;
				var gunLine = CustomGunLine(gun.Value, cursor, count, member);
				if (gunLine == null) return null;
				gunTalk.Add(gunLine);
				spoken = gunKey;
				line = string.Join(". ", gunTalk);
				// The prompt is said on arrival from the command menu, not when backing out of the
				// parts list.
				if (newScreen && was != CustomParts)
				{
					line = "Which one?" + (ConfidantAbility.Active(OnTheHouse) == true ? " Custom price: free." : "") + " " + line;
				}
				break;
			}
			case CustomParts:
			{
				if (count <= 0 || count > 16 || rows < 0x10000 || (uint)cursor >= (uint)count) return null;
				if (spoken == (state, cursor, 0, 0)) return null;
				// Rows whose kind or gun id fails the checks in PartRow are skipped without
				// speech.
				if (PartRow(rows, cursor) is not { } part || PartLine(part, cursor, count) is not string partLine) return null;
				// Entering from the gun list also reads the gun's current numbers. Returning from
				// the confirmation reads only the job.
				line = newScreen && was != CustomConfirm ? $"{GunNow(part.Gun)} What job it'll be? {partLine}" : partLine;
				spoken = (state, cursor, 0, 0);
				break;
			}
			case CustomConfirm:
			{
				// A value of 1 means Do it, and any other value Cancel.
				int answer = *(short*)(w + 0x1FE);
				if (spoken == (state, answer, cursor, 0)) return null;
				string ask = answer == 1 ? "Do it" : "Cancel";
				line = ask;
				if (newScreen && PartRow(rows, cursor) is { } confirmed && ItemText.ItemName(confirmed.Gun) is string gunName)
				{
					string job = confirmed.Remove ? "Remove Custom Part" : ItemData.PartName(confirmed.Part) ?? "";
					line = $"This how you want it? {gunName}, {job}. {ask}";
					// Recorded only when the screen is entered. Poll then watches for the fitted
					// part to change, for up to 1.5 seconds after the screen closes.
					_customOrder = (confirmed.Gun, ItemData.FittedPart(confirmed.Gun)); // Spoken once the fitted part changes
				}
				spoken = (state, answer, cursor, 0);
				break;
			}
			case Quantity: // How many to buy or sell
			case SellQuantity:
			{
				bool selling = state == SellQuantity;
				// The buy and sell quantities sit at different offsets.
				int quantity = *(short*)(w + (selling ? 0x22C : 0x204));
				if ((uint)cursor >= (uint)count) return null;
				if (spoken == (state, quantity, cursor, 0)) return null;
				var one = Row(rows, cursor);
				if (one == null) return null;
				// Multiplied in long before the cast to uint. For example, 3 at 1,200 gives "3,
				// total 3,600 yen".
				line = $"{quantity}, {(selling ? "you get" : "total")} {Yen((uint)((long)quantity * one.Value.Price))}";
				if (newScreen)
				{
					// Entering also gives the limit: the row's count is the stock limit when
					// buying and the amount held when selling.
					line = (selling ? shop.SellHowMany : shop.HowMany) + " " + line + (selling ? $". You have {one.Value.Max}." : $". Up to {one.Value.Max}.");
				}
				spoken = (state, quantity, cursor, 0);
				break;
			}
			case Confirm:
			case SellConfirm:
			case AccessoryConfirm:
			{
				bool sell = state == SellConfirm;
				// The selling choice sits at 0x228, and buying and accessories at 0x1FE. A value
				// of 1 means yes.
				int pick = *(short*)(w + (sell ? 0x228 : 0x1FE));
				if ((uint)cursor >= (uint)count || spoken == (state, pick, cursor, 0)) return null;
				var chosen = Row(rows, cursor);
				if (chosen == null) return null;
				var ask = sell ? pick == 1 ? "Sell" : "Don't Sell" : pick == 1 ? "Buy" : "Cancel";
				if (newScreen)
				{
					// A sale uses the sell quantity. Buying uses the buy quantity when it is
					// positive, and accessories always count 1.
					int bought = sell ? *(short*)(w + 0x22C)
						: state == Confirm && *(short*)(w + 0x204) > 0 ? *(short*)(w + 0x204) : 1;
					string name = ItemText.ItemName(chosen.Value.Id) ?? "item";
					string article = bought > 1 ? $"{bought} {name}" : name;
					line = $"{(sell ? shop.SellSure : shop.Sure)} {article}, {Yen((uint)((long)bought * chosen.Value.Price))}. {ask}";
					// Set only when the confirmation is entered, so Poll can later see whether
					// money moved after it closed.
					moneyBefore = money;
					deal = (article, chosen.Value.Id, sell);
				}
				else line = ask;
				spoken = (state, pick, cursor, 0);
				break;
			}
			case SellAllConfirm:
			{
				int pickAll = *(short*)(w + 0x22A);
				if ((uint)cursor >= (uint)count || spoken == (state, pickAll, cursor, 0)) return null;
				var all = Row(rows, cursor);
				if (all == null) return null;
				string sellAll = pickAll == 1 ? "Sell" : "Don't Sell";
				if (newScreen)
				{
					int tab = *(short*)(w + 0x222);
					// An unknown tab is read as "all of it".
					string scope = "all " + (SellTabs.TryGetValue(tab, out string said) ? said : "of it");
					// The row's price is used as the sell-all total.
					line = $"{shop.SellSure} Sell {scope}, {Yen(all.Value.Price)}. {sellAll}";
					moneyBefore = money;
					// Recorded as a sale, so Poll says "Sold all ..." once the money changes.
					deal = (scope, all.Value.Id, true);
				}
				else line = sellAll;
				spoken = (state, pickAll, cursor, 0);
				break;
			}
			case Equip:
			{
				int equipping = *(short*)(w + 0x200);
				if (spoken == (state, equipping, 0, 0)) return null;
				string wear = equipping == 1 ? "Equip" : "Don't Equip";
				line = newScreen ? shop.PutOn + " " + wear : wear;
				spoken = (state, equipping, 0, 0);
				break;
			}
			case Appraisal:
			{
				// Offered after a purchase: whether to sell the piece being replaced.
				int discarding = *(short*)(w + 0x202);
				if (spoken == (state, discarding, 0, 0)) return null;
				string discard = discarding == 1 ? "Sell" : "Don't Sell"; // The old piece
				if (newScreen)
				{
					// The old item id and the money offered for it. A negative amount is spoken as
					// 0.
					int oldId = *(ushort*)(w + 0x208), returned = *(int*)(w + 0x20C);
					string gear = ItemText.ItemName(oldId) ?? "the old one";
					line = $"{shop.TakeOld} {gear}, {Yen((uint)Math.Max(returned, 0))}. {discard}";
					moneyBefore = money;
					// Recorded as a sale under the old piece's name, with its id for the owned
					// count.
					deal = (gear, oldId, true);
				}
				else line = discard;
				spoken = (state, discarding, 0, 0);
				break;
			}
		}
		return line;
	}

	// The panel beside the screen, from the same reads
	private unsafe void Offer(int state, byte* w, uint money)
	{
		// Builds the panel from the same buffer. Each Show call gets a key made of every value the
		// panel shows, plus a builder that is called with those values.
		switch (state)
		{
			case Commands:
				_panel.Withdraw();
				break;
			case Member:
			{
				// An invalid member leaves the current panel in place.
				int member = MemberId(w), cursor = *(short*)(w + 0x1FC), n = *(short*)(w + 0x1F8);
				if (member <= 0 || Party.Name(member) is not string who) break;
				_panel.Show($"member|{member}|{money}", () =>
				{
					var wearing = new List<PanelCursor.Row> { ShopPanel.Items(new[] { who, $"{cursor + 1} of {n}" }) };
					for (int slot = 0; slot < 4; slot++)
					{
						int worn = Party.Equipped(member, slot);
						if (worn > 0 && ItemText.ItemName(worn) is string piece)
							wearing.Add(ShopPanel.Items(new[] { Party.SlotNames[slot] + ": " + piece }.Concat(StatItems(worn, 0)).ToArray()));
					}
					wearing.Add(ShopPanel.Items(new[] { Yen(money) }));
					return wearing;
				});
				break;
			}
			case CustomGuns:
			{
				// Any failed check withdraws the panel instead of leaving stale data.
				int count = *(int*)(w + 0x90), index = *(short*)(w + 0x4A) + *(short*)(w + 0x4C), member = MemberId(w);
				nint rows = *(nint*)(w + 0x88);
				if (count <= 0 || count > 64 || rows < 0x10000 || (uint)index >= (uint)count
					|| Row(rows, index) is not { } gun) { _panel.Withdraw(); break; }
				string name = ItemText.ItemName(gun.Id);
				if (name == null) { _panel.Withdraw(); break; }
				// The fitted part is in the key, so the panel reflects a finished job.
				_panel.Show($"customgun|{index}|{gun.Id}|{member}|{money}|{ItemData.FittedPart(gun.Id)}", () =>
				{
					// Slot 1 is the ranged slot, and the gun's stats are marked against it.
					int worn = member > 0 ? Party.Equipped(member, 1) : 0;
					var mods = StatItems(gun.Id, worn);
					int fitted = ItemData.FittedPart(gun.Id);
					return ShopPanel.Rows(new PanelCursor.Row?[]
					{
						ShopPanel.Items(new[] { name, gun.Id == worn && worn > 0 ? "equipped" : null, Yen(gun.Price), $"{index + 1} of {count}" }),
						mods.Count > 0 ? ShopPanel.Items(mods.ToArray()) : null,
						ShopPanel.Text(fitted >= 0 && ItemData.PartName(fitted) is string part ? "Fitted: " + part : null),
						ShopPanel.Text(ItemData.Effect(gun.Id) is { } effect ? "Effect: " + effect : null),
						ShopPanel.Text(ItemText.ItemDescription(gun.Id)),
						ShopPanel.Items(new[] { Yen(money) })
					});
				});
				break;
			}
			case CustomParts:
			case CustomConfirm:
			{
				int count = *(int*)(w + 0x90), index = *(short*)(w + 0x4A) + *(short*)(w + 0x4C);
				nint rows = *(nint*)(w + 0x88);
				// Parts are limited to 16 rows, the same limit State uses.
				if (count <= 0 || count > 16 || rows < 0x10000 || (uint)index >= (uint)count
					|| PartRow(rows, index) is not { } p) { _panel.Withdraw(); break; }
				string name = p.Remove ? "Remove Custom Part" : ItemData.PartName(p.Part);
				if (name == null) { _panel.Withdraw(); break; }
				_panel.Show($"custompart|{index}|{p.Gun}|{p.Part}|{p.Remove}|{money}", () =>
				{
					// "fitted" is shown only when this row's part is the one on the gun now.
					bool fitted = !p.Remove && ItemData.FittedPart(p.Gun) == p.Part;
					return ShopPanel.Rows(new PanelCursor.Row?[]
					{
						ShopPanel.Items(new[] { name, fitted ? "fitted" : null, $"{index + 1} of {count}" }),
						ShopPanel.Items(PartResults(p).ToArray()),
						ShopPanel.Text(ItemData.EffectName(p.Effect) is { } effect ? "Effect: " + effect : null),
						ShopPanel.Text(p.Remove ? null : ItemData.PartDescription(p.Part)),
						ShopPanel.Text(GunNow(p.Gun)),
						ShopPanel.Items(new[] { Yen(money) })
					});
				});
				break;
			}
			case List: case Compare: case Quantity: case Confirm: case SellList: case SellQuantity: case SellConfirm: case SellAllConfirm: case AccessoryList: case AccessoryConfirm:
			{
				// Sell screens take the tab and the row's own count. Buy screens take the member
				// and the owned-plus-worn count.
				bool sell = state == SellList || state is SellQuantity or SellConfirm or SellAllConfirm;
				int count = *(int*)(w + 0x90), index = *(short*)(w + 0x4A) + *(short*)(w + 0x4C), category = *(short*)(w + 0x1FA);
				nint rows = *(nint*)(w + 0x88);
				if (count <= 0 || count > 400 || rows < 0x10000 || (uint)index >= (uint)count
					|| Row(rows, index) is not { } row) { _panel.Withdraw(); break; }
				int tab = sell ? *(short*)(w + 0x222) : -1;
				// Only equipment categories (below 4) have a member to compare against.
				int member = !sell && category < 4 ? MemberId(w) : -1;
				int have = sell ? row.Max : ItemData.Owned(row.Id) + (category < 4 ? EquippedCount(w, row.Id) : 0);
				bool compare = state == Compare;
				_panel.Show($"{(sell ? "sell" : "buy")}|{compare}|{tab}|{index}|{row.Id}|{have}|{member}|{money}", () => ItemRows(row, index, count, have, sell, tab, compare, member, category, money));
				break;
			}
			default:
				break;
		}
	}

	/// <summary>
	/// Lays out the item panel: a summary row, then stats, the equipped piece (in Compare only),
	/// effect, description and money. Null rows are passed to ShopPanel.Rows as they are.
	/// </summary>
	private static List<PanelCursor.Row> ItemRows(ShopRow row, int index, int count, int have, bool sell, int tab, bool compare, int member, int slot, uint money)
	{
		string progress = $"{index + 1} of {count}";
		var purse = ShopPanel.Items(new[] { Yen(money) });
		// The "Sell all" entry of a tab
		if (sell && (row.Id & 0xFFF) == 0) return ShopPanel.Rows(new PanelCursor.Row?[] { ShopPanel.Items(new[] { ("Sell all " + (SellTabs.TryGetValue(tab, out var names) ? names : "")).TrimEnd(), Yen(row.Price), progress }), purse });
		// An item with no name gives an empty panel.
		string name = ItemText.ItemName(row.Id);
		if (name == null) return new List<PanelCursor.Row>();
		int worn = member > 0 && slot is >= 0 and < 4 ? Party.Equipped(member, slot) : 0;
		// "equipped" takes priority over "new". Sell panels show neither.
		string status = sell ? null : row.Id == worn && worn > 0 ? "equipped" : row.New ? "new" : null;
		var info = ShopPanel.Items(new[] { name, Yen(row.Price), sell ? $"you have {have}" : $"have {have}", status, progress });
		var mods = StatItems(row.Id, worn);
		PanelCursor.Row? against = null;
		if (compare)
		{
			// Compare adds a row for the equipped piece with its unmarked stats, or "Equipped:
			// nothing".
			against = worn > 0 && ItemText.ItemName(worn) is string piece
				? ShopPanel.Items(new[] { "Equipped: " + piece }.Concat(StatItems(worn, 0)).ToArray())
				: ShopPanel.Items(new[] { "Equipped: nothing" });
		}
		var effect = ItemData.Effect(row.Id);
		return ShopPanel.Rows(new PanelCursor.Row?[]
		{
			info, mods.Count > 0 ? ShopPanel.Items(mods.ToArray()) : null, against, ShopPanel.Text(effect != null ? "Effect: " + effect : null),
			ShopPanel.Text(ItemText.ItemDescription(row.Id)), purse
		});
	}

	// What the equipped piece reads as now
	private static string EquippedLine(int member, int slot)
	{
		// Slots outside 0 to 3, or a member of 0 or less, count as nothing equipped.
		int worn = member > 0 && slot is >= 0 and < 4 ? Party.Equipped(member, slot) : 0;
		if (worn <= 0 || ItemText.ItemName(worn) is not string name) return "Equipped: nothing.";
		var lines = new List<string> { "Equipped: " + name };
		string stats = Stats(worn, 0);
		if (stats != null) lines.Add(stats);
		string effect = ItemData.Effect(worn);
		if (effect != null) lines.Add(effect);
		string description = ItemText.ItemDescription(worn);
		if (description != null) lines.Add(description);
		// Name, stats, effect and description are joined with periods and closed by Sentence.
		return Sentence(string.Join(". ", lines));
	}

	// How many of the item the party members wear
	private static unsafe int EquippedCount(byte* w, int id)
	{
		// The member count and the id table at 482 are the same ones MemberId uses.
		int n = *(short*)(w + 0x1F8);
		int extra = 0;
		// A count outside 1 to 12 counts no one.
		if (n <= 0 || n > 12) return 0;
		for (int m = 0; m < n; m++)
		{
			int character = *(short*)(w + 482 + m * 2);
			// Every matching slot counts, so two members wearing the same piece add 2.
			for (int slot = 0; slot < 4; slot++) if (Party.Equipped(character, slot) == id) extra++;
		}
		return extra;
	}

	// A custom job's row: 36 bytes, kind 1 fits a part, kind 2 removes it
	private static unsafe PartRowData? PartRow(nint rows, int index)
	{
		var b = stackalloc byte[36];
		// Byte 6 is the kind, and any other value rejects the row.
		if (!Utils.TryReadRaw(rows + index * 36, b, 36) || (b[6] != 1 && b[6] != 2)) return null;
		int gun = *(ushort*)(b + 4);
		// Only gun ids whose top four bits equal 8 are accepted.
		if ((gun >> 12 & 15) != 8) return null;
		// Fields: gun at 4, part at 22, attack at 26, accuracy at 28, rounds at 30, effect at 32,
		// price as the u4 at 0.
		return new PartRowData(gun, b[6] == 2, *(ushort*)(b + 22), *(ushort*)(b + 26), *(ushort*)(b + 28), *(ushort*)(b + 30), *(ushort*)(b + 32), *(uint*)b);
	}

	// The gun's numbers after the job, against what it has now
	private static List<string> PartResults(PartRowData p)
	{
		// Compared by position with the gun's current stats. For example, attack 120 after against
		// 100 now gives "Attack 120 up". Equal or missing values get no mark.
		var now = ItemData.Stats(p.Gun);
		int[] after = { p.Attack, p.Accuracy, p.Rounds };
		return new[] { "Attack", "Accuracy", "Rounds" }
			.Select((label, i) => $"{label} {after[i]}" + (i < now.Count && now[i].Item2 != after[i] ? after[i] > now[i].Item2 ? " up" : " down" : ""))
			.ToList();
	}

	// A job: its name, the gun's numbers after it, the effect it adds, the description; "Remove Custom Part" otherwise
	private static string PartLine(PartRowData p, int index, int count)
	{
		// A row with no part name is not spoken.
		string name = p.Remove ? "Remove Custom Part" : ItemData.PartName(p.Part);
		if (name == null) return null;
		bool fitted = !p.Remove && ItemData.FittedPart(p.Gun) == p.Part;
		var lines = new List<string>
		{
			$"{name}{(fitted ? ", fitted" : "")}{(p.Price > 0 ? ", " + Yen(p.Price) : "")}, {index + 1} of {count}"
		};
		lines.Add(string.Join(", ", PartResults(p)));
		// With no effect from the job, "No effect" is said only when the gun has an effect now, to
		// mark the change.
		if (ItemData.EffectName(p.Effect) is { } effect) lines.Add("Effect: " + effect);
		else if (ItemData.Effect(p.Gun) != null) lines.Add("No effect");
		if (!p.Remove && ItemData.PartDescription(p.Part) is { } description) lines.Add(description);
		// Trailing periods are trimmed before joining, so descriptions do not produce doubled
		// periods.
		return Sentence(string.Join(". ", lines.Select(s => s.TrimEnd('.'))));
	}

	// What a ranged weapon reads as: its numbers, the effect and any custom part fitted
	private static string GunNow(int gun)
	{
		// Falls back to "The gun" when the name is unknown. The rest is stats, effect and fitted
		// part joined by commas.
		var lines = new List<string> { ItemText.ItemName(gun) ?? "The gun" };
		string stats = string.Join(", ", ItemData.Stats(gun).Select(s => $"{s.Item1} {s.Item2}"));
		string effect = ItemData.Effect(gun);
		if (effect != null) stats += ", " + effect;
		int fitted = ItemData.FittedPart(gun);
		if (fitted >= 0 && ItemData.PartName(fitted) is string name) stats += ", " + name + " fitted";
		return lines[0] + ": " + stats + ".";
	}

	// A gun to customize: its row as on the buy list, then the part fitted
	private static string CustomGunLine(ShopRow gun, int index, int count, int member)
	{
		// -1 leaves out the owned count. RangedSlot marks stats against the member's equipped gun.
		string line = BuyRowLine(gun, index, count, -1, member, RangedSlot);
		if (line == null) return null;
		int fitted = ItemData.FittedPart(gun.Id);
		// A negative fitted part, or one without a name, adds nothing.
		return fitted >= 0 && ItemData.PartName(fitted) is string part ? line + " Fitted: " + part + "." : line;
	}

	private static unsafe bool ClinicHalfOff()
	{
		// Reads its flag from the work block of a different task; a value of exactly 1 means half
		// off.
		nint work = WorkOf(FindNode("fcl_shop_item"));
		byte half = 0;
		return work != 0 && Utils.TryReadRaw(work + 0xDDD8, &half, 1) && half == 1;
	}

	private static unsafe int MemberId(byte* w)
	{
		int picked = *(short*)(w + 0x1FC), n = *(short*)(w + 0x1F8);
		// Returns -1 when the picked index is outside the member count, or the count is above 12.
		if ((uint)picked >= (uint)n || n > 12) return -1;
		// Ids are shorts starting at offset 482, one per party slot.
		return *(short*)(w + 482 + picked * 2);
	}

	private static unsafe ShopRow? Row(nint rows, int index)
	{
		// Reads only the first 12 bytes of each 36-byte row. A failed read gives null, and callers
		// then say nothing.
		var r = stackalloc byte[12];
		// 36-byte rows: 0 price u4, 4 item id, 6 count, 8 bit 0 new
		return Utils.TryReadRaw(rows + index * 36, r, 12)
			? new ShopRow(*(uint*)r, *(ushort*)(r + 4), r[6], (r[8] & 1) != 0)
			: null;
	}

	// The name, its price, how many you have, its place, then its stats, effect and description
	private static string BuyRowLine(ShopRow row, int index, int count, int have, int member, int slot)
	{
		// A missing name is logged and the row skipped.
		if (ItemText.ItemName(row.Id) is not string name) { Utils.LogDebug($"[Shop] no name for item {row.Id:X4}"); return null; }
		int worn = member > 0 && slot is >= 0 and < 4 ? Party.Equipped(member, slot) : 0;
		// Equipped takes priority over New, and the word leads the line.
		string status = row.Id == worn && worn > 0 ? "Equipped, " : row.New ? "New, " : "";
		// For example, "New, X, 1,500 yen, have 2, 4 of 9", followed by stats, effect and
		// description as separate sentences.
		var lines = new List<string> { $"{status}{name}, {Yen(row.Price)}{(have >= 0 ? $", have {have}" : "")}, {index + 1} of {count}" };
		string stats = Stats(row.Id, worn);
		if (stats != null) lines.Add(stats);
		string effect = ItemData.Effect(row.Id);
		if (effect != null) lines.Add(effect);
		string description = ItemText.ItemDescription(row.Id);
		if (description != null) lines.Add(description);
		return Sentence(string.Join(". ", lines));
	}

	private static string SellRowLine(ShopRow row, int index, int count, int tab)
	{
		// A row whose low 12 bits are zero is the tab's sell-all entry. An unknown tab leaves just
		// "Sell all".
		if ((row.Id & 0xFFF) == 0) return $"Sell all {(SellTabs.TryGetValue(tab, out string said) ? said : "")}, {Yen(row.Price)}, {index + 1} of {count}.";
		if (ItemText.ItemName(row.Id) is not string name) { Utils.LogDebug($"[Shop] no name for item {row.Id:X4}"); return null; }
		// The row's count field is the amount held on sell lists.
		var lines = new List<string> { $"{name}, {Yen(row.Price)}, you have {row.Max}, {index + 1} of {count}" };
		string stats = Stats(row.Id, 0);
		if (stats != null) lines.Add(stats);
		string effect = ItemData.Effect(row.Id);
		if (effect != null) lines.Add(effect);
		string description = ItemText.ItemDescription(row.Id);
		if (description != null) lines.Add(description);
		return Sentence(string.Join(". ", lines));
	}

	private static string Stats(int id, int equipped)
	{
		var parts = StatItems(id, equipped);
		// Returns null instead of an empty string, so callers add no stat sentence.
		return parts != null && parts.Count > 0 ? string.Join(", ", parts) : null;
	}

	private static List<string> StatItems(int id, int equipped)
	{
		// Each stat, marked up or down against the equipped piece
		var stats = ItemData.Stats(id);
		// No comparison when nothing is worn or the item is the worn piece itself.
		var now = equipped > 0 && equipped != id ? ItemData.Stats(equipped) : null;
		// Stats are paired by position, and a missing counterpart gets no arrow.
		return stats.Select((s, i) => { string arrow = now != null && i < now.Count && now[i].Item2 != s.Item2 ? s.Item2 > now[i].Item2 ? " up" : " down" : ""; return $"{s.Item1} {s.Item2}{arrow}"; }).ToList();
	}

	/// <summary>
	/// Adds a period unless the text already ends in . ! or ?. An empty string becomes ".".
	/// </summary>
	private static string Sentence(string s) => s.Length > 0 && ".!?".Contains(s[^1]) ? s : s + ".";

	/// <summary>
	/// Invariant grouping, so 1234567 reads as "1,234,567 yen".
	/// </summary>
	private static string Yen(uint amount) => amount.ToString("N0", CultureInfo.InvariantCulture) + " yen";

	private static (int, int) _customOrder; // The gun of the job just confirmed and the part fitted before it
	/// <summary>
	/// Tick count when waiting for the job began. 0 means not yet started.
	/// </summary>
	private static long _customAt;
	/// <summary>
	/// The panel handle used by Offer and Withdraw in Poll.
	/// </summary>
	private readonly ShopPanel.Offer _panel = new();
	private readonly Thread _thread;

	/// <summary>
	/// Prompts each shop adds when a screen is entered, in constructor order.
	/// </summary>
	private sealed record Shop(string Name, string Look, string Menu, string Who, string Browse, string HowMany, string Sure, string PutOn, string TakeOld, string Selling, string SellHowMany, string SellSure);

	/// <summary>
	/// A custom job row read by PartRow. Remove is true for kind 2, and Part is ignored then.
	/// </summary>
	private readonly record struct PartRowData(int Gun, bool Remove, int Part, int Attack, int Accuracy, int Rounds, int Effect, uint Price);

	/// <summary>
	/// A list row read by Row. Max is the count byte, used as stock on buy lists and as the amount
	/// held on sell lists.
	/// </summary>
	private readonly record struct ShopRow(uint Price, int Id, int Max, bool New);
}
