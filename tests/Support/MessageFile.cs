using System.Buffers.Binary;
using System.Text;

namespace p5r.accessibility.Tests.Support;

/// <summary>
/// A game message file (bmd) as the text readers walk it: its size at +4, its message count at +24, a (kind,
/// offset) pair per message from +32 with each offset counted from its own field, the speaker table's offset
/// and count after the pairs, then the records. A message (kind 0) is a 24-byte name, its page count at +24,
/// its speaker at +26, the page offsets from +28 and the text size (big-endian); a choice (kind 1) has its
/// option count at +26 and the option offsets from +32.
/// </summary>
internal static class MessageFile
{
    internal sealed record Message(string Name, byte[][] Pages, int Kind = 0, int Speaker = 0);

    /// <summary>Plain text as the game stores it: ASCII ended by a zero.</summary>
    internal static byte[] Text(string s) => [.. Encoding.ASCII.GetBytes(s), 0];

    /// <summary>Lays the file out in its own block; returns it and each record's address.</summary>
    internal static (nint File, nint[] Records) Write(string[] speakers, params Message[] messages)
    {
        var b = new byte[4096];
        int end = 32 + messages.Length * 8 + 8, pairs = 32;
        void Put(int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), value);
        var records = new int[messages.Length];
        for (var m = 0; m < messages.Length; m++)
        {
            var (name, pages, kind, speaker) = messages[m];
            int at = records[m] = end, first = kind == 1 ? 32 : 28;
            Encoding.ASCII.GetBytes(name).CopyTo(b, at);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at + (kind == 1 ? 26 : 24)), (ushort)pages.Length);
            if (kind == 0) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at + 26), (ushort)speaker);
            end = at + first + pages.Length * 4 + 4;
            for (var p = 0; p < pages.Length; p++)
            {
                Put(at + first + p * 4, end - (at + first + p * 4));
                pages[p].CopyTo(b, end);
                end += pages[p].Length;
            }
            BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(at + first + pages.Length * 4), end - (at + first + pages.Length * 4 + 4));
            Put(pairs + m * 8, kind);
            Put(pairs + m * 8 + 4, at - (pairs + m * 8 + 4));
        }
        int header = pairs + messages.Length * 8, table = end;
        Put(header, table - header);
        Put(header + 4, speakers.Length);
        end += speakers.Length * 4;
        for (var s = 0; s < speakers.Length; s++)
        {
            Put(table + s * 4, end - (table + s * 4));
            end += Encoding.ASCII.GetBytes(speakers[s], b.AsSpan(end)) + 1;
        }
        Put(4, end);
        Put(24, messages.Length);
        var file = Game.Alloc(end);
        Game.Bytes(file, b.AsSpan(0, end));
        return (file, records.Select(r => file + r).ToArray());
    }

    /// <summary>A file of nameless one-page messages, one a text.</summary>
    internal static nint Plain(params string[] texts) => Write([], [.. texts.Select(t => new Message("", [Text(t)]))]).File;

    /// <summary>Puts a context whose file is <paramref name="file"/> (at +8) in slot
    /// <paramref name="slot"/> of the game's context registry; returns the context.</summary>
    internal static nint Register(int slot, nint file)
    {
        var context = Game.Alloc(0x400);
        Game.Write(context + 8, file);
        Game.Write(Game.Image + 0x2952E78 + slot * 64, context);
        return context;
    }
}
