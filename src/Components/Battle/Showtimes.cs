namespace p5r.accessibility.Components.Battle;

/// <summary>
/// The showtime pairs, and the unlock flags that gate them.
/// </summary>
internal static class Showtimes
{
    /// <summary>
    /// A and B are member numbers, and Names lists A first.
    /// </summary>
    internal sealed record Pair(int Skill, int A, int B, int Flag, string Names);

    /// <summary>
    /// Each pair's skill, its two members, its unlock flag and the names as spoken.
    /// </summary>
    private static readonly Pair[] Pairs =
    [
        new(781,  3,  4, 11525, "Mona and Panther"),
        new(782,  3,  7, 11526, "Mona and Noir"),
        new(783,  5,  4, 11527, "Fox and Panther"),
        new(784,  2,  5, 11528, "Skull and Fox"),
        new(785,  2,  6, 11529, "Skull and Queen"),
        new(786,  1,  9, 11530, "Joker and Crow"),
        new(787,  6,  7, 11531, "Queen and Noir"),
        new(789,  1, 10, 11542, "Joker and Violet"),
    ];

    /// <summary>The pair's unlock flag. Throws on an unknown skill.</summary>
    internal static int UnlockFlag(int skill) => Pairs.First(p => p.Skill == skill).Flag;

    /// <summary>Every pair this member is party to.</summary>
    internal static IEnumerable<Pair> Of(int member) => Pairs.Where(p => p.A == member || p.B == member);

    /// <summary>The pair's unlock flag, counted from 11264, as the game's flag id.</summary>
    internal static uint UnlockBit(int skill) => 0x30000000u | (uint)(UnlockFlag(skill) - 11264);

    /// <summary>
    /// The one pair that holds the member it was offered to and a partner in the line-up,
    /// and has come unlocked. Null when none or more than one fits.
    /// </summary>
    internal static Pair? Identify(int offeredTo, IReadOnlyCollection<int> lineUp,
        Func<int, bool> unlocked)
    {
        // A pair fits only when offeredTo is one of its members, the other member is in the
        // line-up, and the pair is unlocked.
        var lit = Pairs.Where(p => ((p.A == offeredTo && lineUp.Contains(p.B))
            || (p.B == offeredTo && lineUp.Contains(p.A))) && unlocked(p.Skill)).ToList();
        // Ambiguity gives null. For example, Mona (3) fits two pairs when Panther (4) and Noir (7)
        // are both present and both pairs are unlocked.
        if (lit.Count != 1) { return null; }
        var showtime = lit[0];
        // The member it was offered to is named first.
        return showtime.A != offeredTo
            ? showtime with { Names = string.Join(" and ", showtime.Names.Split(" and ").Reverse()) }
            : showtime;
    }

    /// <summary>The sentence spoken when a showtime unlocks, with its scene unless describe is false.</summary>
    internal static string Line(Pair pair, bool describe = true)
        => describe && Descriptions.TryGetValue(pair.Skill, out var d)
            ? $"Showtime: {pair.Names}. {d}"
            : $"Showtime: {pair.Names}.";

    /// <summary>
    /// What each showtime's scene shows.
    /// </summary>
    private static readonly Dictionary<int, string> Descriptions = new()
    {
        [781] = "A paw-shaped wipe opens on a storybook field of flowers. Mona offers Panther a bouquet of red roses with a wink; she reaches into it and draws a submachine gun. Back to back they spin up through the petals, Panther firing down as Mona dives in like a cannonball, and the field erupts in an explosion.",
        [782] = "A purple paw-shaped wipe, then a spotlight finds Mona and Noir on a dark stage. On a rooftop under a golden sunset sky Noir readies her gun as Mona leaps into a puff of smoke and becomes the Mona bus; she rides it down a city street at dusk, then stands in the road and fires her grenade launcher into a huge explosion. Mona ends up flattened on the asphalt, and Noir kneels to scoop him up.",
        [783] = "A wipe opens on a kabuki stage: gold folding screens painted with pine trees, paper lanterns, tatami mats. Panther dances with a red paper parasol while Fox kneels behind her; she cracks her whip and the tatami fly up around the enemy. In the dark, Fox draws his katana and cuts once. Cherry petals fall, Panther poses under her parasol as Fox sheathes his blade, and flowers burst around the enemy.",
        [784] = "A wipe to a late-night beef bowl shop, its neon sign reading Fox's Beef Bowl. Skull slumps at the counter; Fox, behind it, ladles sauce over a bowl and piles it high with red pickled ginger. Skull digs in and winces. The enemy drifts past the window: Skull grabs a shotgun, Fox an assault rifle, and they shoot up the neon street. Skull pulls the pin on a grenade and throws it into a huge explosion. Afterward Fox heaps more ginger onto Skull's bowl, and Skull keeps eating.",
        [785] = "A wipe to a desert at sunset: cacti and a wanted poster against a huge setting sun. Skull and Queen stand back to back; Queen races in and Skull leaps high to slam his mace down in a burst of dust. Queen bursts into flames and charges through in a streak of fire. Afterward Skull offers her a can of grape soda, and ends up doubled over beside her.",
        [786] = "A wipe to a rainy night rooftop in a black-and-white city, under billboards reading Justice, Murder of Crows, Prodigal Sons and Two Sides Same Coin. Down on the roof Crow's beam saber glows as he cuts at the enemy; Joker tugs at his mask on a rooftop vent, leaps down and slashes with his knife, then flips high through the rain. Lightning, and the screen floods red as their two silhouettes tear through the enemy. Joker draws his pistol, fires, and turns away in the rain.",
        [787] = "A wipe to a pro wrestling arena: a roaring crowd, confetti, and banners for Queen and Noir around the ring. Queen vaults over the ropes, Noir climbs in, and they point to the crowd. Noir slams down on the enemy, Queen lifts a folding chair over her head and smashes it down, and the screen cracks like glass. Noir climbs the top turnbuckle and leaps high into the lights with Queen after her; they come down on the enemy together in a blinding hit, then pose back to back.",
        [789] = "A wipe to a dark cathedral. Violet waits in the shadows with her rapier, Joker beside her; they dash down the aisle between the pews, cutting through the enemy, and leap toward a great rose window. In Violet's eye a dream opens: red roses floating on still water, framed in stained glass, where Violet stands back to back with herself as a gymnast in a pink leotard. The two of her leap and slash in ballet poses, then meet palm to palm. Back in the cathedral the glass shatters into rose petals as Violet slashes through the enemy, and Joker catches her in a dancer's dip, his pistol raised.",
    };
}
