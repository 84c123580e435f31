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
    /// <summary>A way out with no colour: the way-out cue.</summary>
    Door,
    /// <summary>A way out with a colour: the way-out cue a step down, as a locked door's tone.</summary>
    Sealed,
}
