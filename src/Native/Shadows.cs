namespace p5r.accessibility.Native;

/// <summary>
/// Shadow enumeration on the current Metaverse field: the field work's symbol table, one fixed-stride entry per
/// slot, each pointing at its encounter record.
/// </summary>
internal static class Shadows {
    internal const int KindSavage = 2;

    /// <summary>
    /// One shadow on the field.
    /// </summary>
    /// <param name="Slot">Table slot.</param>
    /// <param name="X">World position.</param>
    /// <param name="Y">Height.</param>
    /// <param name="Z">World position.</param>
    /// <param name="TreasureDemon">The encounter holds a Treasure Demon.</param>
    /// <param name="State">Behavior state (8 = gone).</param>
    /// <param name="FacingX">Model forward on the ground (X).</param>
    /// <param name="FacingZ">Model forward on the ground (Z).</param>
    /// <param name="Kind">Record's kind word.</param>
    /// <param name="MaxLevel">Record's level byte.</param>
    /// <param name="NoInstaKill">The fight really can happen.</param>
    /// <param name="ScriptKind">Hit script's category.</param>
    /// <param name="ScriptId">Hit script's target id.</param>
    internal readonly record struct Symbol(int Slot, float X, float Y, float Z, bool TreasureDemon, int State,
        float FacingX = 0f, float FacingZ = 0f, int Kind = 0, int MaxLevel = 0, bool NoInstaKill = true,
        int ScriptKind = 0, int ScriptId = -1);

    /// <summary>
    /// Each (field, slot, encounter, kind) is logged once. The field key is mapGroup * 1000 +
    /// mapId, so group 5, map 12 gives 5012. The lock is needed because the set is shared across
    /// threads.
    /// </summary>
    private static readonly HashSet<(int Field, int Slot, int Encounter, int Kind)> _logged = new();

    private const int TableAt = 0x69C0;
    private const int Stride = 0x700;
    private const int Slots = 0x14;
    private const int OffFlags = 0x298;
    private const int OffPosition = 0x3C0;
    private const int OffState = 0x638;
    private const int OffRecord = 0x698;
    private const int StateGone = 8;
    private const ulong ActiveBit = 0x0400000000000000UL;
    private const long EncounterTable = 0x1428DF290L;
    private const int EncounterSize = 0x2C;
    private const int EncounterUnits = 8;

    /// <summary>
    /// Each thread gets its own scratch buffers, so calls to TryGet on different threads never
    /// overwrite each other's bytes.
    /// </summary>
    [ThreadStatic]
    private static byte[]? _entry;

    [ThreadStatic]
    private static byte[]? _record;

    private const int RecordBytes = 40;

    /// <summary>
    /// Reads the live slots into <paramref name="into"/>. True only in the Metaverse.
    /// </summary>
    internal static unsafe bool TryGet(List<Symbol> into)
    {
        into.Clear();
        if (!Field.TryGetCurrent(out var mapGroup, out var mapId, out _) || !Field.IsMetaverse(mapGroup)) return false;
        var work = Field.Work();
        if (work == 0) return false;
        // 0x6A0 bytes ends exactly after the 8-byte record pointer at 0x698.
        var entry = _entry ??= new byte[0x6A0];

        fixed (byte* e = entry)
        {
            for (var slot = 0; slot < Slots; slot++)
            {
                // One unreadable slot abandons the whole scan with false. By then the list already
                // holds the slots added before it.
                if (!Utils.TryReadRaw(work + TableAt + slot * Stride, e, entry.Length)) return false;
                var owner = *(nint*)e;
                var observer = *(nint*)(e + OffRecord);
                int state = *(ushort*)(e + OffState);
                // A slot counts only with an owner, a record pointer and the active bit all set.
                if (owner == 0 || observer == 0 || (*(ulong*)(e + OffFlags) & ActiveBit) == 0) continue;
                if (state == StateGone) continue;
                var x = *(float*)(e + OffPosition);
                var y = *(float*)(e + OffPosition + 4);
                var z = *(float*)(e + OffPosition + 8);
                // A position with x and z both zero is treated as not placed yet. Non-finite
                // values are also skipped.
                if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) || (x == 0f && z == 0f)) continue;

                var kind = 0; // record +8
                var encounter = 0; // record +0
                var maxLevel = 0; // record +16
                var noInstaKill = false;
                var scriptKind = 0; // record +32
                var scriptId = -1; // record +48
                byte[] records;
                fixed (byte* r = records = _record ??= new byte[RecordBytes])
                {
                    // An unreadable record skips just this slot.
                    if (!Utils.TryReadRaw(observer, r, RecordBytes)) continue;
                    encounter = *(int*)r;
                    scriptKind = *(int*)(r + 32);
                    // +48 lies past the 40-byte record buffer, so it is read on its own. It stays
                    // -1 on failure.
                    if (!Utils.TryReadRaw(observer + 48, &scriptId, 4)) scriptId = -1;
                    kind = *(ushort*)(r + 8);
                    maxLevel = r[16];
                    // True for kinds 3, 5 or 6, for bits 3 or 4 of record byte +4, for record int
                    // +36 equal to 3, or for bit 9 of the entry's word at 0x5FC.
                    noInstaKill = kind is 3 or 5 or 6 || (r[4] & 24) != 0 || *(int*)(r + 36) == 3 ||
                        (*(ushort*)(e + 0x5FC) & 512) != 0;
                }
                var demon = HoldsTreasureDemon(encounter);
                var shown = false;
                // Only treasure demons and nonzero kinds are logged.
                if (demon || kind != 0) lock (_logged) shown = _logged.Add((mapGroup * 1000 + mapId, slot, encounter, kind));
                if (shown)
                {
                    ushort celId = 0, cnpId = 0;
                    Utils.TryReadRaw(observer + 6, &celId, 2);
                    Utils.TryReadRaw(observer + 10, &cnpId, 2);
                    Utils.LogDebug($"[Shadows] field {mapGroup}_{mapId} slot {slot}: encounter {encounter}, type {celId}, kind {kind}, model {cnpId}{(demon ? ", TREASURE DEMON" : "")}");
                }
                Field.TryGetModelForward(owner, out var fx, out var fz);
                into.Add(new Symbol(slot, x, y, z, demon, state, fx, fz, kind, maxLevel, noInstaKill,
                    scriptKind, scriptId));
            }
        }
        return true;
    }

    /// <summary>
    /// The open card's encounter, when the card is showing one: (encounter, the typing or null if unknown,
    /// nature byte). Null for everything else.
    /// </summary>
    internal static unsafe (int Encounter, bool? Typed, int Nature)? EyeContext()
    {
        short context = 0;
        ushort root = 0;
        ushort encounter = 0;
        if (!Utils.TryReadRaw(unchecked((nint)0x142851D34L), &context, 2) ||
            !Utils.TryReadRaw(unchecked((nint)0x142851D38L), &root, 2)) return null;
        // Context 1 passes only with root 1. Context 2 passes regardless of root.
        if (!(context == 1 ? root == 1 : context == 2)) return null;
        if (!Utils.TryReadRaw(unchecked((nint)0x142851D48L), &encounter, 2) || encounter < 1 || encounter > 99) return null;

        var work = Field.Work();
        uint flags = 0;
        if (work == 0 || !Utils.TryReadRaw(work + 0x2C54, &flags, 4)) return null;
        // With bit 26 set, the typing is known without reading the focus chain, and the nature is
        // reported as 0.
        if ((flags & 0x04000000) != 0) return ((int)encounter, true, 0);

        nint focus = 0;
        uint nature = 0;
        byte domain = 0;
        // The focus pointer must be at least 0x10000. The nature offset is capped at 4096 before
        // it is added to the pointer.
        if (!Utils.TryReadRaw(unchecked((nint)0x1429008D8L), &focus, 8) || focus < 0x10000 ||
            !Utils.TryReadRaw(focus + 0x10, &nature, 4) || nature > 4096 ||
            !Utils.TryReadRaw(focus + (nint)nature + 0x50, &domain, 1)) return null;
        return ((int)encounter, ConfidantAbility.Active(0x50), domain);
    }

    private static unsafe bool HoldsTreasureDemon(int encounter)
    {
        // Ids outside 1..4000 are rejected before they index the table.
        if (encounter <= 0 || encounter > 4000) return false;
        nint table = 0;
        if (!Utils.TryReadRaw(unchecked((nint)EncounterTable), &table, 8) || table == 0) return false;
        for (var i = 0; i < 5; i++)
        {
            ushort unit = 0;
            // Records are 0x2C bytes, with unit ids from +8 at 2 bytes each. Encounter 10 reads
            // from table + 448. Units 106..114 count as Treasure Demons.
            if (Utils.TryReadRaw(table + encounter * EncounterSize + 8 + i * 2, &unit, 2) && unit is >= 106 and <= 114) return true;
        }
        return false;
    }
}
