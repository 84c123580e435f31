namespace p5r.accessibility.Components.Battle;

/// <summary>
/// What an All-Out Attack and its finisher look like on screen. The full
/// description of a finisher is said once; after that only its card's words.
/// </summary>
internal static class AllOutLooks
{
    // The brawl itself, before any finisher.
    internal const string Brawl =
        "The party leaps over the fallen foes as black silhouettes on a red screen " +
        "that cracks like glass, their portraits flash by in red shards, then a dark " +
        "red cloud of slashes and sparks swallows the enemies.";

    /// <summary>What the finisher looks like, said before its result, in full once per character.</summary>
    internal static string FinishLine(int id, string name) =>
        Finishes.TryGetValue(id, out (string Look, string Card) look)
            ? !Looks.Take($"battle.allout.finish.{id}")
                ? $"{name}'s finish: {look.Card}"
                : $"{name}'s finish. {string.Format(look.Look, name)}"
            : $"{name}'s finish.";

    // What each finisher looks like, and the words on its card.
    private static readonly System.Collections.Generic.Dictionary<int, (string Look, string Card)> Finishes = new()
    {
        [1] = ("On a red and black stage, the foes' silhouettes far behind him, {0} drops in, rises and pulls his red glove tight. " +
               "The card: {0} smirking behind his mask, tugging at his glove, over a cracked grey star splashed with red, with the words: The show's over.",
               "The show's over."),
        [2] = ("On a red and black stage, {0} drops in head first, spins on his head in a breakdance freeze, springs up and throws the horns with a wink. " +
               "The card: {0} grinning in his skull mask, his yellow glove making the horns, on a pop-art sky of blue and yellow dots with smoke puffs, " +
               "paint splashes and caution tape, graffiti letters shouting: Freakin' boring.",
               "Freakin' boring."),
        [3] = ("On a red and black stage, a black swivel chair drops from above; {0} lands on its back, slides into the seat and spins round to face you, " +
               "lounging like a movie boss. The card: {0} grinning ear to ear in the chair, a cigar in his paw, over strips of film and a spotlight, " +
               "as a red rubber stamp with a paw print slams down: Mission accomplished.",
               "Mission accomplished."),
        [4] = ("On a red and black stage, {0} drops in, spins with her whip-tail swishing, then strikes a pose, one hand raised high and the other on her hip. " +
               "The card: {0} in her cat mask flashing a peace sign, blonde pigtails flying, over pink and white stripes covered in cute doodles of hearts, " +
               "bows, a cat face and a handbag, teal lettering squealing: OMG! We are so awesome.",
               "OMG! We are so awesome."),
        [5] = ("On a red and black stage, the foes' silhouettes far behind him, {0} drops in to a crouch, rises bent low as if bowing, then straightens, " +
               "folds his arms and tilts his head back in his fox mask. The card: {0} in his white fox mask, one blue glove spread before his face and the other " +
               "pointing, a black and white dragon coiling behind him among cherry blossoms, red flames streaming from the mask, his name brushed in ink beside a " +
               "red seal, with the words: It was fun while it lasted, goodbye.",
               "It was fun while it lasted, goodbye."),
        [6] = ("On a red and black stage, the foes' silhouettes far behind her, {0} lands with her fists raised, sweeps low into a crouch, rises and turns her back on " +
               "them, one knee lifted and her hands at her head, her scarf swirling. The card: {0} glancing back over her shoulder, one red eye behind her pale mask, " +
               "brown hair blown back, the gold spikes on the shoulders of her black rider's suit, against a steel plate splashed with dark red and torn by black skid " +
               "marks, with the words: Justice has prevailed.",
               "Justice has prevailed."),
    };
}
