using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// One named landmark per warp-data row, for the function-key shortcuts. Pure parsing.
///
/// Fields:   <field> <hit> <name[|label]> <stand x y z> {<cond>=<0|1>[&<cond>=<0|1>]|*  <land x y z>}...
///
/// Each case is a flag clause plus where that branch lands; `*` is the fallback. `|Label` after
/// the name replaces the plain name, with `_` standing for a space.
/// </summary>
internal static class WarpRows
{
    internal static Row? Parse(string line)
    {
        if (line.StartsWith('#'))
            return null;

        var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Six fixed tokens (field, hit, name, stand x y z) are followed by groups of four (clause,
        // land x y z), so at least one case is required. For example, 14 tokens means two cases.
        if (p.Length < 10 || (p.Length - 6) % 4 != 0)
            return null;
        if (!int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hit) || p[2].Length == 0)
            return null;
        if (V(p, 3) is not { } stand)
            return null;

        var cases = new List<Case>();
        // The `i + 3` bound guarantees that each group's clause and all three coordinates exist.
        for (var i = 6; i + 3 < p.Length; i += 4)
        {
            if (V(p, i + 1) is not { } land)
                return null;
            if (p[i] == "*")
            {
                // An empty clause always matches in Landing, so any case after a `*` is never
                // reached.
                cases.Add(new Case([], land));
                continue;
            }

            var when = new List<(uint Id, bool Set)>();
            foreach (var clause in p[i].Split('&'))
            {
                var kv = clause.Split('=');
                // Each clause must be exactly `id=0` or `id=1`. One malformed clause rejects the
                // whole row.
                if (kv.Length != 2 || !uint.TryParse(kv[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || kv[1] is not ("0" or "1"))
                    return null;
                when.Add((id, kv[1] == "1"));
            }

            cases.Add(new Case([.. when], land));
        }

        var nameParts = p[2].Split('|');
        // Rejects a second `|` and empty halves such as `|x` or `x|`.
        if (nameParts.Length > 2 || nameParts.Any(v => v.Length == 0))
            return null;

        return new Row(p[0], hit, nameParts[0], stand, [.. cases], nameParts.Length == 2 ? nameParts[1].Replace('_', ' ') : null);
    }

    /// <summary>The shortcut's name under current flags: the recorded label when every clause of
    /// the first case holds, else the plain room name. Only the first case's clause is tested.</summary>
    internal static string NameNow(Row row, Func<uint, bool?> isSet)
    {
        // Only the first case is checked. An empty first clause, or a null from isSet, gives the
        // plain name.
        if (row.Lit is null || row.Cases.Length == 0 || row.Cases[0].When.Length == 0)
            return row.Word;
        foreach (var (id, want) in row.Cases[0].When)
            if (isSet(id) != want)
                return row.Word;
        return row.Lit;
    }

    /// <summary>Where the walk's destination was taken - the matching clause's land, or null when
    /// no case matches or a tested flag is unknown. Walked in record order: the first full match wins.</summary>
    internal static Vector3? Landing(Row row, Func<uint, bool?> isSet)
    {
        foreach (var c in row.Cases)
        {
            var matched = true;
            foreach (var (id, want) in c.When)
            {
                // An unknown flag ends the whole lookup with null, even if a later case or the
                // fallback would match.
                if (isSet(id) is not { } v)
                    return null;
                if (v != want)
                {
                    matched = false;
                    break;
                }
            }

            if (matched)
                return c.Land;
        }

        return null;
    }

    /// <summary>Every flag any case tests.</summary>
    internal static IEnumerable<uint> Flags(Row row) => row.Cases.SelectMany(c => c.When.Select(w => w.Id)).Distinct();

    private static Vector3? V(string[] p, int i) =>
        float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
        && float.TryParse(p[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
        && float.TryParse(p[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
            ? new Vector3(x, y, z) : null;

    internal sealed record Case((uint Id, bool Set)[] When, Vector3 Land);
    internal sealed record Row(string Field, int Hit, string Word, Vector3 Stand, Case[] Cases, string? Lit = null);

    /// <summary>The exact line Parse reads, so generated shortcuts round-trip through it. `_` stands
    /// for a space in the label because the tokenizer splits on spaces.</summary>
    internal static string Format(Row row)
    {
        var cases = row.Cases.Select(c =>
            (c.When.Length == 0 ? "*" : string.Join('&', c.When.Select(w => $"{w.Id}={(w.Set ? 1 : 0)}"))) + " " + Pos(c.Land));
        var word = row.Lit is null ? row.Word : row.Word + "|" + row.Lit.Replace(' ', '_');
        return $"{row.Field} {row.Hit} {word} {Pos(row.Stand)} {string.Join(' ', cases)}";
    }

    /// <summary>
    /// One decimal place, so values read back through Parse are rounded. For example, 12.345 is
    /// written as 12.3.
    /// </summary>
    internal static string Num(float v) => v.ToString("F1", CultureInfo.InvariantCulture);

    internal static string Pos(Vector3 v) => $"{Num(v.X)} {Num(v.Y)} {Num(v.Z)}";
}
