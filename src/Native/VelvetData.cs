using System.Globalization;
using p5r.accessibility.Components.Battle;

namespace p5r.accessibility.Native;

/// <summary>Reads for the Velvet Room's screens and the overlays beside them: the speech bubble, mouse lists, message names, the player row
/// and the compendium's completion rate.</summary><remarks>PersonaTable runs 14 bytes a row, the Registry 48; both cover the same
/// <see cref="PersonaCount"/> Personas.</remarks>
internal static class VelvetData
{
    private static readonly IntPtr PersonaTable = unchecked((nint)0x142361AB0);
    private static readonly IntPtr Registry = unchecked((nint)0x142855E40);

    private const int PersonaCount = 464, PersonaRowSize = 14, RegistryRowSize = 48;

    /// <summary>A Persona row's flags that keep it out of the compendium count.</summary>
    private const ushort Uncounted = 0x628;

    /// <summary>The vtable of the UI list a mouse list slot points at.</summary>
    private const long ListVtable = 0x14199D560;

    /// <summary>The loaded message files, 64 bytes a slot.</summary>
    private const int MessageSlots = 0x2952E78;
    private const int MessageSlotSize = 64, MessageSlotCount = 64;

    /// <summary>The protagonist's money, in yen.</summary>
    private const int Money = 0x28551FC;

    /// <summary>The FTD table the speech bubble's title and text rows come from.</summary>
    private static readonly IntPtr BubbleTable = unchecked((nint)0x1428FFD98);

    /// <summary>The elements affinities decode against, in column order.</summary>
    internal static readonly string[] Elements = ["Physical", "Gun", "Fire", "Ice", "Electric", "Wind", "Psychic", "Nuclear", "Bless", "Curse"];

    /// <summary>The speech bubble as <c>title: text</c>, or just its text when it has no title; null while it's hidden or its id is out
    /// of range.</summary>
    internal static unsafe string? Bubble(nint root)
    {
        byte flags = 0;
        int id = 0;
        if (root == 0 || !Utils.TryReadRaw(root + 56, &flags, 1) || !Utils.TryReadRaw(root + 64, &id, 4))
            return null;
        // Shown only with bit 1 of the flags set and bit 2 clear, and for ids 0 to 60.
        if ((flags & 1) == 0 || (flags & 2) != 0 || id < 0 || id > 60)
            return null;

        // Each bubble takes two rows, title then text. Id 5 uses rows 10 and 11, or 154 and 155
        // with both flags set, since the flags add 48 and 96.
        int row = id * 2;
        if (GameFlags.IsSet(0x4000009B).GetValueOrDefault())
            row += 48;
        if (GameFlags.IsSet(0x5000004B).GetValueOrDefault())
            row += 96;

        string? title = FtdTable.Text(BubbleTable, (uint)row, 64);
        string? text = FtdTable.Text(BubbleTable, (uint)(row + 1), 64);
        // A title with no readable text gives null, never a bare title.
        if (text == null)
            return null;
        return title != null ? title + ": " + text : text;
    }

    /// <summary>The speech bubble's id, -1 when it can't be read.</summary>
    internal static unsafe int BubbleId(nint root)
    {
        int id = -1;
        if (root == 0 || !Utils.TryReadRaw(root + 64, &id, 4))
            return -1;
        return id;
    }

    /// <summary>The screen's current tab, -1 when it can't be read.</summary>
    internal static unsafe short Tab(nint root)
    {
        short tab = -1;
        if (root == 0 || !Utils.TryReadRaw(root + 1514, &tab, 2))
            return -1;
        return tab;
    }

    /// <summary>The row count and the selected row of the list behind a node's slot.</summary>
    internal static unsafe (int count, int cursor)? MouseList(nint node, int slot)
    {
        if (MouseListElement(node, slot) is not { } list)
            return null;

        int count = 0, index = 0;
        if (!Utils.TryReadRaw(list + 32, &count, 4) || !Utils.TryReadRaw(list + 92, &index, 4))
            return null;
        // A count past 1000 is taken as a bad read. The unsigned compare also turns away a
        // negative index.
        if (count <= 0 || count > 1000 || (uint)index >= (uint)count)
            return null;
        return (count, index);
    }

    /// <summary>The list object behind a node's slot, checked against its vtable.</summary>
    internal static unsafe nint? MouseListElement(nint node, int slot)
    {
        nint lists = 0, list = 0;
        long vtable = 0;
        // A pointer under 0x10000 is taken as unset and ends the read.
        if (node == 0 || !Utils.TryReadRaw(node + 80, &lists, 8) || lists < 0x10000)
            return null;
        // Here slot is added as a byte offset, not multiplied as a pointer index.
        if (!Utils.TryReadRaw(lists + slot, &list, 8) || list < 0x10000)
            return null;
        // Any other object type in the slot gives null.
        if (!Utils.TryReadRaw(list, &vtable, 8) || vtable != ListVtable)
            return null;
        return list;
    }

    /// <summary>The message slot whose entry <paramref name="index"/> is named <paramref name="name"/>, trying the cached slot first; -1 if
    /// none is.</summary>
    internal static int FindMessageSlot(string name, int index, int cached)
    {
        // A stale cache only costs one extra read before the scan of all 64 slots.
        if (cached >= 0 && MessageName(cached, index) == name)
            return cached;
        for (int slot = 0; slot < MessageSlotCount; slot++)
            if (MessageName(slot, index) == name)
                return slot;
        return -1;
    }

    private static unsafe string? MessageName(int slot, int index)
    {
        nint message = 0, names = 0;
        uint offset = 0;
        if (!Utils.TryReadRaw(Utils.BaseAddress + MessageSlots + (nint)slot * MessageSlotSize, &message, 8) || message < 0x10000)
            return null;
        if (!Utils.TryReadRaw(message + 8, &names, 8) || names < 0x10000)
            return null;

        // Entries run 8 bytes from offset 32. The name sits at the offset field's own address plus
        // its value: index 2 reads its offset at names + 52 and its name at names + 52 + offset.
        nint entry = names + 32 + (nint)index * 8;
        // An offset of zero, or one past 4 MB, is taken as no entry.
        if (!Utils.TryReadRaw(entry + 4, &offset, 4) || offset == 0 || offset > 0x400000)
            return null;
        return ItemText.Decode(entry + 4 + (nint)offset, 24);
    }

    /// <summary>A Persona as <c>name, arcana, level N</c>, without the arcana when it has none.</summary>
    internal static string Persona(PersonaData.Entry e) =>
        e.Arcana == null ? $"{e.Name}, level {e.Level}" : $"{e.Name}, {e.Arcana}, level {e.Level}";

    /// <summary>A cursor row from the non-empty items, joined into one sentence.</summary>
    internal static PanelCursor.Row Row(params string?[] items)
    {
        // With every item null or empty, this gives the text "." with no parts.
        var parts = items.Where(i => !string.IsNullOrEmpty(i)).Select(i => i!).ToList();
        return new PanelCursor.Row(string.Join(", ", parts) + ".", parts);
    }

    /// <summary>The protagonist's name, level and money.</summary>
    internal static PanelCursor.Row PlayerRow() =>
        Row(Party.Name(1), Party.Stats(1) is { } stats ? $"level {stats.Item1}" : null, MoneyText());

    internal static unsafe string? MoneyText()
    {
        uint yen = 0;
        // A value past 99,999,999 is taken as a bad read.
        if (!Utils.TryReadRaw(Utils.BaseAddress + Money, &yen, 4) || yen > 99999999)
            return null;
        // Invariant grouping whatever the system locale: 1234567 gives "1,234,567 yen".
        return yen.ToString("N0", CultureInfo.InvariantCulture) + " yen";
    }

    /// <summary>The share of countable Personas registered in the compendium, in percent.</summary>
    internal static unsafe int? CompendiumRate()
    {
        // Each table is read in one call, and either read failing gives null.
        var personas = new byte[PersonaCount * PersonaRowSize];
        var registry = new byte[PersonaCount * RegistryRowSize];
        fixed (byte* p = personas)
        fixed (byte* r = registry)
            if (!Utils.TryReadRaw(PersonaTable, p, personas.Length) || !Utils.TryReadRaw(Registry, r, registry.Length))
                return null;

        int counted = 0, registered = 0;
        for (int i = 0; i < PersonaCount; i++)
        {
            // The flags are the row's first two bytes, little-endian.
            if ((BitConverter.ToUInt16(personas, i * PersonaRowSize) & Uncounted) != 0)
                continue;
            counted++;
            // Registered means bit 0 of the registry row's first byte.
            if ((registry[i * RegistryRowSize] & 1) != 0)
                registered++;
        }

        // The percent is truncated, so 463 registered of 464 counted gives 99. No counted Personas
        // gives null rather than a division by zero.
        return counted > 0 ? Math.Min(100, (int)((float)registered / counted * 100f)) : null;
    }

    /// <summary>Affinities like <c>Weak: Fire, Ice. Null: Curse</c>. Each element's cell carries its affinity bits in the top byte: 8 weak,
    /// 16 strong, 1 null, 2 repel, 4 drain.</summary>
    internal static unsafe string? Affinities(nint at)
    {
        // Ten 4-byte cells, one per Elements entry, in the same order.
        uint* cells = stackalloc uint[10];
        if (!Utils.TryReadRaw(at, cells, 40))
            return null;

        (uint mask, string noun)[] sections = [(8, "Weak"), (16, "Strong"), (1, "Null"), (2, "Repel"), (4, "Drain")];
        var parts = new List<string>();
        foreach (var (mask, noun) in sections)
        {
            var hits = new List<string>();
            for (int i = 0; i < 10; i++)
                if (((cells[i] >> 24) & mask) != 0)
                    hits.Add(Elements[i]);
            if (hits.Count > 0)
                parts.Add(noun + ": " + string.Join(", ", hits));
        }

        // Cells with no affinity bits at all give null, not an empty string.
        return parts.Count > 0 ? string.Join(". ", parts) : null;
    }
}
