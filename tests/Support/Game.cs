using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using p5r.accessibility.Native;

namespace p5r.accessibility.Tests.Support;

/// <summary>
/// Lays out game state the way the readers find it: in the blank game image the kernel32 stand-in
/// maps at the game's base, and in blocks of this process's memory for the task nodes, their names
/// and works. Tasks go on the game's first task list (head at image + 0x2530FB0, next link at
/// +128; a node's name pointer at +24, function at +48 and work at +72, as TaskRegistry reads them).
/// </summary>
internal static unsafe class Game
{
    private const int FirstList = 0x2530FB0, SecondList = 0x2530FA0, NodeLink = 128;
    private static readonly List<(nint At, int Size)> _written = [];

    internal static nint Image => Utils.BaseAddress;

    /// <summary>A zeroed block of memory, as readable as the game's heap.</summary>
    internal static nint Alloc(int size) => (nint)NativeMemory.AllocZeroed((nuint)size);

    internal static void Write<T>(nint at, T value) where T : unmanaged
    {
        if (at >= Image && at < Image + 0x3000000) _written.Add((at, sizeof(T)));
        *(T*)at = value;
    }

    internal static void Bytes(nint at, ReadOnlySpan<byte> bytes)
    {
        if (at >= Image && at < Image + 0x3000000) _written.Add((at, bytes.Length));
        bytes.CopyTo(new Span<byte>((void*)at, bytes.Length));
    }

    /// <summary>A NUL-ended ASCII string in a block of its own of at least 256 bytes, for readers
    /// that read a fixed span.</summary>
    internal static nint Text(string s)
    {
        nint p = Alloc(Math.Max(256, s.Length + 1));
        Bytes(p, Encoding.ASCII.GetBytes(s));
        return p;
    }

    /// <summary>Puts a task on the game's task list and returns its work block, filled by
    /// <paramref name="fill"/> before the task goes on the list, so no reader sees it half laid out.</summary>
    internal static nint AddTask(string name, int workSize = 0x4000, nint function = 0, Action<nint>? fill = null)
    {
        nint node = Alloc(136), work = Alloc(workSize);
        Write(node + 24, Text(name));
        Write(node + 48, function);
        Write(node + TaskRegistry.OffWork, work);
        fill?.Invoke(work);
        Write(node + NodeLink, *(nint*)(Image + FirstList));
        Write(Image + FirstList, node);
        return work;
    }

    /// <summary>A loaded table (FtdTable) at <paramref name="slot"/>: offset 0x20 at +0x10, the row
    /// count 8 past it, rows of <paramref name="stride"/> bytes 16 past it. Returns the first row.</summary>
    internal static nint Ftd(nint slot, int stride, params string[] rows)
    {
        var b = Alloc(0x30 + rows.Length * stride + 256);
        Write(b + 0x10, 0x20);
        Write(b + 0x28, rows.Length);
        for (var i = 0; i < rows.Length; i++) Bytes(b + 0x30 + i * stride, Encoding.ASCII.GetBytes(rows[i]));
        Write(slot, b);
        return b + 0x30;
    }

    /// <summary>Names in one of ItemText's sections (its id table, id count and strings, at the
    /// slots ItemText reads), so index n is names[n].</summary>
    internal static void Names(int section, params string[] names)
    {
        var (ids, count, strings) = (((int, int, int)[])typeof(ItemText)
            .GetField("Sections", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)[section];
        nint table = Alloc(names.Length * 2), text = Alloc(names.Length * 64);
        for (var i = 0; i < names.Length; i++)
        {
            Write(table + i * 2, (ushort)(i * 64));
            Bytes(text + i * 64, Encoding.ASCII.GetBytes(names[i]));
        }
        Write(Image + count, (ushort)names.Length);
        Write(Image + ids, table);
        Write(Image + strings, text);
    }

    /// <summary>Runs a test that lays out a screen: the mod is up, the readers have seen the last
    /// test's screen go, and what was said before is dropped; the screen is cleared afterwards.</summary>
    internal static void Screen(Action test)
    {
        _ = ModStart.Loader;
        Thread.Sleep(150);
        ModStart.Spoken();
        try { test(); }
        finally { Reset(); }
    }

    /// <summary>
    /// Waits for the started mod (ModStart) to say a line containing <paramref name="text"/> and
    /// returns it, or null when none came in time. Lines said before it are passed over; call
    /// ModStart.Spoken() first to drop what was said before the test.
    /// </summary>
    internal static string? Said(string text, int timeoutMs = 5000)
    {
        var until = Environment.TickCount64 + timeoutMs;
        do
        {
            foreach (var line in ModStart.Spoken())
                if (line.Contains(text, StringComparison.Ordinal)) return line;
            Thread.Sleep(20);
        } while (Environment.TickCount64 < until);
        return null;
    }

    /// <summary>Empties the task lists and zeroes everything written into the image.</summary>
    internal static void Reset()
    {
        foreach (var (at, size) in _written) new Span<byte>((void*)at, size).Clear();
        _written.Clear();
        *(nint*)(Image + FirstList) = 0;
        *(nint*)(Image + SecondList) = 0;
    }
}
