namespace p5r.accessibility.Components;

/// <summary>
/// The vintage shop that CALL_VINTAGE_SHOP opens (BattleTest's "vintageshop"). Nothing in src
/// locates its task, its shop data address or its texts, so this has no reader yet; if it runs on
/// fcl_shop_base, ShopMenu logs its data address as an unknown shop.
/// </summary>
internal sealed class VintageShop
{
    internal VintageShop() { }
}
