// Stand-in for the CriFsV2Lib package (reading the game's CPK archives), written from its one
// caller, Native/GameDataFiles.cs: the types and members it uses. It reads the CPK container itself,
// written from the documented file format. What it can't read, a compressed entry or an encrypted
// @UTF table, it refuses with an exception naming the entry or the table.
namespace CriFsV2Lib.Definitions
{
    public enum KnownDecryptionFunction
    {
        P5R
    }

    /// <summary>Decrypts an archive entry's bytes in place.</summary>
    public unsafe delegate void InPlaceDecryptionFunction(byte* data, int dataLength);
}

namespace CriFsV2Lib.Definitions.Structs
{
    /// <summary>One entry of a CPK archive's table of contents.</summary>
    public struct CpkFile
    {
        public string? Directory;
        public string FileName;
        public long FileOffset;
        public int FileSize;
        public int ExtractSize;
    }
}

namespace CriFsV2Lib.Definitions.Utilities
{
    /// <summary>A rented byte buffer holding an extracted entry; returned on Dispose.</summary>
    public sealed class ArrayRental : IDisposable
    {
        private byte[]? _array;
        private readonly int _count;

        public ArrayRental(int count)
        {
            _array = System.Buffers.ArrayPool<byte>.Shared.Rent(count);
            _count = count;
        }

        public Span<byte> Span => _array.AsSpan(0, _count);

        public void Dispose()
        {
            if (_array != null) System.Buffers.ArrayPool<byte>.Shared.Return(_array);
            _array = null;
        }
    }
}

namespace CriFsV2Lib
{
    using CriFsV2Lib.Definitions;

    public sealed class CriFsLib
    {
        public static CriFsLib Instance { get; } = new();

        /// <summary>
        /// Null: this stand-in holds no decoder for any game's encryption, so it hands out none. Entries are read
        /// as they are stored; the TOC marks no entry as encrypted, so an encrypted one would come out as stored.
        /// </summary>
        public InPlaceDecryptionFunction? GetKnownDecryptionFunction(KnownDecryptionFunction game) => null;
    }
}

namespace CriFsV2Lib.Utilities.Parsing
{
    using System.Buffers.Binary;
    using System.Text;
    using CriFsV2Lib.Definitions;
    using CriFsV2Lib.Definitions.Structs;
    using CriFsV2Lib.Definitions.Utilities;

    /// <summary>
    /// Reads CRI's CPK container: a "CPK " chunk whose @UTF table gives TocOffset, then a "TOC " chunk whose @UTF
    /// table has a row per entry (DirName, FileName, FileOffset from the TOC chunk, FileSize, ExtractSize). Each
    /// chunk is its 4-byte tag, 12 bytes more, then the table.
    /// </summary>
    public static class CpkHelper
    {
        public static CpkFile[] GetFilesFromStream(Stream stream)
        {
            var header = ReadTable(stream, 0, "CPK ");
            var toc = Convert.ToInt64(header[0].GetValueOrDefault("TocOffset") ?? throw new InvalidDataException("The CPK has no TOC."));
            return ReadTable(stream, toc, "TOC ").Select(r => new CpkFile
            {
                Directory = r.GetValueOrDefault("DirName") as string,
                FileName = r.GetValueOrDefault("FileName") as string ?? "",
                FileOffset = toc + Convert.ToInt64(r["FileOffset"]),
                FileSize = Convert.ToInt32(r["FileSize"]),
                ExtractSize = Convert.ToInt32(r.GetValueOrDefault("ExtractSize") ?? r["FileSize"]),
            }).ToArray();
        }

        /// <summary>Refuses an entry it can't read as stored: a compressed one (CRILAYLA).</summary>
        public static unsafe ArrayRental ExtractFile(in CpkFile file, Stream stream, InPlaceDecryptionFunction? decrypt = null)
        {
            var rental = new ArrayRental(file.FileSize);
            stream.Position = file.FileOffset;
            stream.ReadExactly(rental.Span);
            if (file.ExtractSize != file.FileSize || rental.Span.StartsWith("CRILAYLA"u8))
            {
                rental.Dispose();
                throw new NotSupportedException($"{file.Directory}/{file.FileName} is compressed: this CPK reader reads only entries stored plain.");
            }
            if (decrypt != null)
                fixed (byte* p = rental.Span) decrypt(p, file.FileSize);
            return rental;
        }

        /// <summary>
        /// An @UTF table, big-endian: size, version, the offsets (from byte 8) of rows, string pool and data, the
        /// table's name, column and row counts, row width, then per column a flags byte (0x10 named, 0x20 value in
        /// the schema, 0x40 value in each row; low nibble the type) and its name's offset in the string pool.
        /// </summary>
        private static List<Dictionary<string, object?>> ReadTable(Stream stream, long at, string tag)
        {
            var head = new byte[24];
            stream.Position = at;
            stream.ReadExactly(head);
            if (Encoding.ASCII.GetString(head, 0, 4) != tag) throw new InvalidDataException($"No '{tag}' chunk at {at}.");
            if (Encoding.ASCII.GetString(head, 16, 4) != "@UTF") throw new InvalidDataException($"The '{tag}' table is encrypted or damaged: this CPK reader reads plain @UTF tables only.");
            var t = new byte[8 + BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20))];
            stream.Position = at + 16;
            stream.ReadExactly(t);
            int U16(int o) => BinaryPrimitives.ReadUInt16BigEndian(t.AsSpan(o));
            int U32(int o) => BinaryPrimitives.ReadInt32BigEndian(t.AsSpan(o));
            int rowsAt = 8 + U16(10), strings = 8 + U32(12), data = 8 + U32(16);
            int columns = U16(24), width = U16(26), rowCount = U32(28);
            string Str(int o) { var s = t.AsSpan(strings + o); return Encoding.UTF8.GetString(s[..s.IndexOf((byte)0)]); }
            // A value of type `type` at o, and its size.
            (object? v, int n) Value(int type, int o) => type switch
            {
                0 => (t[o], 1), 1 => ((sbyte)t[o], 1), 2 => (U16(o), 2), 3 => (BinaryPrimitives.ReadInt16BigEndian(t.AsSpan(o)), 2),
                4 => ((uint)U32(o), 4), 5 => (U32(o), 4), 6 or 7 => (BinaryPrimitives.ReadInt64BigEndian(t.AsSpan(o)), 8),
                8 => (BinaryPrimitives.ReadSingleBigEndian(t.AsSpan(o)), 4), 0xA => (Str(U32(o)), 4),
                0xB => (t.AsSpan(data + U32(o), U32(o + 4)).ToArray(), 8),
                _ => throw new InvalidDataException($"The '{tag}' table has a column of unknown type {type}."),
            };
            var schema = new List<(string name, int flags, object? constant)>();
            for (int c = 0, o = 32; c < columns; c++)
            {
                int flags = t[o];
                var name = (flags & 0x10) != 0 ? Str(U32(o + 1)) : "";
                o += 5;
                object? constant = null;
                if ((flags & 0x20) != 0) { var (v, n) = Value(flags & 0xF, o); constant = v; o += n; }
                schema.Add((name, flags, constant));
            }
            var rows = new List<Dictionary<string, object?>>();
            for (int r = 0; r < rowCount; r++)
            {
                var row = new Dictionary<string, object?>();
                var o = rowsAt + r * width;
                foreach (var (name, flags, constant) in schema)
                {
                    if ((flags & 0x40) == 0) { row[name] = constant; continue; }
                    var (v, n) = Value(flags & 0xF, o);
                    row[name] = v;
                    o += n;
                }
                rows.Add(row);
            }
            return rows;
        }
    }
}
