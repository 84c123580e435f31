/*
 * Follows a four-seat card minigame by reading a task's work area into a 1520-byte snapshot every
 * 30 ms on a background thread, and speaks what changed since the previous poll. Baseline adopts a
 * fresh snapshot silently whenever the task's address changes. Step compares the snapshot with the
 * remembered hands, counters and flags to announce plays, passes, clears, revolutions, exchanges,
 * finishes, results, medals and hand cursor or selection moves. Screens handles the menu,
 * challenge, records and info screens from other game memory. UpdatePanel then mirrors the state
 * into MenuPanel rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Row = p5r.accessibility.Components.Battle.PanelCursor.Row;

namespace p5r.accessibility.Components;

//	Daifugou / Tycoon.
internal sealed class Tycoon
{
	private const string TaskName = "DAIFUGOU";

	private const int Read = 1520;
	private const int Seats = 4;
	private const int MaxCards = 14;
	private const int Rounds = 3;
	private const int Me = 0;

	//	Finish: 5 while still playing, otherwise the title reached.
	private const int StillPlaying = 5;

	private const int OffStep = 0x0C;
	private const int OffRound = 0x2C;
	private const int OffFinish = 0x48;
	private const int OffFinalPlace = 0x58;
	private const int OffPosition = 0x60;
	private const int OffOrder = 0x64;
	private const int OffClearReason = 0x7C;
	private const int OffTurns = 0x88;

	//	Seat 0 is the player.
	private const int OffSeats = 0x90;
	/// <summary>
	/// Each seat record is 0xB8 bytes, so seat 3 starts at 0x90 + 3 * 0xB8 = 0x2B8. Its hand of up
	/// to 14 cards, 8 bytes each, runs from +0x10 to +0x80, before the points at +0x84.
	/// </summary>
	private const int SeatStride = 0xB8;
	private const int SeatTitle = 0x00;
	private const int SeatParty = 0x04;
	private const int SeatCount = 0x08;
	private const int SeatHand = 0x10;
	private const int SeatPoints = 0x84;

	//	The cursor at +1424 and the selection flags at +1492, one byte per hand card.
	private const int OffTableCount = 0x55C;
	private const int OffToGive = 0x588;
	private const int OffCursor = 0x590;
	private const int OffSelected = 0x5D4;
	private const int OffPlayable = 0x5E2;

	/// <summary>
	/// Values of the step field; most are acted on only on the poll where the step first changes to
	/// them, by comparing against _step.
	/// </summary>
	private const int StepExchange = 34;
	private const int StepClear = 42;
	private const int StepNothing = 44;
	private const int StepChoose = 45;
	private const int StepPassBubble = 46;
	private const int StepResult = 65;
	private const int StepFinal = 66;
	/// <summary>
	/// Value of the clear-reason field that marks a table cleared by an 8.
	/// </summary>
	private const int ClearEightStop = 2;

	/// <summary>
	/// Title codes, which the finish field shares; ExchangeLine pairs Tycoon with Beggar and Rich
	/// with Poor.
	/// </summary>
	private const int TitleTycoon = 4;
	private const int TitleBeggar = 0;
	private const int TitleRich = 3;
	private const int TitlePoor = 1;

	/// <summary>
	/// Steps from FirstGameStep to LastGameStep are inside a game; the screens below that range are
	/// handled by Screens.
	/// </summary>
	private const int StepInfo = 17;
	private const int StepMenu = 20;
	private const int StepChallenges = 22;
	private const int StepRecords = 23;
	private const int FirstGameStep = 32;
	private const int LastGameStep = 70;

	//	+0x30 is the state flags.
	private const int OffFlags = 0x30;
	/// <summary>
	/// Bits of the flags field at OffFlags, compared with the previous poll's _flags to find rising
	/// edges.
	/// </summary>
	private const int FlagLead = 1;
	private const int FlagRevolution = 8;
	private const int FlagRevolutionPlayed = 1024;
	private const int StepRules = 51;
	/// <summary>
	/// Key-binding action ids whose bound keys WatchArrows watches.
	/// </summary>
	private const int CursorLeft = 13;
	private const int CursorRight = 14;
	/// <summary>
	/// These four are addresses relative to Utils.BaseAddress, not snapshot offsets.
	/// </summary>
	private const int ChallengeDone = 0x28DF228;
	private const int RecordTable = 0x28DF128;
	private const int ChallengeRewards = 0x199B0C0;
	private const int ChallengeCount = 21;
	/// <summary>
	/// SlotCount is also used as the byte stride between slots in SlotHolds, so slot 3 is read at
	/// MessageSlots + 0xC0.
	/// </summary>
	private const int MessageSlots = 0x2952E78;
	private const int SlotCount = 0x40;				// 64

	/// <summary>
	/// Address of the work area last adopted by Baseline; 0 when the task is gone.
	/// </summary>
	private nint _work;
	private readonly byte[] _buf = new byte[Read];
	/// <summary>
	/// Values from the previous poll, compared against the new snapshot in Step.
	/// </summary>
	private int _step, _round, _turns, _current, _cursor;
	private readonly List<(int k, int s)>[] _hands = [[], [], [], []];
	private readonly int[] _counts = new int[Seats];
	/// <summary>
	/// Finish value per seat from the previous poll; a change away from StillPlaying is announced
	/// once.
	/// </summary>
	private readonly int[] _finish = new int[Seats];
	/// <summary>
	/// Whether each seat played since its turn last advanced, which tells a pass from a play when
	/// the turn counter moves.
	/// </summary>
	private readonly bool[] _played = new bool[Seats];
	/// <summary>
	/// _turnSaid limits "Your turn" to once per turn; _medalsPending lasts from the final screen
	/// until the medal count rises or play is left.
	/// </summary>
	private bool _turnSaid, _medalsPending;
	/// <summary>
	/// -1 when the medal count could not be read, which disables the medal announcement.
	/// </summary>
	private int _medalsAtStart = -1;

	/// <summary>
	/// Cards of the most recent play and its seat, kept for the table row and to decide whether
	/// SayClear has anything to clear.
	/// </summary>
	private List<(int k, int s)> _lastPlay = [];
	private int _lastPlayer = -1;
	private bool _infoPending;

	//	DoneBits at the Info screen's start, so Info says only what this screen came to.
	private uint _doneAtStart;
	/// <summary>
	/// Key of the panel last handed to MenuPanel; empty means no panel is shown or the next
	/// SetPanel must resend.
	/// </summary>
	private string _panelKey = "";
	private int _flags;
	private int _arrowCursor;
	private readonly byte[] _selected = new byte[MaxCards];
	/// <summary>
	/// -1 means the screen has not yet been announced this visit, so the next announcement gets the
	/// screen header.
	/// </summary>
	private int _menuRow = -1;
	private int _challengeRow = -1;
	/// <summary>
	/// Cached message slot holding the reward_title data; -1 when not found.
	/// </summary>
	private int _rewardSlot = -1;
	private bool _eightStop, _rulesOpen;
	private int _clearReason;

	private bool _arrowDown;
	/// <summary>
	/// Set once the table count was seen above zero after the last play, so a later drop to zero
	/// can be spoken as a clear.
	/// </summary>
	private bool _tableSeen;
	/// <summary>
	/// _arrowAt is the tick time at which to repeat the card line, 0 for none; _arrowKeysAt is when
	/// the bound key list is next refreshed.
	/// </summary>
	private long _arrowAt, _arrowKeysAt;
	private int[] _arrowKeys = [];
	/// <summary>
	/// Scratch buffer for the file name read in SlotHolds; 16 bytes hold the 13 bytes of
	/// RewardFile.
	/// </summary>
	private readonly byte[] _name = new byte[16];
	/// <summary>
	/// The high bit (0x8000) of the result is set while the key is held.
	/// </summary>
	[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

	/// <summary>
	/// Spoken in full and shown as panel rows while the step is StepRules.
	/// </summary>
	private static readonly (string, string)[] Rules =
	[
		("Revolution", "When four of a kind is played, card strength is inverted until the end of round."),
		("Counter Revolution", "Card strength can be reverted to normal by playing another four of a kind."),
		("Joker", "This card can be played as any number card and also beats almost any number."),
		("3-Spade Reversal", "The 3 of Spades is the only card that beats a Joker."),
		("8 Stop", "When an 8 card is played, the current turn is ended."),
		("Bankrupt", "If a player reaches Tycoon but loses it in a following round, they are demoted to the lowest rank and out of the round."),
	];

	/// <summary>
	/// In menu index order; MenuCursor announces only when the game's menu reports exactly this
	/// many rows.
	/// </summary>
	private static readonly string[] MenuRows = ["Play Tycoon", "Challenges", "Records", "Tutorials", "Quit"];
	/// <summary>
	/// Index matches the difficulty group in the record table read by Finishes.
	/// </summary>
	private static readonly string[] Difficulties = ["Let's keep it casual.", "Let's play seriously.", "Let's play a cutthroat game."];
	/// <summary>
	/// Includes the terminating NUL, so only a name ending right after "reward_title" matches.
	/// </summary>
	private static readonly byte[] RewardFile = Encoding.ASCII.GetBytes("reward_title\0");

	/// <summary>
	/// A background thread, so polling does not keep the process alive on exit.
	/// </summary>
	internal Tycoon() { new Thread(Poll) {IsBackground = true, Name = "P5RAccess.Tycoon"}.Start(); }

	private unsafe void Poll()
	{
		while (true)
		{
			Thread.Sleep(30);
			try
			{
				// Nothing is read or spoken while the game window lacks focus.
				if (!Utils.GameHasFocus())
					continue;
				nint work = Native.TaskRegistry.WorkOf(Native.TaskRegistry.FindNode(TaskName));
				bool read;
				// The buffer is pinned only for the raw copy into it.
				fixed (byte* buf = _buf)
					read = work != 0 && Utils.TryReadRaw(work, buf, Read);
				if (!read || !Valid())
				{
					// The panel is dropped only when the task itself is gone; an invalid snapshot
					// of a live task keeps _work, so no fresh baseline follows when it becomes
					// valid again.
					if (_work != 0 && work == 0)
					{
						MenuPanel.Clear(this);
						_panelKey = "";
						_work = 0;
					}
					continue;
				}
				// A new work address means a new task instance, so its state is adopted silently
				// and not diffed against the old one.
				if (work != _work)
				{
					_work = work;
					Baseline();
					continue;
				}
				Step();
			}
			catch (Exception e)
			{
				Utils.LogError("[Tycoon] poll failed: " + e.GetType().Name + ": " + e.Message);
				// Backs off for a second so a repeating failure does not flood the log every 30
				// ms.
				Thread.Sleep(1000);
			}
		}
	}

	/// <summary>
	/// Reads an int at a byte offset of the snapshot; an offset past the buffer throws, which Poll
	/// catches and logs.
	/// </summary>
	private int I(int offset) => BitConverter.ToInt32(_buf, offset);

	private int Count(int seat) => I(OffSeats + seat * SeatStride + SeatCount);

	private int Title(int seat) => I(OffSeats + seat * SeatStride + SeatTitle);

	private int Points(int seat) => I(OffSeats + seat * SeatStride + SeatPoints);

	/// <summary>
	/// The position is masked to 0..3 before indexing the seat order table, so position 5 reads the
	/// entry at OffOrder + 4.
	/// </summary>
	private int Seat(int position) => I(OffOrder + (position & 3) * 4);

	private int CurrentSeat => Seat(I(OffPosition));

	/// <summary>
	/// Rejects snapshots whose step exceeds 200 or is negative (the uint cast), whose position or
	/// order entries fall outside 0..3, or whose card counts exceed 14. Cards are checked with
	/// TycoonCards.Valid only while the step is in the game range.
	/// </summary>
	private bool Valid()
	{
		if ((uint)I(OffStep) > 200 || (uint)I(OffPosition) >= Seats)
			return false;
		for (int seat = 0; seat < Seats; seat++)
		{
			if ((uint)Count(seat) > MaxCards || (uint)Seat(seat) >= Seats)
				return false;
			int hand = OffSeats + seat * SeatStride + SeatHand;
			int step = I(OffStep);
			if (step < FirstGameStep || step > LastGameStep)
				continue;
			for (int i = 0; i < Count(seat); i++)
				if (!TycoonCards.Valid(I(hand + i * 8), I(hand + i * 8 + 4)))
					return false;
		}
		return true;
	}

	/// <summary>
	/// Reads the seat's count and then that many 8-byte cards, each an int k followed by an int s.
	/// </summary>
	private List<(int k, int s)> Hand(int seat)
	{
		var hand = new List<(int k, int s)>(MaxCards);
		int count = Count(seat);
		int offset = OffSeats + seat * SeatStride + SeatHand;
		for (int i = 0; i < count; i++)
			hand.Add((I(offset + i * 8), I(offset + i * 8 + 4)));
		return hand;
	}

	/// <summary>
	/// Other seats fall back to a 1-based label when no party name is found, so seat 2 becomes
	/// "Player 3".
	/// </summary>
	private string Name(int seat)
	{
		if (seat == Me)
			return "You";
		return Native.Party.Name(I(OffSeats + seat * SeatStride + SeatParty)) ?? $"Player {seat + 1}";
	}

	private static string Keys(int action, string fallback) => Native.KeyBindings.Keys(action) ?? fallback;

	/// <summary>
	/// Copies every compared value from the snapshot without speaking, so the next Step only
	/// reports changes made after this point.
	/// </summary>
	private void Baseline()
	{
		for (int seat = 0; seat < Seats; seat++)
		{
			_hands[seat] = Hand(seat);
			_counts[seat] = Count(seat);
			_finish[seat] = I(OffFinish + seat * 4);
			_played[seat] = false;
		}
		_step = I(OffStep);
		_round = I(OffRound);
		_turns = I(OffTurns);
		_current = CurrentSeat;
		_cursor = I(OffCursor);
		for (int i = 0; i < MaxCards; i++)
			_selected[i] = _buf[OffSelected + i];
		_lastPlay = [];
		_lastPlayer = -1;
		_turnSaid = false;
		_medalsPending = false;
		_medalsAtStart = DenShared.Medals() ?? -1;
		_doneAtStart = DoneBits();
		_menuRow = _challengeRow = -1;
		_rulesOpen = _infoPending = _eightStop = _arrowDown = _tableSeen = false;
		_arrowAt = 0;
		_flags = I(OffFlags);
		_clearReason = I(OffClearReason);
		UpdatePanel();
	}

	private void Step()
	{
		int step = I(OffStep);
		int round = I(OffRound);
		int turns = I(OffTurns);
		int current = CurrentSeat;

		// While rules are open, Step returns before any diffing and before _step is updated, so
		// transitions are judged against the step from before the rules opened.
		if (step == StepRules)
		{
			if (!_rulesOpen)
			{
				_rulesOpen = true;
				Speech.SayAsync($"Rules. {string.Join(" ", Rules.Select(r => r.Item1 + ": " + r.Item2))} Close: {Keys(1, "C")}.", true);
				SetPanel(Rules.Select(r => new Row(r.Item1 + ": " + r.Item2, new[] { r.Item1, r.Item2 })).ToList(), "tycoon rules");
			}
			return;
		}
		if (_rulesOpen)
		{
			// Clearing the key forces the game panel to be sent again even if its rows did not
			// change.
			_rulesOpen = false;
			_panelKey = "";
		}

		// On entering a game from a menu step, the medal count and challenge bits are taken again
		// as the starting point.
		if (_step < FirstGameStep && step >= FirstGameStep && step <= LastGameStep)
		{
			_medalsAtStart = DenShared.Medals() ?? -1;
			_medalsPending = false;
			_doneAtStart = DoneBits();
		}

		var hands = new List<(int k, int s)>[Seats];
		// A new deal is assumed when the round changes or any hand grows, since plays only remove
		// cards.
		bool newDeal = round != _round;
		for (int seat = 0; seat < Seats; seat++)
		{
			hands[seat] = Hand(seat);
			if (hands[seat].Count > _counts[seat])
				newDeal = true;
		}

		if (newDeal)
		{
			// A deal is adopted without announcing any card differences.
			for (int seat = 0; seat < Seats; seat++)
			{
				_hands[seat] = hands[seat];
				_counts[seat] = hands[seat].Count;
				_played[seat] = false;
				_finish[seat] = I(OffFinish + seat * 4);
			}
			_lastPlay = [];
			_lastPlayer = -1;
			_turnSaid = false;
		}
		else
		{
			int flags = I(OffFlags);
			bool played = false;
			for (int i = 0; i < Seats; i++)
			{
				// Seats are checked by seat index starting at the previous current seat. A
				// still-playing, non-bankrupt seat whose hand shrank is announced as a play of the
				// removed cards: an old hand of two 3s and a 9 that now holds the 9 plays the two
				// 3s.
				int seat = (_current + i) % Seats;
				if (hands[seat].Count < _counts[seat] && _finish[seat] == StillPlaying && !Bankrupt(seat))
				{
					var cards = Minus(_hands[seat], hands[seat]);
					if (cards.Count != 0)
					{
						// The lead flag on the same poll as a play means the table was cleared
						// first, so the clear is spoken before the play; SayClear does nothing if
						// nothing was on the table.
						if ((flags & FlagLead) != 0)
							SayClear();
						Speech.SayEventAsync(seat == Me ? "You play " + TycoonCards.Play(cards) + "." : Name(seat) + " plays " + TycoonCards.Play(cards) + ".");
						_played[seat] = true;
						_lastPlay = cards;
						_lastPlayer = seat;
						_eightStop = false;
						_tableSeen = false;
						played = true;
					}
				}
			}

			// Only the rising edge of the played bit is spoken; whether the revolution bit was set
			// on the previous poll picks counter revolution over revolution.
			if ((flags & FlagRevolutionPlayed) != 0 && (_flags & FlagRevolutionPlayed) == 0)
				Speech.SayEventAsync((_flags & FlagRevolution) != 0 ? "Counter Revolution! Card strength is back to normal." : "Revolution! Card strength is inverted until the end of the round.");
			_flags = flags;

			int clearReason = I(OffClearReason);
			// The 8 Stop is remembered on the edge into that reason and consumed by the next
			// SayClear.
			if (clearReason == ClearEightStop && _clearReason != ClearEightStop)
				_eightStop = true;
			_clearReason = clearReason;
			if (I(OffTableCount) > 0)
				_tableSeen = true;

			// My hand kept its size but changed cards, which is a card exchange; it is spoken only
			// when cards both left and arrived.
			if (hands[Me].Count == _counts[Me] && !SameCards(hands[Me], _hands[Me]))
			{
				var gave = Minus(_hands[Me], hands[Me]);
				var got = Minus(hands[Me], _hands[Me]);
				if (gave.Count > 0 && got.Count > 0)
					Speech.SayEventAsync($"You gave {TycoonCards.List(gave)}, and got {TycoonCards.List(got)}.");
			}

			if (turns == _turns + 1)
			{
				// The turn counter moved by one, so the previously current seat is done: without a
				// play and with cards left, it passed. A seat with no cards is not said to pass.
				if (!_played[_current] && Count(_current) > 0)
					Speech.SayEventAsync(_current == Me ? "You pass." : Name(_current) + " passes.");
				_played[_current] = false;
			}
			else if (turns != _turns)
			{
				// A jump of more than one, or backwards, cannot be assigned to one seat, so all
				// played marks are dropped.
				Utils.LogDebug($"[Tycoon] turns {_turns} -> {turns}: a turn not followed");
				Array.Clear(_played);
			}
			if (turns != _turns)
				_turnSaid = false;

			// A clear is spoken on entering StepClear, or when the table count falls to zero after
			// being seen with no play this poll.
			if ((step == StepClear && _step != StepClear) || (!played && _tableSeen && I(OffTableCount) == 0))
				SayClear();

			for (int seat = 0; seat < Seats; seat++)
			{
				int finish = I(OffFinish + seat * 4);
				if (_finish[seat] == StillPlaying)
				{
					// Bankrupt still sees the old StillPlaying finish here because _finish is
					// updated only after the check. A seat with cards left that gets a title ends
					// rather than goes out.
					string? title = TycoonCards.Title(finish);
					if (title != null)
					{
						if (Bankrupt(seat))
							Speech.SayEventAsync(seat == Me ? "You go bankrupt: Beggar." : Name(seat) + " goes bankrupt: Beggar.");
						else if (hands[seat].Count == 0)
							Speech.SayEventAsync(seat == Me ? "You're out: " + title + "." : Name(seat) + " is out: " + title + ".");
						else
							Speech.SayEventAsync(seat == Me ? "You end as " + title + "." : Name(seat) + " ends as " + title + ".");
					}
				}
				_finish[seat] = finish;
			}
		}

		// Taken before the remembered hands are replaced, and used to hold back selection
		// announcements on a poll where the hand itself changed.
		bool handChanged = !SameCards(hands[Me], _hands[Me]);
		for (int seat = 0; seat < Seats; seat++)
		{
			_hands[seat] = hands[seat];
			_counts[seat] = hands[seat].Count;
		}
		_round = round;
		_turns = turns;
		_current = current;

		int cursor = I(OffCursor);
		int count = hands[Me].Count;
		// Either step counts as my turn; StepNothing means no card can be played.
		bool myTurn = current == Me && (step == StepChoose || step == StepNothing);
		if (myTurn && !_turnSaid)
		{
			_turnSaid = true;
			Speech.SayEventAsync(step == StepNothing
				? "Your turn. I don't have any cards I can play. Pass: " + Keys(0, "Space") + "."
				: "Your turn. " + CardLine(hands[Me], cursor));
			_cursor = cursor;
		}
		if (step == StepExchange && _step != StepExchange)
		{
			Speech.SayEventAsync(string.Join(" ", new[] { "Exchanging cards.", ExchangeLine(), CardLine(hands[Me], cursor) }.Where(t => t.Length > 0)));
			_cursor = cursor;
		}

		bool choosing = (myTurn && step == StepChoose) || step == StepExchange;
		// A cursor move is spoken at once while choosing, as long as the cursor is within the
		// hand.
		if (choosing && cursor != _cursor && (uint)cursor < (uint)count)
			Speech.SayAsync(CardLine(hands[Me], cursor), true);
		WatchArrows(hands[Me], cursor, _cursor, choosing);

		for (int i = 0; i < MaxCards; i++)
		{
			byte selected = _buf[OffSelected + i];
			// Each changed selection byte is spoken only while the step and the hand stayed the
			// same, so resets during step changes or deals stay silent.
			if (choosing && selected != _selected[i] && i < count && step == _step && !handChanged)
				Speech.SayAsync(TycoonCards.Card(hands[Me][i].k, hands[Me][i].s) + " " + (selected != 0 ? "selected" : "unselected") + ".", true);
			_selected[i] = selected;
		}
		_cursor = cursor;

		if (step == StepPassBubble && _step != StepPassBubble)
			Speech.SayAsync($"I'll pass. Confirm: {Keys(0, "Space")}. Back: {Keys(1, "C")}.", true);
		if (step == StepResult && _step != StepResult)
			Speech.SayEventAsync($"Result, round {round} of {Rounds}. {TycoonCards.Results(Standings())} Continue: {Keys(0, "Space")}.");
		if (step == StepFinal && _step != StepFinal)
		{
			int place = I(OffFinalPlace);
			// Places outside 1 to 4 get only the key hint.
			Speech.SayEventAsync(place >= 1 && place <= 4
				? $"Final result: {TycoonCards.Ordinal(place)}. End: {Keys(0, "Space")}."
				: "End: " + Keys(0, "Space") + ".");
			_medalsPending = _medalsAtStart >= 0;
		}
		// Leaving the game range drops a medal announcement that never came.
		if (step < FirstGameStep)
			_medalsPending = false;
		// Medals are announced as the gain since the start, e.g. 120 at the start and 125 now
		// gives "5 P Medals obtained."
		if (_medalsPending && DenShared.Medals() is int medals && medals > _medalsAtStart)
		{
			Speech.SayEventAsync($"{medals - _medalsAtStart} P Medals obtained.");
			_medalsPending = false;
			_medalsAtStart = medals;
		}

		// Screens compares against _step, so it must run before _step takes the new value.
		Screens(step);
		_step = step;
		UpdatePanel();
	}

	private void Screens(int step)
	{
		if (step == StepMenu)
			MenuCursor();
		else
			_menuRow = -1;

		if (step == StepChallenges)
			ChallengeCursor();
		else
			_challengeRow = -1;

		if (step == StepRecords && _step != StepRecords)
			Speech.SayAsync(RecordsLine(), true);

		// Info is armed on entering the Info step and stays armed until InfoLine has something
		// new, so challenge bits written a few polls later are still spoken.
		if (step != StepInfo)
			_infoPending = false;
		else if (_step != StepInfo)
			_infoPending = true;
		if (_infoPending)
		{
			string? line = InfoLine();
			if (line != null)
			{
				Speech.SayEventAsync(line);
				_infoPending = false;
			}
		}
	}

	/// <summary>
	/// Reads the select task's state, scroll and row; it acts only in state 5 with exactly five
	/// rows. Scroll 1 and row 2 give index 3, "Tutorials, 4 of 5." The first row spoken on a visit
	/// gets the "Tycoon." prefix and the medal count.
	/// </summary>
	private unsafe void MenuCursor()
	{
		nint work = Native.TaskRegistry.WorkOf(Native.TaskRegistry.FindNode("ITF_MPW_SELECT_SIMPLE"));
		ushort state = 0;
		int scroll = 0;
		int row = 0;
		int rows = 0;
		if (work == 0
			|| !Utils.TryReadRaw(work + 2, &state, 2) || state != 5
			|| !Utils.TryReadRaw(work + 0x0C, &scroll, 4)
			|| !Utils.TryReadRaw(work + 0x10, &row, 4)
			|| !Utils.TryReadRaw(work + 0x3550, &rows, 4) || rows != MenuRows.Length)
			return;
		int index = scroll + row;
		if ((uint)index >= (uint)MenuRows.Length || index == _menuRow)
			return;
		string line = $"{MenuRows[index]}, {index + 1} of {MenuRows.Length}.";
		Speech.SayAsync(_menuRow < 0 ? "Tycoon. " + line + DenShared.YouHave() : line, true);
		_menuRow = index;
	}

	/// <summary>
	/// Same approach for the challenge list with 16-bit scroll and row, state 4 and exactly 21
	/// rows; the first row spoken on a visit is prefixed with the done count.
	/// </summary>
	private unsafe void ChallengeCursor()
	{
		nint work = Native.TaskRegistry.WorkOf(Native.TaskRegistry.FindNode("GENERIC_SELECT_DRAW"));
		short state = 0;
		short scroll = 0;
		short row = 0;
		int rows = 0;
		if (work == 0
			|| !Utils.TryReadRaw(work + 2, &state, 2) || state != 4
			|| !Utils.TryReadRaw(work + 0x20, &scroll, 2)
			|| !Utils.TryReadRaw(work + 0x24, &row, 2)
			|| !Utils.TryReadRaw(work + 0x94C, &rows, 4) || rows != ChallengeCount)
			return;
		int index = scroll + row;
		if ((uint)index >= ChallengeCount || index == _challengeRow)
			return;
		string? line = ChallengeLine(index);
		// No name means no slot or no text yet, so _challengeRow stays unchanged and the row is
		// tried again next poll.
		if (line == null)
			return;
		Speech.SayAsync(_challengeRow < 0 ? $"Challenges, {DoneCount()} of {ChallengeCount} done. {line}" : line, true);
		_challengeRow = index;
	}

	private string? ChallengeLine(int id)
	{
		int slot = RewardSlot();
		string? name = slot >= 0 ? GenericSelect.EntryText(slot, 1, id) : null;
		if (name == null)
			return null;
		bool done = Done(id);
		int reward = Reward(id);
		string? message = MessagePanel.ReadMessage(slot, id + 3);
		string detail = message != null ? " " + message : "";
		string line = $"{name}, {id + 1} of {ChallengeCount}{(done ? ", done" : "")}.{detail}";
		// The reward is read only from the reward table; a reward of 1 gives "Reward 1 P Medal."
		// and done challenges omit it.
		return line + (done ? "" : $" Reward {reward} P Medal{(reward == 1 ? "" : "s")}.");
	}

	private string? InfoLine()
	{
		uint done = DoneBits();
		// Challenge id maps to bit id + 1, so bit 0 is never used. With a start of 0b0010 and now
		// 0b0110, fresh is 0b0100, which is challenge 1.
		uint fresh = done & ~_doneAtStart;
		if (fresh == 0)
			return null;
		int slot = RewardSlot();
		int medals = 0;
		var names = new List<string>();
		for (int id = 0; id < ChallengeCount; id++)
		{
			if (((fresh >> (id + 1)) & 1) == 0)
				continue;
			medals += Reward(id);
			if (slot >= 0 && GenericSelect.EntryText(slot, 1, id) is string name)
				names.Add(name);
		}
		// Taking the new bits as the start means the same completions are not spoken twice.
		_doneAtStart = done;
		string completed = names.Count > 0 ? $" Challenge{(names.Count == 1 ? "" : "s")} complete: {string.Join(", ", names)}." : "";
		return $"Info.{completed} {medals} P Medal{(medals == 1 ? "" : "s")} obtained. OK: {Keys(0, "Space")}.";
	}

	private string RecordsLine()
	{
		var lines = new List<string>();
		int total = 0;
		for (int difficulty = 0; difficulty < Difficulties.Length; difficulty++)
		{
			int[] finishes = Finishes(difficulty);
			total += finishes.Sum();
			lines.Add($"{Difficulties[difficulty]} Tycoon {finishes[0]}, Rich {finishes[1]}, Poor {finishes[2]}, Beggar {finishes[3]}.");
		}
		return $"Records. {string.Join(" ", lines)} Played a total of {total}. Back: {Keys(1, "C")}.";
	}

	private static unsafe int[] Finishes(int difficulty)
	{
		int[] finishes = new int[Seats];
		for (int place = 0; place < Seats; place++)
		{
			int value = 0;
			// The table holds four ints per difficulty, so difficulty 2, place 3 is int 11 at byte
			// 44; a failed read or a negative value counts as 0.
			finishes[place] = Utils.TryReadRaw(Utils.BaseAddress + RecordTable + (difficulty * 4 + place) * 4, &value, 4) && value > 0 ? value : 0;
		}
		return finishes;
	}

	private static unsafe uint DoneBits()
	{
		uint bits = 0;
		// A failed read gives 0, which counts every challenge as not done.
		if (!Utils.TryReadRaw(Utils.BaseAddress + ChallengeDone, &bits, 4))
			return 0;
		return bits;
	}

	private static bool Done(int id) => ((DoneBits() >> (id + 1)) & 1) != 0;

	private static int DoneCount()
	{
		uint bits = DoneBits();
		int count = 0;
		for (int id = 0; id < ChallengeCount; id++)
			count += (int)((bits >> (id + 1)) & 1);
		return count;
	}

	private static unsafe int Reward(int id)
	{
		int reward = 0;
		// Entry id + 1 of the reward table, clamped to 0..99.
		if (!Utils.TryReadRaw(Utils.BaseAddress + ChallengeRewards + (id + 1) * 4, &reward, 4))
			return 0;
		return Math.Clamp(reward, 0, 99);
	}

	private int RewardSlot()
	{
		// The cached slot is checked again on each call; otherwise the first of the 64 slots that
		// matches is cached, or -1 is returned.
		if (_rewardSlot >= 0 && SlotHolds(_rewardSlot))
			return _rewardSlot;
		_rewardSlot = -1;
		for (int slot = 0; slot < SlotCount; slot++)
			if (SlotHolds(slot))
				return _rewardSlot = slot;
		return -1;
	}

	private unsafe bool SlotHolds(int slot)
	{
		nint info = 0;
		nint data = 0;
		uint offset = 0;
		// Follows slot pointer, then data pointer, then a name offset. Pointers below 0x10000 and
		// offsets of 0 or above 0x400000 are rejected before the name is read.
		if (!Utils.TryReadRaw(Utils.BaseAddress + MessageSlots + (nint)slot * SlotCount, &info, 8) || info < 0x10000)
			return false;
		if (!Utils.TryReadRaw(info + 8, &data, 8) || data < 0x10000)
			return false;
		if (!Utils.TryReadRaw(data + 0x24, &offset, 4) || offset == 0 || offset > 0x400000)
			return false;
		bool read;
		fixed (byte* name = _name)
			read = Utils.TryReadRaw(data + 0x20 + (nint)offset + 4, name, RewardFile.Length);
		return read && _name.AsSpan(0, RewardFile.Length).SequenceEqual(RewardFile);
	}

	private void SayClear()
	{
		// Nothing is spoken without a known play on the table, which keeps the lead flag and the
		// StepClear edge from both announcing one clear.
		if (_lastPlay.Count == 0)
			return;
		Speech.SayEventAsync(_eightStop ? "8 Stop. Table cleared." : "Table cleared.");
		_lastPlay = [];
		_lastPlayer = -1;
		_eightStop = false;
	}

	/// <summary>
	/// Repeats the card line when an arrow key is pressed but the cursor does not move, such as at
	/// the end of the hand. Pressing left at card 1 of 5 speaks "card, 1 of 5" after 150 ms.
	/// </summary>
	private void WatchArrows(List<(int k, int s)> hand, int cursor, int before, bool choosing)
	{
		if (ModMenu.IsOpen)
		{
			_arrowAt = 0;
			return;
		}
		long now = Environment.TickCount64;
		// The bound keys are converted from HID usages to virtual-key codes and refreshed every 2
		// seconds.
		if (now >= _arrowKeysAt)
		{
			_arrowKeysAt = now + 2000;
			_arrowKeys = Native.KeyBindings.Usages(CursorLeft)
				.Concat(Native.KeyBindings.Usages(CursorRight))
				.Select(Navigation.BumpRules.VkOfHid)
				.Where(v => v != 0)
				.Distinct()
				.ToArray();
		}
		bool down = false;
		foreach (int key in _arrowKeys)
			if ((GetAsyncKeyState(key) & 0x8000) != 0)
				down = true;
		if (down && !_arrowDown && choosing)
		{
			_arrowAt = now + 150;
			// before is the previous poll's cursor, so a move seen on this or a later poll cancels
			// the repeat, since Step already spoke it.
			_arrowCursor = before;
		}
		_arrowDown = down;
		if (!choosing)
			_arrowAt = 0;
		if (_arrowAt == 0)
			return;
		if (cursor != _arrowCursor)
		{
			_arrowAt = 0;
			return;
		}
		if (now < _arrowAt)
			return;
		_arrowAt = 0;
		Speech.SayAsync(CardLine(hand, cursor), true);
	}

	/// <summary>
	/// A seat counts as bankrupt when it was still playing on the previous poll, its finish now
	/// reads 0 (the value TitleBeggar also has), and its title is Tycoon.
	/// </summary>
	private bool Bankrupt(int seat) =>
		_finish[seat] == StillPlaying && I(OffFinish + seat * 4) == 0 && Title(seat) == TitleTycoon;

	private string CardLine(List<(int k, int s)> hand, int cursor)
	{
		if ((uint)cursor >= (uint)hand.Count)
			return "";
		// The suffix is chosen in order: selected, then can't play, then only-card. With 5 cards,
		// cursor 2 and only index 2 playable and none selected on StepChoose, the line ends "3 of
		// 5, the only card you can play."
		string line = $"{TycoonCards.Card(hand[cursor].k, hand[cursor].s)}, {cursor + 1} of {hand.Count}";
		if (_buf[OffSelected + cursor] != 0)
			return line + ", selected.";
		if (_buf[OffPlayable + cursor] == 0)
			return line + ", can't play.";
		int playable = 0;
		int selected = 0;
		for (int i = 0; i < hand.Count; i++)
		{
			playable += _buf[OffPlayable + i] != 0 ? 1 : 0;
			selected += _buf[OffSelected + i] != 0 ? 1 : 0;
		}
		if (playable == 1 && selected == 0 && I(OffStep) == StepChoose)
			line += ", the only card you can play";
		return line + ".";
	}

	private string ExchangeLine()
	{
		int toGive = I(OffToGive);
		// The exchange partner holds the paired title; seats 1 to 3 are searched and the last
		// match wins. The result is empty when the title is unknown or no seat holds it.
		int other = Title(Me) switch
		{
			TitleTycoon => TitleBeggar,
			TitleRich => TitlePoor,
			TitlePoor => TitleRich,
			TitleBeggar => TitleTycoon,
			_ => -1,
		};
		int seat = -1;
		for (int i = 1; i < Seats; i++)
			if (Title(i) == other)
				seat = i;
		string? title = seat >= 0 ? TycoonCards.Title(other) : null;
		if (title == null)
			return "";
		if (toGive <= 0)
			return $"The {title} is {Name(seat)}.";
		return $"The {title} is {Name(seat)}. I need to give up {toGive} card{(toGive == 1 ? "" : "s")}.";
	}

	private List<(string, int, int)> Standings()
	{
		// Each entry is name, finish value and points, in seat order.
		var standings = new List<(string, int, int)>(Seats);
		for (int seat = 0; seat < Seats; seat++)
			standings.Add((Name(seat), I(OffFinish + seat * 4), Points(seat)));
		return standings;
	}

	private void UpdatePanel()
	{
		int step = I(OffStep);
		if (step == StepRecords)
		{
			SetPanel(RecordRows(), "tycoon records");
			return;
		}
		// Outside the game range the panel is cleared once, then left alone.
		if (step < FirstGameStep || step > LastGameStep)
		{
			if (_panelKey.Length > 0)
			{
				MenuPanel.Clear(this);
				_panelKey = "";
			}
			return;
		}

		var hand = _hands[Me];
		var rows = new List<Row>
		{
			new Row($"Your hand, {hand.Count} cards: {TycoonCards.Hand(hand)}.", hand.Select(c => TycoonCards.Card(c.k, c.s)).ToList()),
		};
		// The table row shows the last play only while the game's table count is nonzero.
		rows.Add(_lastPlay.Count != 0 && I(OffTableCount) != 0
			? new Row($"Table: {TycoonCards.Play(_lastPlay)}, played by {(_lastPlayer == Me ? "you" : Name(_lastPlayer))}.", _lastPlay.Select(c => TycoonCards.Card(c.k, c.s)).ToList())
			: new Row("Table: empty.", Array.Empty<string>()));

		for (int seat = 0; seat < Seats; seat++)
		{
			string title = TycoonCards.Title(Title(seat)) ?? "";
			int finish = I(OffFinish + seat * 4);
			string? finished = finish != StillPlaying ? TycoonCards.Title(finish) : null;
			// A seat still playing shows its card count; a finished seat says "finished as" only
			// when its finish differs from its current title.
			string state = finished == null
				? $"{Count(seat)} cards left"
				: finish != Title(seat) ? "finished as " + finished : "finished";
			string who = seat == Me ? "You" : Name(seat);
			rows.Add(new Row($"{who}, {title}: {state}. {Points(seat)} points.", new[] { who, title, state, $"{Points(seat)} points" }));
		}

		string revolution = (I(OffFlags) & FlagRevolution) != 0 ? " Revolution in effect: card strength is inverted." : "";
		rows.Add(new Row($"Round {I(OffRound)} of {Rounds}.{revolution}", Array.Empty<string>()));
		string[] keys =
		[
			Keys(0, "Space") + ": select a card; again to play it",
			Keys(1, "C") + ": pass, or take a selection back",
			Keys(49, "Ctrl") + ": rules",
			Keys(52, "Alt") + ": end the game",
			Keys(24, "F") + ": fast-forward",
			Keys(50, "Shift") + ": subtitles",
		];
		rows.Add(new Row("Keys: " + string.Join(". ", keys) + ".", keys));
		SetPanel(rows, "tycoon");
	}

	private List<Row> RecordRows()
	{
		var rows = new List<Row>();
		int total = 0;
		for (int difficulty = 0; difficulty < Difficulties.Length; difficulty++)
		{
			int[] finishes = Finishes(difficulty);
			total += finishes.Sum();
			string[] parts = [$"Tycoon {finishes[0]}", $"Rich {finishes[1]}", $"Poor {finishes[2]}", $"Beggar {finishes[3]}"];
			rows.Add(new Row(Difficulties[difficulty] + " " + string.Join(", ", parts) + ".", parts));
		}
		rows.Add(new Row($"Played a total of {total}.", Array.Empty<string>()));
		return rows;
	}

	private void SetPanel(List<Row> rows, string screen = "tycoon records")
	{
		// The key joins the screen name and every row text, so an unchanged panel is not sent
		// again on each 30 ms poll.
		string key = screen + "|" + string.Join("|", rows.Select(r => r.Text));
		if (key == _panelKey)
			return;
		_panelKey = key;
		MenuPanel.Set(this, screen, rows, null, false);
	}

	/// <summary>
	/// Multiset difference: each card in take removes one equal card from from, so from [A, A, B]
	/// minus take [A] gives [A, B].
	/// </summary>
	private static List<(int k, int s)> Minus(List<(int k, int s)> from, List<(int k, int s)> take)
	{
		var left = new List<(int k, int s)>(take);
		var rest = new List<(int k, int s)>();
		foreach (var card in from)
			if (!left.Remove(card))
				rest.Add(card);
		return rest;
	}

	/// <summary>
	/// Equal counts with nothing left over means the same cards regardless of order.
	/// </summary>
	private static bool SameCards(List<(int k, int s)> a, List<(int k, int s)> b) =>
		a.Count == b.Count && Minus(a, b).Count == 0;
}
