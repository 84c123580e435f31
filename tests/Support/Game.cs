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

    /// <summary>A NUL-ended ASCII string in its own block.</summary>
    internal static nint Text(string s)
    {
        nint p = Alloc(s.Length + 1);
        Bytes(p, Encoding.ASCII.GetBytes(s));
        return p;
    }

    /// <summary>Puts a task on the game's task list and returns its work block.</summary>
    internal static nint AddTask(string name, int workSize = 0x4000, nint function = 0)
    {
        nint node = Alloc(136), work = Alloc(workSize);
        Write(node + 24, Text(name));
        Write(node + 48, function);
        Write(node + TaskRegistry.OffWork, work);
        Write(node + NodeLink, *(nint*)(Image + FirstList));
        Write(Image + FirstList, node);
        return work;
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
