using System;
using System.Collections.Generic;

namespace p5r.accessibility.Components;

/// <summary>
/// Voice-cue tests for message text, and the parsers of the unvoiced-lines ledgers.
/// </summary>
internal static class MessageVoice
{
    /// The voice play command under the 0xF7 opcode.
    private const byte VoicePlay = 0x61;

    private const int SingleWordBank = 2, SceneBank = 0, PalaceBank = 1;

    /// <summary>
    /// True when <paramref name="text"/> plays an audible cue: a voice play naming a non-zero cue
    /// outside the single-word bank, unless its bank's test reports the cue as missing.
    /// </summary>
    internal static bool HasVoice(ReadOnlySpan<byte> text, Func<int, bool>? cueMissing = null, Func<int, bool>? palaceCueShort = null)
    {
        for (var i = 0; i < text.Length;)
        {
            var b = text[i];
            if ((b & 0xF0) == 0xF0)
            {
                // A 0xF_ byte starts a command whose low nibble n gives 2 + 2(n-1) bytes: 0xF7 is
                // 14 bytes, while 0xF0 and 0xF1 are both 2.
                var len = 2 + Math.Max(0, (b & 0xF) * 2 - 2);
                // Requiring the whole command to fit keeps Arg's reads (up to i+9) inside the
                // span.
                if (b == 0xF7 && i + 1 < text.Length && text[i + 1] == VoicePlay && i + len <= text.Length)
                {
                    // Arguments start after the two command bytes; bank is argument 1 (i+4), cue
                    // argument 3 (i+8), and argument 0 is not read.
                    var bank = Arg(text, i + 2, 1);
                    var cue = Arg(text, i + 2, 3);
                    // Each missing-cue test applies only to its own bank; other banks count
                    // whenever the cue is not zero.
                    if (cue != 0 && bank != SingleWordBank
                        && !(bank == SceneBank && cueMissing != null && cueMissing(cue))
                        && !(bank == PalaceBank && palaceCueShort != null && palaceCueShort(cue)))
                    {
                        return true;
                    }
                }
                // A truncated command still advances by its full length, which ends the loop.
                i += len;
            }
            else
            {
                // Bytes below 0x80 are single characters; other bytes take two.
                i += b < 0x80 ? 1 : 2;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a page is voiced: null when it has no voice play at all, otherwise
    /// <see cref="HasVoice"/>'s answer.
    /// </summary>
    internal static bool? PageVoice(ReadOnlySpan<byte> page, Func<int, bool>? cueMissing = null, Func<int, bool>? palaceCueShort = null)
    {
        // Null keeps "no voice play" apart from "a voice play whose cue is missing".
        if (!HasVoicePlay(page))
        {
            return null;
        }
        return HasVoice(page, cueMissing, palaceCueShort);
    }

    private static bool HasVoicePlay(ReadOnlySpan<byte> text)
    {
        for (var i = 0; i < text.Length;)
        {
            var b = text[i];
            if ((b & 0xF0) == 0xF0)
            {
                var len = 2 + Math.Max(0, (b & 0xF) * 2 - 2);
                if (b == 0xF7 && i + 1 < text.Length && text[i + 1] == VoicePlay && i + len <= text.Length)
                {
                    return true;
                }
                i += len;
            }
            else
            {
                i += b < 0x80 ? 1 : 2;
            }
        }
        return false;
    }

    /// A command argument: two bytes, each stored one higher, low byte first.
    private static int Arg(ReadOnlySpan<byte> t, int at, int n)
    {
        // Bytes 0x03 0x01 give 2. The mask turns a stored 0 into 0xFF.
        return ((t[at + n * 2] - 1) & 0xFF) | (((t[at + n * 2 + 1] - 1) & 0xFF) << 8);
    }

    /// <summary>
    /// Parses an unvoiced-lines ledger: one line per event in the E138_000 shape, then one
    /// integer per unvoiced bit index, or * for an event that is wholly unvoiced (a null set).
    /// Blank lines and lines starting with # are skipped.
    /// </summary>
    internal static Dictionary<(int, int), HashSet<int>?> ParseUnvoiced(string text)
    {
        var result = new Dictionary<(int, int), HashSet<int>?>();
        // Trim removes a trailing '\r', so CRLF text parses the same.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // E138_000 gives script 138, event 0. A line whose first token has another shape is
            // skipped.
            if (parts[0].Length != 8 || parts[0][0] != 'E' || parts[0][4] != '_'
                || !int.TryParse(parts[0].AsSpan(1, 3), out var script)
                || !int.TryParse(parts[0].AsSpan(5, 3), out var ev))
            {
                continue;
            }
            // The star only counts alone; with other tokens, the non-numeric star is dropped like
            // any other.
            if (parts.Length == 2 && parts[1] == "*")
            {
                result[(script, ev)] = null;
                continue;
            }
            var bits = new HashSet<int>();
            for (var i = 1; i < parts.Length; i++)
            {
                if (int.TryParse(parts[i], out var bit))
                {
                    bits.Add(bit);
                }
            }
            // A line with no valid integers stores an empty set, not null. A repeated event
            // replaces the earlier line.
            result[(script, ev)] = bits;
        }
        return result;
    }

    /// <summary>
    /// Parses a palace unvoiced-lines ledger: one line per entry in the F000 shape, then one
    /// integer per unvoiced index. Entries without indices are left out.
    /// </summary>
    internal static Dictionary<int, HashSet<int>> ParsePalaceUnvoiced(string text)
    {
        var result = new Dictionary<int, HashSet<int>>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // F000 gives id 0; the four-character check bounds the id to three characters.
            if (parts[0].Length != 4 || parts[0][0] != 'F'
                || !int.TryParse(parts[0].AsSpan(1), out var id))
            {
                continue;
            }
            var bits = new HashSet<int>();
            for (var i = 1; i < parts.Length; i++)
            {
                if (int.TryParse(parts[i], out var bit))
                {
                    bits.Add(bit);
                }
            }
            if (bits.Count > 0)
            {
                result[id] = bits;
            }
        }
        return result;
    }
}
