/*
 * Reads names the player entered from fixed offsets in game memory. Each property reads afresh on
 * every access, decodes up to 52 bytes as UTF-8 ending at the first zero byte, and converts
 * fullwidth characters to plain ones. The result is null when the memory cannot be read, is empty,
 * or is not valid UTF-8.
 */
using System.Text;

namespace p5r.accessibility.Native;

/// <summary>The names entered on the name screens: given, family, full and the team's.</summary>
internal static class PlayerName
{
    internal static string? Given => Read(GivenAddress);

    internal static string? Family => Read(FamilyAddress);

    internal static string? Full => Read(FullAddress);

    internal static string? Team => Read(TeamAddress);

    private const int GivenAddress = 0x2865482;
    private const int FamilyAddress = 0x286544E;
    private const int FullAddress = 0x28653E6;
    private const int TeamAddress = 0x2865522;
    private const int MaxBytes = 52;

    private static unsafe string? Read(int offset)
    {
        var buffer = stackalloc byte[MaxBytes];
        if (!Utils.TryReadRaw(Utils.BaseAddress + offset, buffer, MaxBytes))
        {
            return null;
        }

        var length = 0;
        // A name that fills all 52 bytes is taken whole, with no terminator needed.
        while (length < MaxBytes && buffer[length] != 0)
        {
            length++;
        }

        if (length == 0)
        {
            return null;
        }

        string name;
        // Because throwOnInvalidBytes is set, malformed bytes make the whole name null instead of
        // coming through as replacement characters.
        try { name = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(buffer, length); }
        catch (DecoderFallbackException) { return null; }
        var builder = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            // Fullwidth forms shift down by 0xFEE0 to ASCII, so 'Ａ' (U+FF21) becomes 'A' (U+0041);
            // U+3000 and U+3006 become plain spaces.
            builder.Append(c is >= '！' and <= '～' ? (char)(c - 0xFEE0) : c is '\u3000' or '\u3006' ? ' ' : c);
        }

        // Trimming also drops the converted spaces, so a name made only of them returns an empty
        // string, not null.
        return builder.ToString().Trim();
    }
}
