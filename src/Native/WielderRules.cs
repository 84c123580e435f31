namespace p5r.accessibility.Native;

/// <summary>The game's weapon class masks and stamp indices, decoded from the disassembly.</summary>
internal static class WielderRules
{
    /// <summary>The class of a record's flags: 0 for any of the low nine bits, 1 for the next nine, 2 for bit 20, 3 for bit 21, 4 for bit 25,
    /// 5 for none of them.</summary>
    internal static int Category(uint flags)
    {
        // The first match wins, so 0x100400 (bits 10 and 20) is class 1. Bit 9 is in no mask, so
        // 0x200 alone is class 5.
        const uint e5 = 0x1FF, e6 = 0x1FF << 10, e7 = 0x1 << 20, e10 = 0x1 << 21, e11 = 0x1 << 25;
        return (flags & e5) != 0 ? 0
            : (flags & e6) != 0 ? 1
            : (flags & e7) != 0 ? 2
            : (flags & e10) != 0 ? 3
            : (flags & e11) != 0 ? 4 : 5;
    }

    /// <summary>The index a wielder standing puts on a stamp mask: 3 with no wielder, otherwise by the mask, -1 for a mask it doesn't
    /// know.</summary>
    internal static int StampIndex(uint mask, int wielder) => wielder switch
    {
        0 => 3,
        _ => mask switch
        {
            1488 => 0,
            550 => 1,
            1790 or uint.MaxValue => 2,
            2038 => 4,
            _ => -1,
        },
    };
}
