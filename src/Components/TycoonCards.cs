using System.Collections.Generic;
using System.Linq;

namespace p5r.accessibility.Components;

/// <summary>
/// Tycoon's words for its cards, plays, titles and results. A hand slot holds a card as two ints,
/// k and s: k is the number printed on the card, 1 (Ace) to 13 (King), and s the suit, 0 Spades,
/// 1 Hearts, 2 Diamonds, 3 Clubs; the Joker is suit 4 with number 0. Cards go by Tycoon strength:
/// 3 is the lowest, up through King, then Ace and 2, and the Joker is the highest. Within one
/// number the suits keep the order above.
/// </summary>
internal static class TycoonCards
{
    private const int Joker = 4;
    private static readonly string[] Suits = ["Spades", "Hearts", "Diamonds", "Clubs"];
    private static readonly string[] Numbers = ["", "Ace", "2", "3", "4", "5", "6", "7", "8", "9", "10", "Jack", "Queen", "King"];
    private static readonly string[] Many = ["", "one", "two", "three", "four", "five", "six", "seven", "eight"];

    internal static bool Valid(int k, int s) => s == Joker ? k == 0 : k is >= 1 and <= 13 && s is >= 0 and < Joker;

    internal static string Card(int k, int s) =>
        s == Joker ? "Joker" : Valid(k, s) ? $"{Numbers[k]} of {Suits[s]}" : "an unknown card";

    /// <summary>
    /// 0 for a 3 up to 12 for a 2, and 13 for the Joker: a King (13) is 10 and an Ace (1) is 11.
    /// </summary>
    private static int Strength(int k, int s) => s == Joker ? 13 : (k + 10) % 13;

    private static List<(int k, int s)> Sorted(IEnumerable<(int k, int s)> cards) =>
        cards.OrderBy(c => Strength(c.k, c.s)).ThenBy(c => c.s).ToList();

    /// <summary>
    /// One card by name; cards of one number (a Joker standing in among them) as their count and
    /// number with the suits, as "two 7s (Spades, Joker)"; Jokers alone as "two Jokers".
    /// </summary>
    private static string Group(List<(int k, int s)> cards)
    {
        if (cards.Count <= 1 || cards.Any(c => !Valid(c.k, c.s)))
            return string.Join(", ", cards.Select(c => Card(c.k, c.s)));
        string count = cards.Count < Many.Length ? Many[cards.Count] : cards.Count.ToString();
        if (cards.All(c => c.s == Joker))
            return $"{count} Jokers";
        int k = cards.First(c => c.s != Joker).k;
        string number = k switch { 1 => "Aces", 11 => "Jacks", 12 => "Queens", 13 => "Kings", _ => Numbers[k] + "s" };
        return $"{count} {number} ({string.Join(", ", cards.Select(c => c.s == Joker ? "Joker" : Suits[c.s]))})";
    }

    /// <summary>
    /// A play: one card, or a set of one number (Jokers count as that number). Anything else is
    /// listed card by card.
    /// </summary>
    internal static string Play(IReadOnlyList<(int k, int s)> cards)
    {
        var sorted = Sorted(cards);
        return sorted.Where(c => c.s != Joker).Select(c => c.k).Distinct().Count() <= 1 ? Group(sorted) : List(sorted);
    }

    /// <summary>Every card by name, weakest first.</summary>
    internal static string List(IReadOnlyList<(int k, int s)> cards) =>
        string.Join(", ", Sorted(cards).Select(c => Card(c.k, c.s)));

    /// <summary>A hand weakest first, the cards of one number told together.</summary>
    internal static string Hand(IReadOnlyList<(int k, int s)> cards) =>
        string.Join(", ", Sorted(cards).GroupBy(c => Strength(c.k, c.s)).Select(g => Group(g.ToList())));

    /// <summary>
    /// The titles from the top: 4 Tycoon, 3 Rich, 1 Poor, 0 Beggar. 2 is the Commoner between Rich
    /// and Poor, the rank of Daifugo that holds no title. Anything else (5, still playing) is null.
    /// </summary>
    internal static string? Title(int title) => title switch
    {
        4 => "Tycoon",
        3 => "Rich",
        2 => "Commoner",
        1 => "Poor",
        0 => "Beggar",
        _ => null,
    };

    /// <summary>
    /// Each player's title and points, from the Tycoon down; players without a title come last, in
    /// seat order.
    /// </summary>
    internal static string Results(IReadOnlyList<(string, int, int)> standings) =>
        string.Join(" ", standings
            .OrderBy(p => Title(p.Item2) == null ? 1 : 0)
            .ThenByDescending(p => Title(p.Item2) == null ? 0 : p.Item2)
            .Select(p => $"{p.Item1}: {(Title(p.Item2) is string title ? title + ", " : "")}{p.Item3} point{(p.Item3 == 1 ? "" : "s")}."));

    /// <summary>1st, 2nd, 3rd, 4th; 11th to 13th take "th".</summary>
    internal static string Ordinal(int place) =>
        place + (place % 100 is 11 or 12 or 13 ? "th" : (place % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" });
}
