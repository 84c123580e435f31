/*
 * Reads battle state from the running process's memory and turns it into Unit records, target
 * lists, menu phases and enemy table data. Nearly every method starts at the battle package found
 * through TaskRegistry, or at the GUI object hanging off it. Each pointer is checked against a
 * minimum address, typed objects are checked against an expected vtable through Is, and the first
 * failed read yields null, 0, -1 or false. InBattle caches its answer for 100 ms and clears the
 * disaster set when the package address changes. The disaster set keeps enemies once seen with the
 * boss bit, and the technical table stays cached until its row count changes.
 */
using p5r.accessibility.Components.Battle;
using static p5r.accessibility.Components.Battle.UnitStates;
using System.Collections.Concurrent;
using System.Numerics;

namespace p5r.accessibility.Native;

internal static class BattleState
{
    /// <summary>
    /// Expected first-word values that Is compares an object against, so an object's type is
    /// confirmed before any of its fields are trusted.
    /// </summary>
    private const long PackageVtable = 0x1419872A8;
    private const long GuiVtable = 0x14198B7C0;
    private const long CommandPanelVtable = 0x14198BA68;
    /// <summary>
    /// Bits tested against Unit.Ailments; they are internal so callers can test raw ailment words
    /// themselves.
    /// </summary>
    internal const uint DownBit = 0x100000, DeadBit = 0x080000;
    /// <summary>
    /// ActingSkill and ActingAttack are tested against Unit.Acting; ShadowNamesOnly is a game flag
    /// id passed to GameFlags.IsSet by EnemyName and StatsHidden.
    /// </summary>
    private const uint ActingSkill = 0x01000000, ActingAttack = 0x00800000, ShadowNamesOnly = 0x3000011C;
    private const int SectionEnemy = 3;
    /// <summary>
    /// Tick count of the last real InBattle evaluation, the cached result, and the package address
    /// seen then, which is used to detect a new battle session.
    /// </summary>
    private static long _checkedAt;
    private static bool _inBattle;
    private static nint _battle;
    private const long RushVtable = 0x14198BCF8;
    private const long BattleMouseWorkVtable = 0x14198BED0;
    internal const int SkillMenu = 5;
    private const long GfwCameraVtable = 0x14198B740;
    private const long FightPhaseVtable = 0x141987790;
    private const long ChallengeEndVtable = 0x141987540;
    private const long GunSelectVtable = 0x14198BBC8;
    /// <summary>
    /// Values compared with the Phase returned by CommandPhase. PhaseCommand, PhaseGuard and
    /// PhaseListToTarget also serve below as the numbers 10, 11 and 20 in element bounds and table
    /// strides.
    /// </summary>
    internal const int PhaseCommand = 10, PhaseGuard = 11, PhaseSkillList = 3, PhaseItemList = 6, PhaseTarget = 4;
    internal const int PhaseStatusPage = 17, PhaseCommandAgain = 16, PhaseGunAim = 2, PhaseBatonOpening = 22, PhaseBaton = 8;
    internal const int PhaseListToTarget = 20, PhaseBatonReceived = 15, PhaseOrder = 5, PhaseTactics = 18, PhaseAnalyze = 7;
    /// <summary>
    /// Cached technical table, replaced whole by TechnicalTableNow; volatile so a reader sees
    /// either the old list or the new one.
    /// </summary>
    internal const int PhaseIntel = 24, PhaseShowtimeOffer = 28, PhaseShowtimeTarget = 29, ActionShowtime = 75; private static volatile List<TechnicalEntry> _technical;
    internal const int PhaseSwapOpening = 21, PhaseSwapOut = 14, PhaseSwapIn = 12, PhaseSwapConfirm = 13, PhaseSwapDone = 23;
    /// <summary>
    /// Bits that callers test against the value returned by PanelHides.
    /// </summary>
    internal const uint PanelHidesStats = 1, PanelHidesSkills = 2, PanelHidesDrop = 4;
    /// <summary>
    /// Fixed addresses of game tables; the methods below index them as id times a per-table record
    /// size (68, 48, 14, 8, 6 or 2 bytes).
    /// </summary>
    private static readonly nint UnitTable = (nint)0x1423537E0;
    private static readonly nint EnemyAffinities = (nint)0x14233E090;
    private static readonly nint EnemyPersona = (nint)0x1423607E0;
    private static readonly nint Compendium = (nint)0x142855E40;
    private static readonly nint PersonaTable = (nint)0x142361AB0;
    private static readonly nint Discovered = (nint)0x14285B540;
    private static readonly nint SkillElements = (nint)0x14234AB90;
    private static readonly nint SkillRecords = (nint)0x142310C04;
    /// <summary>
    /// Set of enemy units seen with the boss bit, keyed by participate pointer, unit pointer and
    /// enemy id; the byte value is never used.
    /// </summary>
    private static readonly ConcurrentDictionary<(nint, nint, int), byte> _disasters = new();
    private static readonly nint TechnicalCount = (nint)0x1428DF380;
    private static readonly nint TechnicalTable = (nint)0x14231A200;
    private static readonly nint AccessoryTable = (nint)0x1428DF2B0;

    internal static bool InBattle
    {
        get
        {
            // The check runs at most once per 100 ms. For example, after an evaluation at 1000 ms,
            // calls at 1050 ms return the cached value and a call at 1100 ms reads memory again.
            long now = Environment.TickCount64;
            if (now - Volatile.Read(ref _checkedAt) < 100)
                return Volatile.Read(ref _inBattle);
            nint battle = Package;
            if (battle != _battle)
            {
                _disasters.Clear(); // recycled session memory must not keep old visits
                _battle = battle;
            }
            // The result is written before the timestamp, so a reader that sees the new timestamp
            // also sees the matching result.
            Volatile.Write(ref _inBattle, battle != 0);
            Volatile.Write(ref _checkedAt, now);
            return battle != 0;
        }
    }
    internal static unsafe nint Package
    {
        get
        {
            // The "battle" task's work object counts as the package only when its vtable matches;
            // 0 means no battle, which InBattle reports as false.
            nint package = TaskRegistry.WorkOf(TaskRegistry.FindNode("battle"));
            return Is(package, PackageVtable) ? package : 0;
        }
    }
    internal static unsafe nint Gui(nint package)
    {
        nint gui = 0;
        // The GUI pointer lives at package+0x330 and is accepted only with the GUI vtable.
        return package != 0 && Utils.TryReadRaw(package + 0x330, &gui, 8) && Is(gui, GuiVtable) ? gui : 0;
    }
    /// <summary>
    /// Rush is on while any GUI display list holds an object with the rush vtable.
    /// </summary>
    internal static bool RushOn(nint gui) => GuiElement(gui, RushVtable) != 0;
    internal static unsafe nint GuiElement(nint gui, long vtable)
    {
        if (gui == 0)
            return 0;
        // Scans four list heads at gui+0x28 through gui+0x40. Each list node holds its work object
        // at +0x10 and its next node at +0x30. Each list is capped at 64 nodes so a cycle cannot
        // hang the caller, and the first matching work object is returned.
        for (int display = 0x28; display <= 0x40; display += 8)
        {
            nint head = 0, node = 0;
            if (!Utils.TryReadRaw(gui + display, &head, 8) || head < 0x10000 || !Utils.TryReadRaw(head, &node, 8))
                continue;
            for (int i = 0; node >= 0x10000 && i < 64; i++)
            {
                nint work = 0;
                if (Utils.TryReadRaw(node + 0x10, &work, 8) && Is(work, vtable))
                    return work;
                if (!Utils.TryReadRaw(node + 0x30, &node, 8))
                    break;
            }
        }
        return 0;
    }
    private static unsafe bool Is(nint obj, long vtable)
    {
        long found = 0;
        // Addresses below 0x10000 are treated as empty without any read.
        return obj >= 0x10000 && Utils.TryReadRaw(obj, &found, 8) && found == vtable;
    }
    internal static unsafe nint FirstTarget(nint participate)
    {
        nint scene = 0;
        // The first target's scene pointer sits at participate+0xD58; 0 when the participate or
        // the pointer is invalid.
        return participate < 0x10000 || !Utils.TryReadRaw(participate + 0xD58, &scene, 8) || scene < 0x10000 ? 0 : scene;
    }

    /// <summary>
    /// A snapshot copied at read time. Dat is the vital block, Flags its first word, PartFlags the
    /// word at participate+8. Ammo holds the ushort at vital+0x294 for party members and -1 for
    /// enemies.
    /// </summary>
    internal readonly record struct Unit(nint Participate, nint UnitPtr, nint Dat, int Id, bool IsEnemy, int Hp, int Sp, uint Ailments, uint Acting, UnitStates States, uint Flags, int Ammo, uint PartFlags, bool IsDisaster = false)
    {
        internal bool IsDown => (Ailments & DownBit) != 0;
        internal bool IsCombatant => (Flags & 0x8000) != 0;
        internal bool IsSent => !IsEnemy && (PartFlags & 0x08000000) != 0;
        internal bool StillToAct => (Flags & 0x4000) != 0;
        internal bool IsGuarding => !IsEnemy && (Flags & 0x200) != 0;
        /// <summary>
        /// A unit counts as dead through either the dead ailment bit or HP at or below zero.
        /// </summary>
        internal bool IsDead => (Ailments & DeadBit) != 0 || Hp <= 0;
        internal bool IsActing => (Acting & (ActingSkill | ActingAttack)) != 0;
    }
    internal static unsafe Unit? UnitOf(nint participate)
    {
        nint unitBase = 0, vital = 0;
        // Follows participate+0x30 to the unit and unit+0x10 to the vital block, then copies its
        // first 0x40 bytes in a single read.
        if (participate < 0x10000 || !Utils.TryReadRaw(participate + 0x30, &unitBase, 8) || unitBase < 0x10000 ||
            !Utils.TryReadRaw(unitBase + 0x10, &vital, 8) || vital < 0x10000)
            return null;
        byte* v = stackalloc byte[0x40];
        if (!Utils.TryReadRaw(vital, v, 0x40))
            return null;
        ushort kind = *(ushort*)(v + 4);
        // Kind 1 is a party member and kind 2 an enemy; any other kind is not a unit.
        if (kind is not 1 and not 2)
            return null;
        ushort raw = 0;
        int id = -1;
        if (kind == 1 && Utils.TryReadRaw(vital + 0x294, &raw, 2))
            id = raw;
        uint flags = 0;
        // A failed read leaves flags at 0, so IsSent then reads false.
        Utils.TryReadRaw(participate + 8, &flags, 4);
        byte bossByte = 0;
        bool boss = kind == 2 && Utils.TryReadRaw(unitBase + 0x158, &bossByte, 1) && (bossByte & 1) != 0;
        // After one read shows the boss bit, the key stays in the set, so the enemy keeps
        // IsDisaster even if the bit later reads clear. This lasts until InBattle sees a different
        // package and clears the set.
        if (boss)
            _disasters.TryAdd((participate, unitBase, *(int*)(v + 8)), 0);
        else if (kind == 2 && _disasters.ContainsKey((participate, unitBase, *(int*)(v + 8))))
            boss = true;
        return new Unit(participate, unitBase, vital, *(int*)(v + 8), kind == 2, *(int*)(v+0xC), *(int*)(v+0x10), *(uint*)(v+0x14), *(uint*)(v+0x28),
            UnitStates.FromBytes(new ReadOnlySpan<byte>(v, 0x40)), *(uint*)v, id, flags, boss);
    }
    /// <summary>
    /// Only living enemies that carry the combatant flag.
    /// </summary>
    internal static List<Unit> Foes(nint package) => Units(package, true).Where(e => !e.IsDead && e.IsCombatant).ToList();
    internal static unsafe List<Unit> Units(nint package, bool enemies)
    {
        List<Unit> result = [];
        nint node = 0;
        // Enemy and party lists start at package+0x130 and +0x110. Each node links to the next at
        // +0 and to its participate at +0x28. The walk stops at 16 nodes; entries UnitOf rejects
        // are skipped, but the walk continues.
        if (package == 0 || !Utils.TryReadRaw(package + (enemies ? 0x130 : 0x110), &node, 8)) return result;
        for (int i = 0; node >= 0x10000 && i < 0x10; i++)
        {
            nint participate = 0; if (!Utils.TryReadRaw(node + 0x28, &participate, 8)) break;
            if (UnitOf(participate) is { } u) result.Add(u);
            if (!Utils.TryReadRaw(node, &node, 8)) break;
        }
        return result;
    }
    internal static unsafe int MenuMode()
    {
        nint node = TaskRegistry.FindNode("battle");
        nint work = 0; int mode = -1;
        // Reads the work pointer stored at node+0x50 directly, not through WorkOf; -1 when any
        // step fails. ListSkill treats 5 as the skill menu.
        return node == 0 || !Utils.TryReadRaw(node + 0x50, &work, 8) || !Is(work, BattleMouseWorkVtable) || !Utils.TryReadRaw(work + 0x70, &mode, 4) ? -1 : mode;
    }
    internal static unsafe List<Unit> InScreenOrder(IEnumerable<Unit> units)
    {
        List<Unit> list = units.ToList();
        Dictionary<nint, float> depths = new();
        float* m = stackalloc float[16];
        float* d = stackalloc float[3];
        nint gfw = 0, camera = 0;
        // Camera matrix: 16 floats read from camera+32. projected turns false as soon as any
        // unit's position or projection fails.
        bool projected = Utils.TryReadRaw(Package + 0x40, &gfw, 8) && Is(gfw, GfwCameraVtable) &&
            Utils.TryReadRaw(gfw + 288, &camera, 8) && camera >= 0x10000 && Utils.TryReadRaw(camera + 32, m, 64);
        foreach (Unit u in list)
            if (!Utils.TryReadRaw(u.UnitPtr + 0xB0, d, 12) || !float.IsFinite(*d))
            {
                depths[u.Participate] = 0; projected = false;
            }
            else if (!u.IsEnemy) depths[u.Participate] = -*d;
            else
            {
                // Clip-space x and w of the position as a row vector times the matrix; depth is x
                // / -w. For example, x = 2 and w = -5 give 0.4. It is used only while w < -1.
                float x = *d * m[0] + d[1] * m[4] + d[2] * m[8] + m[12];
                float w = *d * m[2] + d[1] * m[6] + d[2] * m[10] + m[14];
                if (projected && w < -1f && float.IsFinite(x)) depths[u.Participate] = x / -w;
                else { projected = false; depths[u.Participate] = *d; }
            }
        // When projection failed anywhere, every enemy falls back to its raw coordinate,
        // overwriting any projected depths already stored.
        if (!projected)
            foreach (Unit u in list.Where(u => u.IsEnemy))
                depths[u.Participate] = Utils.TryReadRaw(u.UnitPtr + 0xB0, d, 4) && float.IsFinite(*d) ? *d : 0;
        // OrderBy is stable, so units with equal depth keep their input order.
        return list.OrderBy(u => depths[u.Participate]).ToList();
    }
    internal static unsafe Unit? Actor(nint gui)
    {
        nint panel = 0, actor = 0;
        // The command panel sits at gui+0x10 and the acting participate at panel+0x28.
        return gui == 0 || !Utils.TryReadRaw(gui + 0x10, &panel, 8) || !Is(panel, CommandPanelVtable) ||
            !Utils.TryReadRaw(panel + 0x28, &actor, 8) ? null : UnitOf(actor);
    }
    internal static unsafe List<Unit>? Targets(nint gui)
    {
        nint panel = 0, part = 0, node = 0; int count = 0;
        if (gui == 0 || !Utils.TryReadRaw(gui + 0x10, &panel, 8) || !Is(panel, CommandPanelVtable)) return null;
        // Target count at part+0x7F0 must be 1 to 8, and the first node comes from part+0x7E0.
        if (!Utils.TryReadRaw(panel + 0x58, &part, 8) || part < 0x10000 || !Utils.TryReadRaw(part + 0x7F0, &count, 4) ||
            count is < 1 or > 8 || !Utils.TryReadRaw(part + 0x7E0, &node, 8)) return null;
        return TargetList(node, count);
    }
    private static unsafe List<Unit>? TargetList(nint node, int count)
    {
        List<Unit> result = [];
        // All or nothing: any unreadable node or rejected unit gives null, and so does a list that
        // ends before count. For example, count 3 with only two valid nodes yields null.
        for (int i = 0; node >= 0x10000 && i < count; i++)
        {
            nint participate = 0;
            if (!Utils.TryReadRaw(node + 0x28, &participate, 8) || UnitOf(participate) is not { } u)
                return null;
            result.Add(u);
            if (!Utils.TryReadRaw(node, &node, 8))
                return null;
        }
        return result.Count != count ? null : result;
    }
    internal static unsafe bool Fighting(nint package)
    {
        nint phase = 0;
        // Fighting and ChallengeEnded test the same slot at package+0x60 against different
        // vtables, so they are never both true.
        return package != 0 && Utils.TryReadRaw(package + 0x60, &phase, 8) && Is(phase, FightPhaseVtable);
    }
    internal static unsafe bool ChallengeEnded(nint package)
    {
        nint phase = 0;
        return package != 0 && Utils.TryReadRaw(package + 0x60, &phase, 8) && Is(phase, ChallengeEndVtable);
    }
    internal static unsafe bool TutorialTalkUp
    {
        get
        {
            nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode("enemytalk"));
            nint scene = 0; byte active = 0;
            // The "enemytalk" work holds a scene at +0x20 whose byte at +0x9C is nonzero while the
            // talk is shown.
            return work != 0 && Utils.TryReadRaw(work + 0x20, &scene, 8) && scene > 0x10000 &&
                Utils.TryReadRaw(scene + 0x9C, &active, 1) && active != 0;
        }
    }
    internal static unsafe List<Unit>? GunTargets(nint gui, bool afterShot = false)
    {
        nint panels = 0; if (gui == 0 || !Utils.TryReadRaw(gui + 0x30, &panels, 8) || panels < 0x10000)
            return null;
        // Two panel slots at panels+0 and +8. The first slot holding a gun-select part decides the
        // result, even null; the second slot is not tried after that.
        for (int slot = 0; slot <= 8; slot += 8)
        {
            nint panel = 0, part = 0, node = 0;
            byte committed = 0; int count = 0;
            if (!Utils.TryReadRaw(panels + slot, &panel, 8) || panel < 0x10000 ||
                !Utils.TryReadRaw(panel + 0x10, &part, 8) || !Is(part, GunSelectVtable))
                continue;
            // The committed byte must be 1, or 0 when afterShot is set. The count at +0x68 must be
            // 1 to 8, with the first node at +0x58.
            if (!Utils.TryReadRaw(part + 0x48, &committed, 1) || committed != 1 && (!afterShot || committed != 0) ||
                !Utils.TryReadRaw(part + 0x68, &count, 4) || count is < 1 or > 8 ||
                !Utils.TryReadRaw(part + 0x58, &node, 8))
                return null;
            return TargetList(node, count);
        }
        return null;
    }
    internal static unsafe bool GunSpecial(nint gui)
    {
        nint panels = 0; if (gui == 0 || !Utils.TryReadRaw(gui + 0x30, &panels, 8) || panels < 0x10000)
            return false;
        for (int slot = 0; slot <= 8; slot += 8)
        {
            nint panel = 0, part = 0;
            byte armed = 0;
            if (!Utils.TryReadRaw(panels + slot, &panel, 8) || panel < 0x10000 ||
                !Utils.TryReadRaw(panel + 0x10, &part, 8) || !Is(part, GunSelectVtable))
                continue;
            // Allowance is 3 when ability 0xA6 is active, otherwise 1 when 0xA1 is, otherwise 0;
            // counter 315 is subtracted from it. An unreadable counter becomes int.MaxValue, so
            // the result is false. For example, allowance 3 with counter 1 gives 2, so true.
            return Utils.TryReadRaw(part + 0x8B1, &armed, 1) && armed != 0 &&
                (ConfidantAbility.Active(0xA6) == true ? 3 : ConfidantAbility.Active(0xA1) == true ? 1 : 0) -
                    (GameCounters.Get(315) ?? int.MaxValue) > 0;
        }
        return false;
    }
    internal static unsafe (int Phase, int Selection) CommandPhase(nint gui)
    {
        nint panel = 0, part = 0; int phase = -1, selection = -1;
        // Phase is read from part+0x848 and selection from part+0x858; (-1, -1) when anything is
        // missing.
        if (gui == 0 || !Utils.TryReadRaw(gui + 0x10, &panel, 8) || !Is(panel, CommandPanelVtable) ||
            !Utils.TryReadRaw(panel + 0x58, &part, 8) || part < 0x10000 ||
            !Utils.TryReadRaw(part + 0x848, &phase, 4) || !Utils.TryReadRaw(part + 0x858, &selection, 4))
            return (-1, -1);
        return (phase, selection);
    }
    internal static bool IsCommandScreen(int phase) => phase is PhaseCommand or PhaseCommandAgain;
    internal static unsafe (int Backing, int Index, int Count)? SwapIn(nint gui)
    {
        nint panel = 0, part = 0; ushort phase = 0; int shown = 0, backing = 0, offset = 0;
        // Phase is a ushort at +0xC20, the shown count is at +0x15E4, and the backing and offset
        // values are at +0x1604 and +0x1608.
        if (gui == 0 || !Utils.TryReadRaw(gui + 0x10, &panel, 8) || !Is(panel, CommandPanelVtable) ||
            !Utils.TryReadRaw(panel + 0x58, &part, 8) || part < 0x10000 || !Utils.TryReadRaw(part + 0xC20, &phase, 2) ||
            !Utils.TryReadRaw(part + 0x15E4, &shown, 4) || !Utils.TryReadRaw(part + 0x1604, &backing, 4) ||
            !Utils.TryReadRaw(part + 0x1608, &offset, 4))
            return null;
        // For example, backing 2 and offset 1 with 5 shown give index 3. The first returned
        // element carries the phase, which is accepted only from 2 to 10.
        int index = backing + offset;
        return phase is < 2 or > PhaseCommand || shown is < 1 or > 9 || index < 0 || index >= shown
            ? null : (phase, index, shown);
    }
    internal static unsafe (Unit Actor, int Index, int Count)? IntelSelection(nint gui)
    {
        nint panel = 0, part = 0, actor = 0; int index = -1;
        if (gui == 0 || !Utils.TryReadRaw(gui + 0x10, &panel, 8) || !Is(panel, CommandPanelVtable) ||
            !Utils.TryReadRaw(panel + 0x58, &part, 8) || part < 0x10000 || !Utils.TryReadRaw(part + 0x1788, &actor, 8) ||
            !Utils.TryReadRaw(part + 0x1680, &index, 4) || UnitOf(actor) is not { } analyzing)
            return null;
        // The valid index range covers every living party member and enemy, including enemies
        // without the combatant flag.
        int count = Units(Package, false).Count(x => !x.IsDead) + Units(Package, true).Count(x => !x.IsDead);
        return index < 0 || index >= count ? null : (analyzing, index, count);
    }
    internal static unsafe List<int>? ItemListIds(nint gui, int rows)
    {
        nint panel = 0, part = 0;
        if (rows is < 1 or > 200 || gui == 0 || !Utils.TryReadRaw(gui + 0x10, &panel, 8) || !Is(panel, CommandPanelVtable) ||
            !Utils.TryReadRaw(panel + 0x20, &part, 8) || part < 0x10000) return null;
        List<int> listed = new(rows);
        // Reads rows + 1 ids starting at part+0x4D0. The listed rows must all be nonzero and the
        // slot right after them must be zero, which confirms the caller's row count. For example,
        // rows = 3 needs three nonzero ids, then a zero.
        for (int i = 0; i <= rows; i++)
        {
            ushort id = 0;
            if (!Utils.TryReadRaw(part + 0x4D0 + i * 2, &id, 2)) return null;
            if (i < rows)
            {
                if (id == 0) return null;
                listed.Add(id);
            }
            else if (id != 0) return null;
        }
        return listed;
    }
    internal static int ListSkill(Unit member)
    {
        // Needs menu mode 5 and a party member with a persona equipped.
        if (MenuMode() != 5 || PersonaSlot(member) is not var (_, known))
            return 0;
        (int phase, int selection) = CommandPhase(Gui(Package));
        // Accepted on the skill list itself, or on target selection entered from the skill list
        // (selection 3).
        if (phase != PhaseSkillList && (phase != PhaseTarget || selection != PhaseSkillList))
            return 0;
        (int count, int index) = VelvetData.MouseList(TaskRegistry.FindNode("battle"), 64) ?? (-1, -1);
        // The (-1, -1) fallback never matches a list count, so a missing mouse list returns 0; the
        // on-screen list must hold exactly the known skills.
        return count == known.Count ? known[index] : 0;
    }
    internal static string Name(Unit u)
    {
        if (!u.IsEnemy)
            return Party.BattleName(u.Id);
        string name = EnemyName(u.Id);
        // A null enemy name stays null rather than becoming "Disaster ".
        return name == null || !u.IsDisaster ? name : "Disaster " + name;
    }
    internal static unsafe string EnemyName(int id)
    {
        if (id <= 0 || id >= 1024)
            return null;
        byte flags = 0, record = 0; ushort persona = 0;
        // The persona name (text category 4) is used only when the names flag is clear, the id
        // falls outside 161 to 423 and below 464, its compendium bit 0 is set, and its persona
        // table bits 0x28 are clear. Otherwise the enemy's own name (category 3) is used.
        if (GameFlags.IsSet(ShadowNamesOnly) != true && (id < 161 || id > 423)
            && id < 464
            && Utils.TryReadRaw(Compendium + id * 48, &flags, 1) && (flags & 0x01) != 0
            && Utils.TryReadRaw(PersonaTable + id * 14, &record, 1) && (record & 0x28) == 0
            && Utils.TryReadRaw(EnemyPersona + id * 6, &persona, 2)
            && ItemText.Name(4, persona) is { } name)
            return name;
        return ItemText.Name(3, id);
    }
    internal static unsafe bool SingleTarget(int skill)
    {
        byte flags = 0xFF;
        // Reads the byte at offset 8 of the 48-byte skill record. It starts at 0xFF, so a failed
        // read reports false; only 0 means single target.
        return skill > 0 && skill < 800 && Utils.TryReadRaw(SkillRecords - 4 + skill * 48 + 12, &flags, 1) && flags == 0;
    }
    internal static unsafe int MaxHits(int skill)
    {
        // Hit count byte at record +0x12; 0, 1 or a failed read all give 1.
        byte hits = 0; return skill > 0 && skill < 800 && Utils.TryReadRaw(SkillRecords + skill * 48 + 0x12, &hits, 1) && hits > 1 ? hits : 1;
    }
    internal static unsafe bool StatsHidden(Unit u)
    {
        if (!u.IsEnemy)
            return false;
        uint flags = 0; int id = u.Id;
        // Party members are never hidden; an enemy is hidden by its table row bits 0x4004, or by
        // the global flag.
        if (id > 0 && id < 1024 && Utils.TryReadRaw(UnitTable + id * 68, &flags, 4) && (flags & 0x00004004) != 0)
            return true;
        return GameFlags.IsSet(ShadowNamesOnly) == true;
    }
    internal static unsafe int? HpPercent(Unit u)
    {
        uint max = 0;
        if (!u.IsEnemy || !Utils.TryReadRaw(UnitTable + u.Id * 68 + 8, &max, 4) || max is 0 or > 10000000)
            return null;
        // Max HP comes from row+8. Rounding is clamped to 1 to 100, so a living enemy never shows
        // 0. For example, 3 of 1000 HP rounds to 0 and reports 1.
        return u.Hp <= 0 ? 0 : Math.Clamp((int)Math.Round(100.0 * u.Hp / max), 1, 100);
    }
    internal static unsafe (int Display, int Current, int Delay, int Limit)? Gauge(nint dat)
    {
        nint panel = TaskRegistry.WorkOf(TaskRegistry.FindNode("btlPartyPanel"));
        if (panel == 0)
            return null;
        // Up to four party panel rows of 0x310 bytes each; a row matches when its data pointer at
        // +0xA0 equals the unit's Dat.
        for (int row = 0; row < 4; row++)
        {
            nint r = panel + row * 0x310, data = 0;
            if (!Utils.TryReadRaw(r + 0xA0, &data, 8) || data != dat)
                continue;
            long packed = 0, delay = 0;
            if (!Utils.TryReadRaw(r + 0xE0, &packed, 8) || !Utils.TryReadRaw(r + 0xE8, &delay, 8))
                return null;
            // Each long splits into a low and a high int. For example, packed 0x0000003200000028
            // gives display 40 and current 50.
            int display = (int)packed, current = (int)(packed >> 32), hold = (int)delay, limit = (int)(delay >> 32);
            return current is <= 0 or >= 100000 ? null : (display, current, hold, limit);
        }
        return null;
    }
    internal static unsafe int Element(int skill)
    {
        byte v = 0;
        // Skills 1 to 1099 index 8-byte element rows; -1 otherwise.
        return skill <= 0 || skill >= 1100 || !Utils.TryReadRaw(SkillElements + skill * 8, &v, 1) ? -1 : v;
    }
    /// <summary>false SP, true HP.</summary>
    internal static unsafe (bool Hp, int Value)? SkillCost(int skill)
    {
        if (skill <= 0 || skill >= 800) return null;
        byte kind = 0; ushort value = 0;
        // The kind byte sits at record +2 and the cost at +4; a zero cost or an unknown kind gives
        // null.
        if (!Utils.TryReadRaw(SkillRecords + skill * 48 + 2, &kind, 1) ||
            !Utils.TryReadRaw(SkillRecords + skill * 48 + 4, &value, 2) || value == 0)
            return null;
        return kind == 1 ? (false, value) : kind == 2 ? (true, value) : null;
    }
    private static unsafe bool IsActiveSkill(int skill)
    {
        byte kind = 0;
        // Bit 1 of the record's first byte marks a skill kept in the usable list.
        return skill > 0 && skill < 800 && Utils.TryReadRaw(SkillRecords + skill * 48, &kind, 1)
            && (kind & 2) != 0;
    }
    internal static bool CanHitWeakness(nint package, Unit member)
    {
        if (PersonaSlot(member) is not var (_, known))
            return false;

        List<Unit> enemies = Foes(package);
        return known.Any(s =>
        {
            int element = Element(s);
            // True when any known skill's element (0 to 10) is one that some living foe is already
            // known to be weak to.
            return element is >= 0 and <= PhaseCommand && enemies.Any(en => KnownWeak(en, element));
        });
    }
    /// <summary>
    /// Bit 3 of the discovered affinity value marks a weakness.
    /// </summary>
    internal static bool KnownWeak(Unit enemy, int element) => EnemyAffinity(enemy, element) is { } affinity && (affinity & 8) != 0;
    internal static unsafe bool KnownTechnical(Unit enemy, int skill, bool gun = false, bool melee = false)
    {
        // Gun counts as effect 1 and melee as effect 0; otherwise the skill's element is used. An
        // enemy with none of the low 12 ailment bits, or with that affinity still undiscovered,
        // gives false.
        int effect = gun ? 1 : melee ? 0 : Element(skill);
        if (!enemy.IsEnemy || effect is < 0 or > PhaseCommand || (enemy.Ailments & 0xFFF) == 0 || EnemyAffinity(enemy, effect) is null)
            return false;
        byte damage = 0;
        // Physical for gun or melee; otherwise decided by the damage kind byte at record +0x13.
        bool physical = gun || melee || (Utils.TryReadRaw(SkillRecords + skill * 48 + 0x13, &damage, 1) && UnitStates.DamagingKind(damage));
        return TechnicalTableNow() is { } table && UnitStates.Technical(enemy.Ailments, effect, physical, table, flag => GameFlags.IsSet(flag) == true);
    }
    private static unsafe List<TechnicalEntry> TechnicalTableNow()
    {
        // Row count must be 1 to 64; the cache is reused while its length matches.
        uint count = 0; if (!Utils.TryReadRaw(TechnicalCount, &count, 4) || count is 0 or > 64)
            return null;
        List<TechnicalEntry> cached = _technical;
        if (cached is not null && cached.Count == count)
            return cached;
        List<TechnicalEntry> table = new((int)count);
        int* row = stackalloc int[10];
        for (int i = 0; i < count; i++)
        {
            // Each row is ten ints; ints 7 and 8 are not used. A failed read returns null and
            // leaves the previous cache in place.
            if (!Utils.TryReadRaw(TechnicalTable + i * 40, row, 40))
                return null;
            table.Add(new((uint)row[0], row[1], [row[2], row[3], row[4], row[5], row[6]], (uint)row[9]));
        }
        return _technical = table;
    }
    /// <summary>Party rows follow their panels.</summary>
    internal static unsafe List<Unit> PartyInPanelOrder(nint package)
    {
        // Party members matched to panel rows come first, in row order, without duplicates; the
        // remaining members follow in list order.
        List<Unit> roster = Units(package, false);
        List<Unit> order = [];
        nint panels = TaskRegistry.WorkOf(TaskRegistry.FindNode("btlPartyPanel"));
        for (int row = 0; panels != 0 && row < 4; row++)
        {
            nint read = 0;
            if (Utils.TryReadRaw(panels + row * 0x310 + 0xA0, &read, 8))
            {
                nint dat = read;
                // FirstOrDefault returns a default Unit with Dat 0 when nothing matches, and the
                // pattern rejects it.
                if (roster.FirstOrDefault(u => u.Dat == dat) is { Dat: not 0 } found && !order.Contains(found))
                    order.Add(found);
            }
        }
        order.AddRange(roster.Where(a => !order.Any(o => o.Participate == a.Participate)));
        return order;
    }
    internal static unsafe (Unit Target, int Index, int Count)? EnemyPanel()
    {
        nint data = TaskRegistry.WorkOf(TaskRegistry.FindNode("BTL_ENEMY_ANALYZE"));
        nint dat = 0; ushort panels = 0; int index = 0, count = 0;
        // The panel count at +2 must be 1 to 8... the panel count at +2 must be 1 to 4 and the
        // entry count at +8 must be 1 to 8. The unsigned compare also rejects a negative index,
        // and the index picks a Dat pointer from the array at +16.
        if (data == 0 || !Utils.TryReadRaw(data + 2, &panels, 2) || panels is < 1 or > 4 ||
            !Utils.TryReadRaw(data + 4, &index, 4) || !Utils.TryReadRaw(data + 8, &count, 4) ||
            count is < 1 or > 8 || (uint)index >= (uint)count || !Utils.TryReadRaw(data + 16 + index * 8, &dat, 8) ||
            dat < 0x10000)
            return null;
        // The selected Dat is matched against each enemy, including dead ones.
        foreach (Unit u in Units(Package, true))
            if (u.Dat == dat)
                return (u, index, count);
        return null;
    }
    internal static unsafe (int Analysis, int Hazards, int Level, int Disaster, List<int> Resistances, List<int> Ailments)? EnemyRecord(int id)
    {
        if (id <= 0 || id >= 1024) return null;
        byte* r = stackalloc byte[68];
        if (!Utils.TryReadRaw(UnitTable + id * 68, r, 68)) return null;
        List<int> immune = new(), ailments = new();
        // Eight ushorts at byte 22 and four ushorts at 0x2A with a 4-byte stride; zero entries are
        // dropped.
        for (int i = 0; i < 8; i++)
        {
            ushort e = *(ushort*)(r + 22 + i * 2);
            if (e > 0) immune.Add(e);
        }
        for (int i = 0; i < 4; i++)
        {
            ushort s = *(ushort*)(r + 0x2A + i * 4);
            if (s > 0) ailments.Add(s);
        }
        return (r[4], *(ushort*)(r + 6), *(int*)(r + 8), *(int*)(r + 12), immune, ailments);
    }
    internal static unsafe uint? PanelHides()
    {
        nint win = TaskRegistry.WorkOf(TaskRegistry.FindNode("BTL_ENEMY_ANALYZE"));
        nint seq = 0, task = 0;
        uint flags = 0;
        // The flags are reached through win+0x60, then +0x48, then +0x18; they are tested with the
        // PanelHides bits.
        return win == 0 || !Utils.TryReadRaw(win + 0x60, &seq, 8) || seq < 0x10000
            || !Utils.TryReadRaw(seq + 0x48, &task, 8) || task < 0x10000
            || !Utils.TryReadRaw(task + 0x18, &flags, 4) ? null : flags;
    }
    internal static unsafe int? EnemyAffinity(Unit enemy, int element)
    {
        if (!enemy.IsEnemy || element is < 0 or > PhaseCommand)
            return null;
        ushort p = 0;
        if (!Utils.TryReadRaw(enemy.Dat + 32, &p, 2))
            return null;
        // Discovery bit is (id, or p for enemy id 464) × 11 + element. For example, id 5 and
        // element 2 give bit 57: word 1, bit 25. The affinity itself is bits 8 to 12 of the ushort
        // at row p × 20 + element.
        int bit = (enemy.Id == 464 ? p : enemy.Id) * PhaseGuard + element, bitset = 0;
        ushort affinities = 0;
        return Utils.TryReadRaw(Discovered + (bit >> 5) * 4, &bitset, 4) && (bitset >> (bit & 31) & 1) != 0 &&
            Utils.TryReadRaw(EnemyAffinities + (p * PhaseListToTarget + element) * 2, &affinities, 2)
            ? affinities >> 8 & 31 : null;
    }
    internal static bool IsChallenge => TaskRegistry.FindNode("FCL_CMB_CLG_BTL_SEL_RES_PROC") != 0;
    internal static unsafe (int Persona, List<int> Skills)? PersonaSlot(Unit member)
    {
        ushort slot = 0, persona = 0;
        // Slot ushort at Dat+64 must be below 12; each slot entry is 48 bytes from Dat+68, holding
        // the persona at +2 and eight skill ids at +12.
        if (member.IsEnemy || !Utils.TryReadRaw(member.Dat + 64, &slot, 2) || slot >= 12)
            return null;
        nint entry = member.Dat + 68 + slot * 48;
        if (!Utils.TryReadRaw(entry + 2, &persona, 2) || persona == 0)
            return null;
        List<int> skills = [];
        for (int i = 0; i < 8; i++)
        {
            ushort skill = 0;
            if (Utils.TryReadRaw(entry + 12 + i * 2, &skill, 2) && IsActiveSkill(skill))
                skills.Add(skill);
        }
        ushort accessory = 0; uint flags = 0; nint skillData = 0;
        // An accessory whose top four bits equal 2 adds skills from its 32-entry row, selected by
        // its low 12 bits. This applies only while participate+0xF8 lacks bit 0x4000000.
        if (Utils.TryReadRaw(member.Dat + 0x288, &accessory, 2) && accessory >> 12 == 2 &&
            Utils.TryReadRaw(member.Participate + 0xF8, &flags, 4) && (flags & 0x4000000) == 0 &&
            Utils.TryReadRaw(AccessoryTable, &skillData, 8) && skillData >= 0x10000)
            for (int i = 0; i < 3; i++)
            {
                ushort granted = 0;
                // Only the first valid id not already known is added, so at most one accessory
                // skill joins the list.
                if (Utils.TryReadRaw(skillData + 0x14 + ((accessory & 0xFFF) * 32 + i) * 2, &granted, 2) && granted is > 0 and <= 799 && !skills.Contains(granted))
                { skills.Add(granted); break; }
            }
        return (persona, skills);
    }
}
