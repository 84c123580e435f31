using System.Linq;
using System.Text.RegularExpressions;

namespace p5r.accessibility.Components;

/// <summary>
/// A scene's narration script: timed cues ("4:30 text") and anchored texts
/// ("@line => text" voiced after the line that contains it, "^line => text"
/// voiced with it).
/// </summary>
internal static class SceneScript
{
    /// <summary>
    /// Matches minutes and seconds with an optional fraction. Seconds are not range-checked, so
    /// "1:75" gives 135.
    /// </summary>
    private static readonly Regex TimeLine =
        new(@"^(\d+):(\d{1,2}(?:\.\d+)?)\s+(\S.*)$", RegexOptions.Compiled);

    /// <summary>
    /// A variant "[A|B]", resolved by Render.
    /// </summary>
    private static readonly Regex Variant = new(
        @"\[([^\[\]|]*)\|([^\[\]|]*)\]",
        RegexOptions.Compiled);

    /// <summary>
    /// Shared with SceneCues, which reads the game flag only when a text contains this token.
    /// </summary>
    internal const string KasumiToken = "{kasumi}";

    /// <summary>
    /// Substitutions that vary between playthroughs. [A|B] shows A when the
    /// player has a name of their own and B otherwise; {player} is that name,
    /// Joker when there is none; {kasumi} is Sumire or Kasumi.
    /// </summary>
    internal static string Render(string text, string? player, bool sumire = false) =>
        Variant.Replace(text, m => player is not null ? m.Groups[1].Value : m.Groups[2].Value)
            .Replace("{player}", player ?? "Joker")
            .Replace(KasumiToken, sumire ? "Sumire" : "Kasumi");

    /// <summary>
    /// A script line's conditions: "?531 text" is read only while flag 531 is set, "!531 text" only while
    /// it is not. Returns null for a line whose condition fails and the line without its markers for one
    /// that passes. A flag the host cannot resolve counts as failing.
    /// </summary>
    internal static string? Conditioned(string text, System.Func<int, bool?> isSet)
    {
        string rest = text;
        // Markers chain: "?531 !12 text" needs flag 531 set and 12 clear. A '!' or '?' not
        // followed by a digit stays part of the text.
        while (rest.Length > 1 && rest[0] is '!' or '?' && char.IsDigit(rest[1]))
        {
            int digits = 1;
            while (digits < rest.Length && char.IsDigit(rest[digits]))
            {
                digits++;
            }
            // NumberStyles.None rejects signs. A flag number too long for int fails to parse and
            // drops the line.
            if (!int.TryParse(rest[1..digits], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int flag))
            {
                return null;
            }
            bool? set = isSet(flag);
            if (set is null || set != (rest[0] == '?'))
            {
                return null;
            }
            // Trimming keeps the space after a marker out of the spoken text.
            rest = rest[digits..].TrimStart();
        }

        return rest;
    }

    internal readonly record struct Cue(double Seconds, string Text);

    /// <summary>
    /// A text's place at a line: voiced with it (Before) or after it.
    /// </summary>
    internal readonly record struct Anchor(string Line, string Text, bool Before);

    internal sealed record Script(System.Collections.Generic.List<Cue> Timed, System.Collections.Generic.List<Anchor> Anchored);

    internal static Script Parse(string text)
    {
        var cues = new System.Collections.Generic.List<Cue>();
        var anchors = new System.Collections.Generic.List<Anchor>();
        // Trimming each piece also removes the '\r' left by CRLF files.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            if (line[0] is '@' or '^')
            {
                // Only the first "=>" splits the line, so the text may contain more. An empty key
                // or text drops the anchor.
                int d = line.IndexOf("=>", System.StringComparison.Ordinal);
                if (d >= 0)
                {
                    string key = line[1..d].Trim();
                    string content = line[(d + 2)..].Trim();
                    if (key.Length > 0 && content.Length > 0)
                    {
                        anchors.Add(new Anchor(key, content, line[0] == '^'));
                    }
                }

                continue;
            }

            var m = TimeLine.Match(line);
            if (m.Success)
            {
                // For example, "4:30.5" gives 4 * 60 + 30.5 = 270.5 seconds.
                double seconds = int.Parse(m.Groups[1].Value
                        , System.Globalization.CultureInfo.InvariantCulture
                    ) * 60 +
                    double.Parse(m.Groups[2].Value
                        , System.Globalization.CultureInfo.InvariantCulture);
                cues.Add(new Cue(seconds, m.Groups[3].Value.Trim()));
            }
        }

        // Sorted so Due can walk forward by index. List.Sort is unstable, so cues at the same
        // second may swap order.
        cues.Sort((a, b) => a.Seconds.CompareTo(b.Seconds));
        return new Script(cues, anchors);
    }

    /// <summary>
    /// Takes the cues due by now, starting at the next index. On the first
    /// look, cues more than a second behind the clock are skipped rather than
    /// voiced late; later looks take everything due.
    /// </summary>
    internal static (System.Collections.Generic.List<Cue> due, int next) Due(
        System.Collections.Generic.List<Cue> cues, int next, double now, bool firstLook)
    {
        var due = new System.Collections.Generic.List<Cue>();
        // Skipped cues still advance next and are never voiced. On a first look at 10 s, a cue at
        // 8.5 is skipped and one at 9.2 is taken.
        while (next < cues.Count && cues[next].Seconds <= now)
        {
            if (!firstLook || now - cues[next].Seconds <= 1)
            {
                due.Add(cues[next]);
            }
            next++;
        }

        return (due, next);
    }

    // The game prefixes event files differently per platform ("/gamedata/..."
    // on PC).
    private static readonly Regex EventFile =
        new(@"(?:^|/)e(\d{3})_(\d{3})\.evt$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Searches forward from next for the first anchor whose key the line contains, ignoring case.
    /// Anchors passed over are skipped for good. Without a match, next is unchanged, but a held
    /// text is still released.
    /// </summary>
    internal static (System.Collections.Generic.List<string> due, string? after, int next) OnLine(
        System.Collections.Generic.List<Anchor> anchors, int next, string line, string? pendingAfter)
    {
        var due = new System.Collections.Generic.List<string>();
        if (pendingAfter is not null)
        {
            due.Add(pendingAfter);
        }
        string? after = null;
        const System.StringComparison ordinal = System.StringComparison.OrdinalIgnoreCase;
        int at = next;
        while (at < anchors.Count && !line.Contains(anchors[at].Line, ordinal))
        {
            at++;
        }

        if (at == anchors.Count)
        {
            return (due, null, next);
        }

        // A line takes at most one anchor voiced with it and one held after it. The after anchor
        // must directly follow and match the same line.
        if (anchors[at].Before)
        {
            due.Add(anchors[at].Text);
            at++;
            if (at < anchors.Count && !anchors[at].Before && line.Contains(anchors[at].Line, ordinal))
            {
                after = anchors[at++].Text;
            }
        }
        else
        {
            after = anchors[at++].Text;
        }

        return (due, after, at);
    }

    /// <summary>
    /// "E004_154" from an event file's engine path, the prefix depending on the
    /// platform ("/gamedata/.../e004_154.evt" on PC).
    /// </summary>
    internal static string? CodeFromEventPath(string path)
    {
        var m = EventFile.Match(path);
        // The prefix is always upper-case E, whatever the case in the path.
        return m.Success ? $"E{m.Groups[1].Value}_{m.Groups[2].Value}" : null;
    }
}
