/*
 * Each test registers a game task by name, fills its work area with the fields a reader looks at,
 * and waits for the line that reader speaks. A later write to the same work is then checked
 * against the reread line. The Mementos test also calls the CityPerson detour through reflection
 * and checks the static _capSeen array.
 */
using System.Reflection;
using p5r.accessibility.Components;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Daily;

/// <summary>The Mementos travel overview with the CityPerson hook, the confidant rank-up card and
/// the camp's confidant list, laid out with each reader's own task, offsets and steps.</summary>
public class TravelTests
{
    [Fact]
    public void TheMementosOverviewSaysTheFocusedFloorAndTheCityPersonDetourPassesTheGamesAnswerOn() => Game.Screen(() =>
    {
        var w = Game.AddTask("fld_panel_mementos_map", fill: w =>
        {
            Game.Write(w, (short)1);
            Game.Write(w + 8, 4u);
            Game.Write(w + 48, 2);
            Game.Write(w + 40, 3);
        }, function: Game.Image + 0x1267710);
        Assert.NotNull(Game.Said("[speech] Mementos Entrance. You are here. Mementos hangs on chains"));
        // With the short at w back to 0 the reader speaks again, and the expected line is only the
        // floor's name.
        Game.Write(w, (short)0);
        Assert.NotNull(Game.Said("[speech] Mementos Entrance."));

        // The game asks who waits at station 3, slot 0; the hook stand-in's game answers 0.
        var type = typeof(FieldMap).GetNestedType("CityPerson", BindingFlags.NonPublic)!;
        // Detour is generic over the delegate type, so it is closed over the private CityPerson
        // type and called with the hook address to get a callable delegate.
        var detour = (Delegate)typeof(ModHost.Hooks).GetMethod("Detour")!.MakeGenericMethod(type)
            .Invoke(null, [(long)(Game.Image + 0x123FDD0)])!;
        Assert.Equal(0, detour.DynamicInvoke(3, 0));
        Assert.Equal(0, detour.DynamicInvoke(99, 0));
        var seen = (int[])typeof(FieldMap).GetField("_capSeen", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // After the calls above, bit 0 of entry 3 is expected to be set.
        Assert.Equal(1, seen[3] & 1);
    });

    [Fact]
    public void ARankUpCardNamesTheConfidantArcanaRankAndAbilityAndThePoemIsRead() => Game.Screen(() =>
    {
        // The name table's entries are 64 bytes apart, and Morgana is entry 2, which lines up with
        // the 2 written at the card's start.
        Game.Ftd(Game.Image + 0x28C4410, 64, "", "", "Morgana");
        Game.Ftd(Game.Image + 0x28C4468, 64, "Baton Pass");
        Game.AddTask("cmmEvent", fill: c =>
        {
            Game.Write(c, 2);
            Game.Write(c + 12, 1);
            Game.Write(c + 0x14, 3);
            Game.Write(c + 0xa4, 1);
            Game.Write(c + 0x7c, -1);
            Game.Write(c + 0xc0, 10);
            Game.Write(c + 0xbc, 5);
        }, function: Game.Image + 0xD28AB0);
        Assert.NotNull(Game.Said("Rank up. Confidant: Morgana. Arcana: Magician. Rank 3. New ability: Baton Pass."));
        Game.AddTask("cmmEventPoem", fill: p =>
        {
            Game.Write(p + 780, 2);
            Game.Write(p + 792, 2);
            Game.Write(p + 788, 5);
        }, function: Game.Image + 0xD26490);
        Assert.NotNull(Game.Said("[speech] With the birth of the Magician Persona, I have obtained the winds of blessing"));
    });

    [Fact]
    public void TheCampConfidantListReadsArcanaNameAndRank() => Game.Screen(() =>
    {
        Game.Names(0, "Fool", "Magician", "Priestess");
        Game.Ftd(Game.Image + 0x28C4410, 64, "", "", "Morgana", "Makoto");
        const int Block = 0x4FA48;
        var w = Game.AddTask("CAMP_MAIN", fill: w =>
        {
            Game.Write(w + Block + 0x960, (short)2);
            // Each row is 24 bytes. In the expected lines byte 1 picks the arcana, byte 2 the name
            // and byte 4 the rank, so this row reads Magician, Morgana, rank 2 and the next reads
            // Priestess, Makoto, rank 4.
            Game.Bytes(w + Block + 0x708, [0, 1, 2, 0, 2, 0]);
            Game.Bytes(w + Block + 0x708 + 24, [0, 2, 3, 0, 4, 0]);
            // The short at Block + 0x280 is the cursor: 1 selects the second row, the Makoto line
            // heard first.
            Game.Write(w + Block + 0x280, (short)1);
            Game.Write(w + 4, 4);
            Game.Write(w + 10, (short)5);
            Game.Write(w, 6);
        }, workSize: 0x51000);
        Assert.NotNull(Game.Said("Confidant. Whose details do you want to view? Priestess, Makoto, rank 4, 2 of 2"));
        Game.Write(w + Block + 0x280, (short)0);
        Assert.NotNull(Game.Said("[speech] Magician, Morgana, rank 2, 1 of 2"));
    });
}
