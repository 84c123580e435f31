namespace p5r.accessibility.Components.Navigation;

internal enum SpotKind
{
    Shadow,
    TreasureDemon,
    Loot,
    Npc,
    Action,
    Stamp,
    StairsUp,
    StairsDown,
    WayOut,
    WayNew,
    /// <summary>
    /// Pinned at 11, so 10 is unused and LaserWall is 12.
    /// </summary>
    Laser = 11,
    LaserWall,
}
