using System;
using System.IO;
using System.Text;
namespace p5r.accessibility.Native;

// Decodes the game's own string bytes. Bytes below 0x80 are plain characters. Higher bytes start two-byte codes,
// which are looked up in the glyph table.
internal static class GameText
{
    private static string[] _glyphs;

    private static string[] Glyphs()
    {
        // The table is read once. If reading fails, the empty or partial list is kept and never
        // reread.
        if (_glyphs != null) return _glyphs;
        var list = new System.Collections.Generic.List<string>();
        try
        {
            foreach (var line in File.ReadAllLines(Utils.DataPath("P5R_EFIGS.tsv", "charsets"), Encoding.UTF8))
                foreach (var cell in line.Split('\t'))
                {
                    // A cell that holds a \uXXXX escape becomes an empty glyph, so the cells after it keep their place.
                    var u = cell.Length == 6 && cell[0] == '\\' && cell[1] == 'u';
                    list.Add(u ? "" : cell);
                }
        }
        catch (Exception ex) { Utils.LogError("[GameText] glyph table: " + ex.Message); }
        return _glyphs = list.ToArray();
    }

    internal static void Initialise() => Utils.Log($"[GameText] {Glyphs().Length} glyphs loaded");

    // A two-byte code's glyph is number (high-128)*128 + (low-128) + 32.
    internal static string Glyph(byte high, byte low)
    {
        var table = Glyphs();
        // For example, bytes 0x81 0x82 give glyph 1 * 128 + 2 + 32 = 162.
        var id = (high - 0x80) * 0x80 + (low - 0x80) + 0x20;
        // A code outside the table gives an empty string.
        return id >= 0 && id < table.Length ? table[id] : "";
    }

    /// In-game strings are NUL-terminated in their own bytes and not UTF8. Stops at the NUL.
    internal static string Decode(ReadOnlySpan<byte> bytes)
    {
        var result = new StringBuilder(bytes.Length);
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            if (b == 0) break;
            // A byte below 0x80 is appended as the character with the same code.
            if (b < 0x80) { result.Append((char)b); continue; }
            // A high byte with no second byte after it is dropped.
            if (i + 1 >= bytes.Length) break;
            result.Append(Glyph(b, bytes[++i]));
        }
        return result.ToString();
    }
}
