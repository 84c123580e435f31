using ModHost;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Battle;

/// <summary>
/// The battle readers and the developer runners in the started mod, on a battle laid out
/// with the readers' own offsets: the "battle" task's work is the package (BattleState.PackageVtable at +0), its GUI
/// at +0x330, the party list at +0x110 and the enemies at +0x130; the battle node's mouse work hangs at +0x50.
/// </summary>
public unsafe class BattleTests : IDisposable
{
    private nint _node, _package, _gui;

    public BattleTests()
    {
        _ = ModStart.Loader;
        Thread.Sleep(300); // the readers see the last test's battle end (InBattle is reused for 100 ms)
        ModStart.Spoken();
    }

    public void Dispose() => Game.Reset();

    private static nint Block(long vtable = 0)
    {
        var p = Game.Alloc(0x2000);
        Game.Write(p, vtable);
        return p;
    }

    private void Battle(params nint[] party)
    {
        _package = Game.AddTask("battle", 0x400);
        _node = *(nint*)(Game.Image + 0x2530FB0);
        Game.Write(_package + 0x330, _gui = Block(0x14198B7C0));
        Game.Write(_package + 0x110, Chain(party));
        Game.Write(_package, 0x1419872A8L);
        Until(() => BattleState.InBattle);
    }

    private void Enemies(params nint[] enemies) => Game.Write(_package + 0x130, Chain(enemies));

    /// <summary>Participate (+0x30 unit, +8 flags) → unit (+0x10 vital, +0xB0 x) → vital: flags, kind at +4, id +8,
    /// HP +0xC, SP +0x10, ailments +0x14, acting +0x28.</summary>
    private static nint Unit(bool enemy, int id, float x = 0)
    {
        nint part = Block(), unit = Block(), vital = Block();
        Game.Write(unit + 0xB0, x);
        Game.Write(vital, enemy ? 0x8000 : 0x4000); // a combatant; a member still to act
        Game.Write(vital + 4, (short)(enemy ? 2 : 1));
        Game.Write(vital + 8, id);
        Game.Write(vital + 0xC, 100);
        Game.Write(vital + 0x10, 50);
        Game.Write(unit + 0x10, vital);
        Game.Write(part + 0x30, unit);
        return part;
    }

    private static nint UnitPtr(nint part) => *(nint*)(part + 0x30);
    private static nint Vital(nint part) => *(nint*)(UnitPtr(part) + 0x10);

    /// <summary>List nodes: the participate at +0x28, the next node at +0.</summary>
    private static nint Chain(nint[] parts)
    {
        nint head = 0;
        foreach (var p in parts.Reverse()) { var n = Block(); Game.Write(n + 0x28, p); Game.Write(n, head); head = n; }
        return head;
    }

    /// <summary>The command panel (gui+0x10): its actor at +0x28, its part at +0x58 with the phase at +0x848, the
    /// selection at +0x858 and the targets at +0x7E0 (count +0x7F0).</summary>
    private nint Command(nint actor, int phase, int selection = 0, params nint[] targets)
    {
        nint panel = Block(0x14198BA68), part = Block();
        Game.Write(part + 0x848, phase);
        Game.Write(part + 0x858, selection);
        Game.Write(part + 0x7F0, targets.Length);
        Game.Write(part + 0x7E0, Chain(targets));
        Game.Write(panel + 0x28, actor);
        Game.Write(panel + 0x58, part);
        Game.Write(_gui + 0x10, panel);
        return panel;
    }

    /// <summary>The battle node's mouse work: its mode at +0x70 and its list (count +32, cursor +92) at +64.</summary>
    private void Mouse(int mode, int count = 0, int cursor = 0)
    {
        nint work = Block(0x14198BED0), list = Block(0x14199D560);
        Game.Write(work + 0x70, mode);
        Game.Write(list + 32, count);
        Game.Write(list + 92, cursor);
        Game.Write(work + 64, list);
        Game.Write(_node + 0x50, work);
    }

    /// <summary>The GUI's display list (gui+0x28 → node; each node's element at +0x10, the next at +0x30).</summary>
    private void Display(params nint[] elements)
    {
        nint next = 0;
        foreach (var e in elements.Reverse()) { var n = Block(); Game.Write(n + 0x10, e); Game.Write(n + 0x30, next); next = n; }
        var head = Block();
        Game.Write(head, next);
        Game.Write(_gui + 0x28, head);
    }

    /// <summary>Enemy names (ItemText section 3).</summary>
    private static void EnemyNames() => Game.Names(3, "", "Pixie", "Slime");

    /// <summary>The game's key lists (KeyBindings): per action at input+0x1A0+0x118+action*0x40, kind 2 keys.</summary>
    private static void Keys(params (int Action, int Hid)[] keys)
    {
        nint input = Block();
        foreach (var (action, hid) in keys)
        {
            nint list = Block(2 << 16 | hid), slot = input + 0x1A0 + 0x118 + action * 0x40;
            Game.Write(slot, list);
            Game.Write(slot + 8, 1L);
        }
        Game.Write(Game.Image + 0x2959770, input);
    }

    private static void Until(Func<bool> done)
    {
        for (var i = 0; i < 250 && !done(); i++) Thread.Sleep(20);
        Assert.True(done());
    }

    private static void Said(string text, string? exactly = null)
    {
        var line = Game.Said(text);
        Assert.True(line != null, $"not said: {text}");
        if (exactly != null) Assert.Equal("[speech] " + exactly, line);
    }

    [Fact]
    public void TheTurnIsSaidWithItsTargetAndANewTargetWithItsPlaceOnScreen()
    {
        EnemyNames();
        nint skull = Unit(false, 2), pixie = Unit(true, 1, 5), slime = Unit(true, 2, -5);
        Battle(skull);
        Enemies(pixie, slime);
        var panel = Command(skull, BattleState.PhaseCommand, 0, pixie);
        Said("Skull's turn. Pixie.");
        // Slime stands left of Pixie: first on screen, though second in the enemy list.
        Game.Write(*(nint*)(panel + 0x58) + 0x7E0, Chain([slime]));
        Said("Slime, 1 of 2.");
    }

    [Fact]
    public void OneMoreIsSaidOnlyForTheSameMemberHoldingIt()
    {
        EnemyNames();
        nint skull = Unit(false, 2), panther = Unit(false, 4), pixie = Unit(true, 1);
        Battle(skull, panther);
        Enemies(pixie);
        Command(skull, BattleState.PhaseCommand, 0, pixie);
        Said("Skull's turn. Pixie.");
        try
        {
            Volatile.Write(ref BattleText.OneMoreUser, skull);
            Interlocked.Increment(ref BattleText.Actions);
            Said("Skull, 1 More. Pixie.");
            Command(panther, BattleState.PhaseCommand, 0, pixie);
            Said("Panther's turn. Pixie.");
        }
        finally { Volatile.Write(ref BattleText.OneMoreUser, 0); }
    }

    [Fact]
    public void AnAttackIsSaidWithItsUserThenWhatTheHitDid()
    {
        EnemyNames();
        nint skull = Unit(false, 2), pixie = Unit(true, 1);
        Battle(skull);
        Enemies(pixie);
        Thread.Sleep(300); // the feed takes its baseline while nothing happens
        nint banner = Block(0x14198BD28), damage = Block(0x14198BB58);
        Game.Write(banner + 0x28, 1); // a skill banner with no skill: the attack
        Game.Write(damage + 0x24, 40);
        Game.Write(damage + 0x78, UnitPtr(pixie));
        Game.Write(Vital(skull) + 0x28, 0x00800000); // acting: attack
        Game.Write(Vital(pixie) + 0xC, 60);
        Game.Write(Vital(pixie) + 0x14, BattleState.DownBit);
        Display(banner, damage);
        Said("Skull attacks.");
        Said("Pixie took", "Pixie took 40 damage. Knocked down.");
    }

    [Fact]
    public void PanelKeysBrowseTheAimedTargetInBattle()
    {
        EnemyNames();
        nint skull = Unit(false, 2), pixie = Unit(true, 1);
        Game.Write(Vital(pixie) + 0x14, 1); // burning
        Battle(skull);
        Enemies(pixie);
        Command(skull, BattleState.PhaseCommand, 0, pixie);
        Said("Skull's turn. Pixie, burning.");
        // Up on the top row says it again, once the panel has taken the target.
        for (var i = 0; i < 20 && Game.Said("Pixie.", 200) == null; i++) Keyboard.Press("I");
        Keyboard.Press("K");
        Said("Burning", "Burning.");
        Keyboard.Press("L");
        Said("burning", "burning");
    }

    [Fact]
    public void TheItemListSaysTheRowWithItsCountAndPlace()
    {
        Game.Names(8, "", "Medicine");
        Game.Write(Game.Image + 0x02854184 + 1, (byte)3); // three of item 0x3001 owned
        nint skull = Unit(false, 2), items = Block();
        Battle(skull);
        Game.Write(items + 0x4D0, (ushort)0x3001);
        Game.Write(items + 0x4D2, (ushort)0x3002);
        Mouse(0, 2, 0);
        Game.Write(Command(skull, BattleState.PhaseItemList, 6) + 0x20, items);
        Said("Items.", "Items. Medicine ×3, 1 of 2.");
    }

    [Fact]
    public void TheSkillListSaysThePersonasSkillWithItsCostAndPlace()
    {
        Game.Names(1, "", "Agi");
        nint record = Game.Image + 0x2310C04 + 48; // skill 1: usable (bit 2), 6 SP
        Game.Write(record, (byte)2);
        Game.Write(record + 2, (byte)2);
        Game.Write(record + 4, (ushort)6);
        nint skull = Unit(false, 2);
        Game.Write(Vital(skull) + 68 + 2, (ushort)5); // Persona slot 0: Persona 5 with skill 1
        Game.Write(Vital(skull) + 68 + 12, (ushort)1);
        Battle(skull);
        Mouse(BattleState.SkillMenu, 1, 0);
        Command(skull, BattleState.PhaseSkillList);
        Said("Skills.", "Skills. Agi, 6 SP, 1 of 1.");
    }

    [Fact]
    public void F2SaysTheBattleKeysFromTheGamesBindings()
    {
        Keys((66, 29), (0, 40), (1, 41)); // Attack: Z; Confirm: Enter; Cancel: Escape
        Battle(Unit(false, 2));
        Keyboard.Press("F2");
        Said("Battle keys.", "Battle keys. Attack, Z. Persona, Skill. Gun, Aim Gun. Item, Items. Guard, Guard. Rush, Rush. "
            + "Choose a target with Select Target Left and Select Target Right; Enter confirms, Escape goes back.");
    }

    [Fact]
    public void GoalsAreAnnouncedWhenNewAndSaidWithTheTimeLeftOnThePeriodKey()
    {
        Battle(Unit(false, 2));
        nint timer = Game.AddTask("timer(FLD)", 0x100), ftd = Game.Alloc(0x100);
        Game.Write(timer + 8, 90f);
        Game.Write(timer + 4, 2); // counting down
        Game.Write(ftd + 14, (ushort)2);
        Game.Write(ftd + 16 + 4, 16u);
        Game.Bytes(ftd + 32, "Defeat the boss"u8);
        nint banner = Game.AddTask("draw mission list(FLD)", 0x1000, Game.Image + 0x0128E9A0);
        Game.Write(banner + 8, 1); // battle mode
        Game.Write(banner + 0x58, ftd);
        Game.Write(banner + 0x1C8 + 4, 1);
        Game.Write(banner + 0x1C8, 1); // goal slot 0 shown, text 1
        Said("New goal", "New goal: Defeat the boss.");
        Keyboard.Press(".");
        Said("Goals:", "Goals: Defeat the boss. 1 minute 30 seconds left.");
        // After more than a second on screen, one read that misses the goal does not make it new.
        Thread.Sleep(1200);
        Game.Write(banner + 0x1C8, 0);
        Thread.Sleep(150);
        Game.Write(banner + 0x1C8, 1);
        Assert.Null(Game.Said("New goal", 600));
    }

    [Fact]
    public void AHoldUpNamesTheHeldFoeThenTheAllOutAndItsFinish()
    {
        EnemyNames();
        nint pixie = Unit(true, 1), job = Block(), actor = Block();
        Battle(Unit(false, 2));
        Enemies(pixie);
        Game.Write(actor + 0x60, pixie);
        Game.Write(job + 0x10, actor);
        Game.Write(job + 0x88, 0x140B50E40L); // the buttons wait for a choice
        Game.Write(Game.AddTask("enemytalk", 0x100) + 0x20, job);
        Said("Hold Up!", "Hold Up! Pixie, Timid.");
        Game.Write(job + 0xA0, 1); // the All-Out
        Said("All-Out Attack");
        Game.Write(Vital(pixie) + 0xC, 0);
        Game.Write(UnitPtr(pixie) + 0xA0, 1); // the finish pose
        Said("All-Out finish.");
    }

    [Fact]
    public void TheOrderStepSaysEachTeammatesTactic()
    {
        nint joker = Unit(false, 1), skull = Unit(false, 2);
        Game.Write(Vital(skull) + 658, (byte)1);
        Battle(joker, skull);
        Command(joker, BattleState.PhaseOrder);
        Said("Order.", "Order. Skull, Full Assault.");
    }

    [Fact]
    public void TheCooperateDialogSaysItsKeysThenTheMemberUnderTheCursor()
    {
        Keys((0, 40), (1, 41));
        nint skull = Unit(false, 2), dialog = Block(0x14198BA88), row = Block();
        Game.Write(row + 40, skull);
        Game.Write(dialog + 56, row);
        Battle(skull);
        Mouse(2);
        Display(dialog);
        Said("Enter: yes. Escape: no.");
        Mouse(3, 1, 0);
        Said("Skull, HP 100, SP 50, 1 of 1.");
    }

    [Fact]
    public void AChallengeResultSaysTheScoreAndANewHighScoreOnce()
    {
        Battle(Unit(false, 2));
        Game.AddTask("FCL_CMB_CLG_BTL_SEL_RES_PROC", 0x100);
        Game.Write(Game.Image + 0x2855D18, 5); // challenge 5, high score 500
        Game.Write(Game.Image + 0x2869AF4 + 5 * 8, 500u);
        Game.Write(_package + 0x60, Block(0x141987790)); // fighting
        Until(() => BattleText.ChallengeBegan != null);
        Game.Write(Game.Image + 0x2855D20, 800u);
        Game.Write(_package + 0x60, Block(0x141987540)); // ended
        Said("result.", "Challenge level 0 result. Score 800. New high score, was 500.");
        Assert.Null(Game.Said("result.", 2000));
    }

    [Fact]
    public void OSaysThePartyWithTheirRounds()
    {
        nint skull = Unit(false, 2);
        Game.Write(Vital(skull) + 0x294, (ushort)12);
        Battle(skull);
        Keyboard.Press("O");
        Said("Skull", "Skull, HP 100, SP 50, 12 ammo.");
    }

    [Fact]
    public void F8PlaysTheTestSceneAndF9RunsTheBattleTestThroughTheFlow()
    {
        var modDir = Utils.ModDir;
        Utils.ModDir = Directory.CreateTempSubdirectory("battletest").FullName;
        File.WriteAllText(Path.Combine(Utils.ModDir, "event_test.txt"), "115 70\n");
        File.WriteAllText(Path.Combine(Utils.ModDir, "battle_test.txt"), "# one battle\nbattle 0x5\n");
        ModSettings.SetBool("event_test", true);
        BlankFlow.Ready = true;
        try
        {
            Keyboard.Press("F8");
            Said("Scene 115 70.");
            Until(() => BlankFlow.Calls.Contains("CALL_EVENT(115, 70)"));
            Battle(Unit(false, 2));
            Keyboard.Press("F9");
            Said("Test: battle 0x5.");
            Until(() => BlankFlow.Calls.Contains("CALL_BATTLE(5)"));
            BlankFlow.Ready = false;
            Keyboard.Press("F9");
            Said("Game scripts are not ready yet.");
        }
        finally
        {
            BlankFlow.Ready = false;
            ModSettings.SetBool("event_test", false);
            Directory.Delete(Utils.ModDir, true);
            Utils.ModDir = modDir;
        }
    }
}
