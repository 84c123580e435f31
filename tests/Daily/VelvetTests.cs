/*
 * Each test lays out game memory by hand: name tables, records at fixed image offsets and a task's
 * work area. It then checks the line a Velvet Room or Persona reader speaks, changes one field and
 * checks the reread line.
 */
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Daily;

/// <summary>The Velvet Room and the Personas: the Compendium among the fusion screens, the
/// Challenge Battle selection, level-ups and the full stock, laid out with each reader's own task,
/// offsets and states.</summary>
public class VelvetTests
{
    /// <summary>Personas 1 Jack (Magician) and 2 Pixie (Lovers): names in section 4, arcana
    /// names in section 0, each persona's arcana byte at +2 of its 14-byte base record.</summary>
    private static void Personas()
    {
        Game.Names(4, "", "Jack", "Pixie");
        Game.Names(0, "Fool", "Magician", "Lovers");
        // Record n begins at n × 14, so Jack's arcana byte is at 14 + 2 and Pixie's is at 28 + 2.
        Game.Write(Game.Image + 0x2361AB0 + 14 + 2, (byte)1);
        Game.Write(Game.Image + 0x2361AB0 + 28 + 2, (byte)2);
    }

    [Fact]
    public void TheCompendiumReadsItsRowsAndAnnouncesAChangedToggleOnce() => Game.Screen(() =>
    {
        Personas();
        Game.AddTask("fclCmbRoot");
        var w = Game.AddTask("fclCmbCpd", fill: w =>
        {
            // Rows are 56 bytes apart from w + 56, with the persona id at +2 and the level at +4.
            // Row 1 also holds its 3,400 yen at +48.
            Game.Write(w + 56 + 2, (ushort)1);
            Game.Write(w + 56 + 4, (ushort)3);
            Game.Write(w + 56 + 52, (ushort)1);
            Game.Write(w + 112 + 2, (ushort)2);
            Game.Write(w + 112 + 4, (ushort)12);
            Game.Write(w + 112 + 48, 3400u);
            Game.Write(w + 26048, (short)1);
            Game.Write(w + 44, (short)4);
        }, workSize: 0x7000);
        Lay.MouseList("fclCmbCpd", 56, 2, 1);
        var line = Game.Said("Pixie, Lovers, level 12, 3,400 yen. 2 of 2. You have 0 yen.");
        Assert.Contains("[speech] Compendium. By Level, All Personas.", line);
        // The short at 26054 turns the view to Registered Only, and the line then repeats the row
        // under the cursor after it.
        Game.Write(w + 26054, (short)1);
        Assert.NotNull(Game.Said("[speech] Registered Only. Pixie, Lovers, level 12"));
        Thread.Sleep(100);
        Lay.MouseList("fclCmbCpd", 56, 2, 0);
        // Row 0 has 1 at +52 and is read without its persona's name, as not registered.
        Assert.NotNull(Game.Said("[speech] Magician, level 3, not registered. 1 of 2."));
    });

    [Fact]
    public void ChallengeBattleReadsTheModeItsLevelsAndAnInfoPage() => Game.Screen(() =>
    {
        // Chain's tier table: 22-byte entries, the battle id at +2; records of 164 bytes
        // with the level at +0x78; high scores 8 bytes a battle.
        nint tiers = Game.Alloc(44), records = Game.Alloc(9 * 164);
        Game.Write(tiers + 2, (short)7);
        Game.Write(tiers + 24, (short)8);
        // Records are 164 bytes each, so battle 7's record gives level 30 and battle 8's gives
        // level 40. High scores are 8 bytes a battle, so the 12345 sits in battle 7's slot.
        Game.Write(records + 7 * 164 + 0x78, 30);
        Game.Write(records + 8 * 164 + 0x78, 40);
        Game.Write(Game.Image + 0x28DF2A0, records);
        Game.Write(Game.Image + 0x2869AF4 + 7 * 8, 12345u);
        var w = Game.AddTask("FCL_CMB_CLG_BTL_SEL_PROC", fill: w =>
        {
            // The work holds the pointer to the tier table and its count of 2, which gives the "of
            // 2".
            Game.Write(w + 624 + 24, tiers);
            Game.Write(w + 632 + 24, 2);
            Game.Write(w + 8, (short)1);
            Game.Write(w + 2, (ushort)10);
        });
        Assert.NotNull(Game.Said("Challenge Battle. Take your pick, Inmate! Chain, 2 of 7. For level 30, 1 of 2. High score 12,345."));
        // The short at +10 picks the tier: 1 moves to the second entry, battle 8, level 40.
        Game.Write(w + 10, (short)1);
        Assert.NotNull(Game.Said("[speech] For level 40, 2 of 2."));
        Game.Write(w + 12, (short)2);
        // The ushort at +2 going from 10 to 16, with 2 at +12, brings up the confirmation page.
        Game.Write(w + 2, (ushort)16);
        Assert.NotNull(Game.Said("[speech] Round. You wish to confirm your opponents? Chain level 40."));
    });

    [Fact]
    public void ALevelUpNamesThePersonaItsRisesAndTheExpToTheNext() => Game.Screen(() =>
    {
        Personas();
        Game.AddTask("shdPersonaStatusDraw", fill: s =>
        {
            Game.Write(s + 64, (ushort)1);
            Game.Write(s + 66, (ushort)2);
            Game.Write(s + 71, (byte)13);
            // These are five stat bytes and their rises. Only stats with a nonzero rise are read:
            // the second as Magic 9 up 2 and the fourth as Agility 6 up 1.
            Game.Bytes(s + 74, [5, 9, 4, 6, 3]);
            Game.Bytes(s + 0x63, [0, 2, 0, 1, 0]);
            Game.Write(s + 172, 1234u);
            Game.Write(s, 2u);
        });
        Game.AddTask("shdPersonaLvUpSeq");
        Assert.NotNull(Game.Said("[speech] Pixie, level 13. Magic 9, up 2. Agility 6, up 1. Next level in 1,234 EXP."));
    });

    [Fact]
    public void AFullStockListsTheNewPersonaAndTheOneEquipped() => Game.Screen(() =>
    {
        Personas();
        // This is the equipped persona's record: id 1 (Jack) at +2 and level 5 at +4. The new
        // persona, Pixie at level 13, is laid out at w + 972.
        Game.Write(Game.Image + 0x2851D74 + 2, (ushort)1);
        Game.Write(Game.Image + 0x2851D74 + 4, (ushort)5);
        var w = Game.AddTask("BTL_PERSONA_STOCK_FULL", fill: w =>
        {
            Game.Write(w + 12, ushort.MaxValue);
            Game.Write(w + 972 + 2, (ushort)2);
            Game.Write(w + 972 + 4, (ushort)13);
        });
        Lay.MouseList("BTL_PERSONA_STOCK_FULL", 32, 3, 0);
        Game.Write(w + 2, (short)10);
        Assert.NotNull(Game.Said("Persona stock is full. Pixie, Lovers, level 13, new, 1 of 3."));
        // The ushort at +8 moves the cursor to row 1, the equipped Jack, read as 2 of 3.
        Game.Write(w + 8, (ushort)1);
        Assert.NotNull(Game.Said("[speech] Jack, Magician, level 5, equipped, 2 of 3."));
    });
}
