namespace p5r.accessibility.Native;

internal static class ConfigText
{
    // ConfigText keeps its names and help in two always resident blocks with
    // a fixed stride apiece: 64-byte names in 104 entries, 128-byte help in
    // 46.
    static readonly nint HelpTableStatic = (nint)0x1428c4218;
    static readonly nint NameTableStatic = (nint)0x1428c41f8;
    const int HelpStride = 128;
    const int NameStride = 64;
    const uint NameLimit = 104;
    const uint HelpLimit = 46;

    internal const uint TabListHelp = 45;

    /// The help section's text for message id `index`; null when the
    /// index is out of range.
    static internal string Help(uint index) => index < HelpLimit ? Entry(HelpTableStatic, index, HelpStride) : null;
    static internal string Name(uint index) => index < NameLimit ? Entry(NameTableStatic, index, NameStride) : null;

    static string Entry(nint tableStatic, uint index, int stride) => FtdTable.Text(tableStatic, index, stride);
    internal static unsafe string HelpForRow(nint pairTable, int row)
    {
        var id = 0u;
        // Rows are 8 bytes, with the help message id at +4.
        return Utils.TryReadRaw(pairTable + (row * 8) + 4, &id, 4) ? Help(id) : null;
    }

    internal static unsafe string HelpForId(nint helpById, int id)
    {
        var message = 0u;
        // Message ids are 4 bytes each, indexed by id.
        return Utils.TryReadRaw(helpById + (id * 4), &message, 4) ? Help(message) : null;
    }
}
