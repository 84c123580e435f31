using System.Text.RegularExpressions;

namespace p5r.accessibility.Input;

/// <summary>
///   Translates Xbox-layout button names in a line into their PlayStation equivalents
///   (A → Cross, B → Circle, X → Square, Y → Triangle, LB → L1, RB → R1, LT → L2, RT → R2,
///   Start/Menu → Options, View → Touchpad) while <see cref="Sony"/> is set.
///
///   <para>
///     An <c>A</c> that opens a sentence and is followed by a lower-case word, "PlayStation" or
///     "Switch" is taken for the article and left as written.
///   </para>
/// </summary>
static class PadWords
{
    internal static volatile bool Sony;

    internal static string Say(string line) => Sony ? Translate(line) : line;

    private static readonly Dictionary<string, string> Names = new()
    {
        ["B"] = "Circle", ["X"] = "Square", ["Y"] = "Triangle",
        ["LB"] = "L1", ["RB"] = "R1", ["LT"] = "L2", ["RT"] = "R2",
        ["Start"] = "Options", ["Menu"] = "Options", ["View"] = "Touchpad",
    };

    /// <summary>
    /// A button word followed by " bank" or " voice" is left as written.
    /// </summary>
    private static readonly Regex Word = new(
        @"\b(?:B|X|Y|LB|RB|LT|RT|Start|Menu|View)\b(?! (?:bank|voice))", RegexOptions.CultureInvariant);

    /// <summary>
    /// The article group matches only at the start of the line or after sentence punctuation and a
    /// space, and never before " stays" or " chooses". When it matches, the A is kept.
    /// </summary>
    private static readonly Regex ButtonA = new(
        @"\bA\b(?<article>(?<=(?:^|[.:!?] )A)(?! (?:stays|chooses)\b)(?= (?:[a-z]|PlayStation\b|Switch\b)))?",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Every Word match is a key of Names, so the lookup cannot miss.
    /// </summary>
    internal static string Translate(string line) =>
        Word.Replace(ButtonA.Replace(line, m => m.Groups["article"].Success ? m.Value : "Cross"),
            m => Names[m.Value]);
}
