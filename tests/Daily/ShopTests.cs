/*
 * Each test starts a shop task through Game.AddTask, fills its work area and any item, money or
 * recipe tables it reads, then waits with Game.Said for the spoken line. Later writes move a
 * cursor, change a count or change the state, and each expects the next line. PublicShop lays the
 * public shop list used by two tests, and Lay.Consumables supplies the item prices and owned
 * counts.
 */
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Daily;

/// <summary>The shops: Iwai's and Takemi's (ShopMenu), the public shops, Jose's shop and stamps,
/// and tool crafting, laid out with each reader's own task, offsets and states.</summary>
public class ShopTests
{
    /// <summary>
    /// Written at +2408 of the shop task in both of Iwai's tests.
    /// </summary>
    private const long AirsoftData = 0x142416538;
    /// <summary>
    /// An image offset for the money held: the 12345 written there is expected back as "12,345
    /// yen".
    /// </summary>
    private const int Money = 0x028551FC;

    [Fact]
    public void TheAirsoftShopNamesItselfAndReadsItsCommands() => Game.Screen(() =>
    {
        Game.Write(Game.Image + Money, 12345u);
        var w = Game.AddTask("fcl_shop_base", fill: w =>
        {
            Game.Write(w + 2408, AirsoftData);
            Game.Write(w + 0x1DA, (ushort)3);
            Game.Write(w + 0x1BA, (short)1);
            Game.Write(w + 0x1BC, (short)11);
            Game.Write(w + 4, (short)13);
        });
        Assert.NotNull(Game.Said("Airsoft Shop Untouchable, Munehisa Iwai. Whaddya want? Buy Melee Weapon, 1 of 3. 12,345 yen."));
        // Moving +0x1DC to 2 is expected to give the third of the three commands, "Sell, 3 of 3".
        Game.Write(w + 0x1DC, 2);
        Assert.NotNull(Game.Said("[speech] Sell, 3 of 3"));

        // A custom job row of kind 2, for gun 0x8012, takes the fitted part off.
        nint rows = Game.Alloc(36);
        Game.Write(rows + 4, (ushort)0x8012);
        Game.Write(rows + 6, (byte)2);
        Game.Write(w + 0x88, rows);
        Game.Write(w + 0x90, 1);
        Game.Write(w + 4, (short)22);
        Assert.NotNull(Game.Said("What job it'll be? Remove Custom Part, 1 of 1"));
    });

    [Fact]
    public void QuantityLinesMultiplyThePriceAndPublicPricesTakeTheRateAndRoundUpToTen() => Game.Screen(() =>
    {
        // Iwai's goods rows: 36 bytes, the price, the item and the most you may take.
        nint rows = Game.Alloc(72);
        // The second row, at +36, holds a price of 1200, item 0x3001 and a limit of 9; +0x4C = 1
        // selects that row.
        Game.Write(rows + 36, 1200u);
        Game.Write(rows + 40, (ushort)0x3001);
        Game.Write(rows + 42, (byte)9);
        var w = Game.AddTask("fcl_shop_base", fill: w =>
        {
            Game.Write(w + 2408, AirsoftData);
            Game.Write(w + 0x88, rows);
            Game.Write(w + 0x90, 2);
            Game.Write(w + 0x4C, (short)1);
            Game.Write(w + 0x204, (short)3);
            Game.Write(w + 4, (short)18);
        });
        // 3 × 1,200 = 3,600 yen; raising the count to 4 gives 4,800.
        Assert.NotNull(Game.Said("How many? 3, total 3,600 yen. Up to 9."));
        Game.Write(w + 0x204, (short)4);
        Assert.NotNull(Game.Said("[speech] 4, total 4,800 yen"));
        // State 32 turns the line to selling: 2 × 1,200 = 2,400 yen received.
        Game.Write(w + 0x22C, (short)2);
        Game.Write(w + 4, (short)32);
        Assert.NotNull(Game.Said("How many? 2, you get 2,400 yen. You have 9."));

        // A public shop sells at 75% of 1,234 yen, the fraction dropped, in packs of 3:
        // 925 x 3 = 2,775, rounded up to 2,780; two packs are 5,550.
        Game.Names(8, "Herb", "Medicine");
        Lay.Consumables((0, 0), (1234, 2));
        var p = PublicShop(rate: 75, pack: 3, money: 10000);
        Assert.NotNull(Game.Said("Medicine ×3, 2,780 yen, have 2, 2 of 2."));
        Game.Write(p + 28, (short)2);
        Game.Write(p + 12, 1);
        Assert.NotNull(Game.Said("How many? 2, total 5,550 yen. Up to 5."));
    });

    [Fact]
    public void APublicShopReadsItsRowThenTheConfirmationAndWhatWasBought() => Game.Screen(() =>
    {
        Game.Names(8, "Herb", "Medicine");
        Lay.Consumables((0, 0), (1000, 2));
        var p = PublicShop(rate: 100, pack: 1, money: 10000);
        Assert.NotNull(Game.Said("Shop. Medicine, 1,000 yen, have 2, 2 of 2. 10,000 yen."));
        // Two of Medicine at 1,000 yen gives the total of 2,000 yen in the confirmation.
        Game.Write(p + 28, (short)2);
        Game.Write(p + 32, (byte)1);
        Game.Write(p + 12, 4);
        Assert.NotNull(Game.Said("2 Medicine, total 2,000 yen. Buy"));
        // The owned count rises to 4 and the money to 8,000 before state 0, which is expected to
        // report the purchase with both.
        Game.Write(Game.Image + 0x02854184 + 1, (byte)4);
        Game.Write(p + 5256, 8000);
        Game.Write(p + 12, 0);
        Assert.NotNull(Game.Said("Bought 2 Medicine. Have 4. 8,000 yen."));
    });

    /// <summary>FCL_PUBLIC_SHOP_LIST on its list, the cursor on the second row, which holds stock
    /// entry 4: item 0x3001, in stock.</summary>
    private static nint PublicShop(int rate, byte pack, int money)
    {
        // The in-stock byte for stock entry 4.
        Game.Write(Game.Image + 0x28658D6 + 4, (byte)1);
        return Game.AddTask("FCL_PUBLIC_SHOP_LIST", fill: w =>
        {
            Game.Write(w + 196, (short)2);
            Game.Write(w + 19, (byte)1);
            Game.Write(w + 138, (short)4);
            // Stock entries are 40 bytes from +1404. Entry 4 holds the item at +2, the pack size
            // at +4 and the rate at +32.
            Game.Write(w + 1404 + 4 * 40 + 2, (ushort)0x3001);
            Game.Write(w + 1404 + 4 * 40 + 4, pack);
            Game.Write(w + 1404 + 4 * 40 + 32, rate);
            Game.Write(w + 6152 + 2, (short)5);
            Game.Write(w + 5256, money);
            Game.Write(w + 200, (byte)3);
            Game.Write(w + 8, 3);
        });
    }

    [Fact]
    public void JoseNamesHisShopAndAStampFoundIsCounted() => Game.Screen(() =>
    {
        // The 3 stored here is expected as "3 flowers".
        Game.Write(Game.Image + 0x2869768, 3);
        Game.AddTask("FCL_MS_PROC", fill: w => Game.Write(w + 4, 7), function: Game.Image + 0xF0FED0);
        Assert.NotNull(Game.Said("Jose. Items, trade items, 1 of 2. You have 3 flowers and 0 stamp points."));
        Game.AddTask("FLD_PANEL_STAMP", fill: w =>
        {
            Game.Write(w + 20, (short)1);
            Game.Write(w + 22, (short)2);
            Game.Write(w + 4, (short)5);
        }, function: Game.Image + 0x12BF1E0);
        Assert.NotNull(Game.Said("Point found. 2 stamps. You have 0 stamp points."));
    });

    [Fact]
    public void CraftingReadsTheToolItsMaterialsAndTheCraftsLeft() => Game.Screen(() =>
    {
        Game.Names(8, "Herb", "Lockpick");
        Lay.Consumables((0, 1), (0, 2));
        // Five crafts are left. Crafting 2 below leaves 5 − 2 = 3 and uses 2 × 3 = 6 herbs.
        Game.Write(Game.Image + 0x28559C4, 5);
        // Recipe entries are 20 bytes: the tool, then pairs of material and count from +8.
        nint recipes = Game.Alloc(20);
        // The Lockpick (0x3001) needs 3 Herbs (0x3000); the 1 Herb and 2 Lockpicks owned come from
        // Consumables.
        Game.Write(recipes, (ushort)0x3001);
        Game.Write(recipes + 8, (ushort)0x3000);
        Game.Write(recipes + 10, (ushort)3);
        var w = Game.AddTask("tool window(FLD)", fill: w =>
        {
            Game.Write(w + 0x50, recipes);
            Game.Write(w + 0x1D0, (ushort)2);
            Game.Write(w + 0xE0, 0x00013001u);
            Game.Write(w + 4, 1);
            Game.Write(w, 4);
        }, function: Game.Image + 0x012D8510);
        Assert.NotNull(Game.Said("Tools. Left 5. Palace, 2 tools. Lockpick, have 2. Needs Herb 3, have 1. 1 of 2."));
        // Setting the count to 2 of 4 is expected to show the crafts left after it and the herbs
        // it uses.
        Game.Write(w + 0xb4, 2);
        Game.Write(w + 0xc0, 4);
        Game.Write(w + 0xb1, (byte)1);
        Assert.NotNull(Game.Said("Craft 2 of 4. Left 3. Uses Herb 6."));
    });
}
