using static p5r.accessibility.Utils;

namespace p5r.accessibility.Native;

/// <summary>
///     Reads the game's dungeon floor table: one row per level of each dungeon,
///     with the floor's place id, its flags and its request.
/// </summary>
internal static unsafe class DungeonTable
{
	private const int Table = 0x029008C0;
	private const int OffDungeon = 510;
	private const int OffLevel = 512;
	private const int RowSize = 30;
	private const int OffPlace = 2;
	private const uint SwapFlag = 0x200013EC;
	private const int StampTable = 0x029009C0;
	private const int OffQuest = 24;
	private const int Identified = 3;
	private const uint LateFlag = 0x40000102;
	private static readonly IntPtr Requests = (IntPtr)0x142865578;
	private const byte RestFloor = 0x49;
	private const byte EndFloor = 0x25;

	/// <summary>
	///     The place id of the floor the party is on, read from the field work.
	/// </summary>
	internal static bool TryPlaceHere(out int placeId)
	{
		placeId = 0;
		var w = Field.Work();
		ushort dng = 0, lvl = 0;
		if (w == IntPtr.Zero
			|| !TryReadRaw(w + OffDungeon, &dng, 2)
			|| !TryReadRaw(w + OffLevel, &lvl, 2))
			return false;
		return TryPlace(dng, lvl, out placeId);
	}

	/// <summary>
	///     The dungeon's stamp byte plus the number of its table rows, after the
	///     first, that lack flag 0x10.
	/// </summary>
	internal static int StampsIn(int dng)
	{
		nint t = 0, n = 0;
		uint toStamps = 0, toRows = 0, rows = 0;
		byte stamp = 0;

		// A table pointer below 0x10000 or a stamp offset above 0x1000 is rejected before it is
		// used. Stamp entries are 16 bytes apart.
		if (dng <= 0 || dng > 16 || !TryReadRaw(Utils.BaseAddress + StampTable, &t, 8)
			|| t < 0x10000 || !TryReadRaw(t + 0x10, &toStamps, 4) || toStamps > 0x1000
			|| !TryReadRaw(t + (nint)toStamps + 0x10 + dng * 16, &stamp, 1))
		{
			return 0;
		}

		int dns = dng;
		if (GameFlags.IsSet(SwapFlag) == true)
			dns = dng == 8 ? 11 : dng > 10 ? 0 : dng;

		if (!TryReadRaw(Utils.BaseAddress + Table, &n, 8) || n == 0
			|| !TryReadRaw(n + 0x10 + dns * 4, &toRows, 4) || toRows == 0
			|| !TryReadRaw(n + (nint)toRows + 8, &rows, 4) || rows > 64)
			return 0;

		int marks = stamp;
		// The first row is never counted.
		for (int l = 1; l < (long)rows; l++)
		{
			byte flags = 0;
			// A row that cannot be read adds nothing.
			if (TryReadRaw(n + (nint)toRows + 0x10 + l * RowSize + 14, &flags, 1) && (flags & 0x10) == 0)
				marks++;
		}
		return marks;
	}

	/// <summary>
	///     The place id the table lists at a dungeon and level.
	/// </summary>
	internal static bool TryPlace(int dng, int level, out int placeId)
	{
		placeId = 0;
		ushort id = 0;
		var row = Row(dng, level);
		if (row == 0 || !TryReadRaw(row + OffPlace, &id, 2) || id == 0)
			return false;
		placeId = id;
		return true;
	}

	/// <summary>
	///     Whether the current floor's request is identified and the late flag is
	///     known to be off. A floor with both gate flags set also needs the swap
	///     flag known to be off.
	/// </summary>
	internal static bool TargetWaitsHere()
	{
		var w = Field.Work();
		ushort dng = 0, lvl = 0;
		if (w == IntPtr.Zero
			|| !TryReadRaw(w + OffDungeon, &dng, 2)
			|| !TryReadRaw(w + OffLevel, &lvl, 2))
			return false;

		var row = Row(dng, lvl);
		byte flags = 0, quest = 0, rq = 0;
		if (row == 0 || !TryReadRaw(row + 14, &flags, 1)
			|| !TryReadRaw(row + OffQuest, &quest, 1)
			|| (quest >= 100 || quest == 0))
			return false;

		// A floor with both 0x04 and 0x20 set fails unless the swap flag is known to be off. An
		// unknown state counts as set.
		if ((flags & 0x24) == 0x24 && GameFlags.IsSet(SwapFlag) != false)
			return false;

		// Request entries are 8 bytes apart. Only the value 3 counts as identified.
		if (!TryReadRaw(Requests + quest * 8 + Identified, &rq, 1) || rq != 3)
			return false;

		// An unknown late flag also gives false.
		return GameFlags.IsSet(LateFlag) == false;
	}

	/// <summary>
	///     The table row a dungeon and level name: the dungeon's offset from the
	///     header, plus the 16-byte header, plus the level times 30.
	/// </summary>
	private static nint Row(int dng, int level)
	{
		if (dng <= 0 || dng > 16 || level < 0 || level > 64)
			return 0;

		var dns = dng;
		if (GameFlags.IsSet(SwapFlag) == true)
			dns = dng == 8 ? 11 : dng > 10 ? 0 : dng;

		nint t = 0;
		uint toRows = 0;
		if (!TryReadRaw(Utils.BaseAddress + Table, &t, 8) || t == 0
			|| !TryReadRaw(t + 0x10 + dns * 4, &toRows, 4) || toRows == 0)
			return 0;

		// For example, a row offset of 0x100 at level 2 gives t + 0x100 + 0x10 + 60.
		return t + (nint)toRows + 0x10 + level * RowSize;
	}

	/// <summary>
	///     The mark a floor's flags give it: "End" or "Rest", or none.
	/// </summary>
	internal static string Tag(int dng, int level)
	{
		var row = Row(dng, level);
		byte fl = 0;
		if (row == 0 || !TryReadRaw(row + 14, &fl, 1))
			return null;

		// The whole flag byte must match, so any other bit gives no mark.
		return fl == EndFloor ? "End" : fl == RestFloor ? "Rest" : null;
	}

	/// <summary>
	///     A floor's place name with its mark added.
	/// </summary>
	internal static string LevelName(int dng, int level)
	{
		if (!TryPlace(dng, level, out var id))
			return null;

		var name = Components.Navigation.FieldNames.PlaceName(id);
		return name == null ? null : WithTag(name, Tag(dng, level));
	}

	/// <summary>
	///     A name with its mark put after the first ": ", or before the name when
	///     there is none.
	/// </summary>
	internal static string WithTag(string name, string tag)
	{
		if (tag == null)
			return name;

		var sep = name.IndexOf(": ", System.StringComparison.Ordinal);
		// A separator at the very start also puts the mark before the name.
		return sep <= 0
			? $"{tag} {name}"
			: $"{name[..(sep + 2)]}{tag} {name[(sep + 2)..]}";
	}
}
