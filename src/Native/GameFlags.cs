using System;
namespace p5r.accessibility.Native;

internal static class GameFlags
{
    // Sixteen id/mask pairs whose bits sit in one special word. All other flags are held in sections of bit words.
    private const int SpecialPairs = 0x188E4E0;
    private const int SpecialWord = 0x28DF270;
    private const int Sections = 0x2511310;

    // false when unset, null when it cannot be read yet.
    internal static unsafe bool? IsSet(uint flag)
    {
        var special = stackalloc uint[32];
        if (!Utils.TryReadRaw(Utils.BaseAddress + SpecialPairs, special, 128)) return null;
        // An id listed in the special pairs is tested against its mask in the special word and
        // never reaches the sections.
        for (var i = 0; i < 16; i++) if (special[i * 2] == flag)
        {
            uint w = 0; if (!Utils.TryReadRaw(Utils.BaseAddress + SpecialWord, &w, 4)) return null;
            return (w & special[i * 2 + 1]) != 0;
        }
        nint section = 0;
        // Bits 28 to 31 pick a section, 16 bytes apart. Bits 5 to 27 pick the word and bits 0 to 4
        // the bit. For example, 0x40000010 is section 4, word 0, bit 16.
        if (!Utils.TryReadRaw(Utils.BaseAddress + Sections + (nint)(flag >> 28) * 16, &section, 8) || section < 0x10000) return null;
        uint word = 0;
        if (!Utils.TryReadRaw(section + (nint)((flag >> 5) & 0x7FFFFF) * 4, &word, 4)) return null;
        return ((int)(word >> (int)(flag & 31)) & 1) != 0;
    }

    // Numbered counters, each its own dword.
    internal static unsafe int? Count(int n)
    {
        var v = 0;
        // The unsigned compare turns a negative n into a refusal as well.
        return (uint)n < 1024 && Utils.TryReadRaw(unchecked((nint)0x1_4285_5840) + (nint)n * 4, &v, 4) ? v : null;
    }
}
