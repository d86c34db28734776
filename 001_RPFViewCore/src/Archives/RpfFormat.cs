using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace RPFView.Core.Archives
{
    /// <summary>Defines GTA V and RDR RPF directory constants.</summary>
    internal static class RpfFormat
    {
        public const uint Magic = 0x52504637; // RPF7
        public const uint DirectoryMarker = 0x7fffff00;
        public const int HeaderSize = 0x10;
        public const int EntrySize = 0x10;
        public const int BlockSize = 0x200;
        public const uint ResourceSizeMarker = 0xFFFFFF;
        public const uint MaxCompressedSize = 0xFFFFFF;
        public const int MaxNamesLength = 0x10000;
        public const uint MaxBinaryOffset = 0x7FFFFE;
        public const uint MaxResourceOffset = 0x7FFFFF;
        public const uint MaxEntryCount = 0x1000000;
        public static readonly Encoding NameEncoding = Encoding.Latin1;

        /// <summary>
        /// Rounds up to the next 512-byte boundary, so 513 becomes 1024, while 512 and 0 are
        /// unchanged.
        /// </summary>
        public static long Align(long value) => (value + BlockSize - 1) & ~(long)(BlockSize - 1);

        public static bool IsRpfName(string name)
            => name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase);

        public static bool IsArchiveFileName(ReadOnlySpan<char> name)
            => name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".img", StringComparison.OrdinalIgnoreCase);

        /// <summary>Decodes a resource size spread across bytes 2, 5, 7 and 14 of a header.</summary>
        public static uint ReadLargeResourceSize(ReadOnlySpan<byte> header) =>
            header[7] | ((uint)header[14] << 8) | ((uint)header[5] << 16) | ((uint)header[2] << 24);

        /// <summary>Writes the resource size spread back into bytes 2, 5, 7 and 14 of a header.</summary>
        public static void WriteLargeResourceSize(Span<byte> header, uint size)
        {
            header[7] = (byte)size;
            header[14] = (byte)(size >> 8);
            header[5] = (byte)(size >> 16);
            header[2] = (byte)(size >> 24);
        }

        /// <summary>Writes the 16-byte header a file with the RSC7 signature must start with.</summary>
        public static void WriteRsc7Header(Span<byte> header, uint systemFlags, uint graphicsFlags)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(header, RPFView.Core.Resources.ResourceFile.Rsc7Magic); // RSC7
            // The version word is derived from the flags, so callers cannot write a header whose
            // version disagrees with them.
            BinaryPrimitives.WriteUInt32LittleEndian(header[4..],
                (uint)RPFView.Core.Resources.ResourceFlags.GetVersion(systemFlags, graphicsFlags));
            BinaryPrimitives.WriteUInt32LittleEndian(header[8..], systemFlags);
            BinaryPrimitives.WriteUInt32LittleEndian(header[12..], graphicsFlags);
        }

        /// <summary>
        /// Validates an entry name: nonempty, at most 255 characters, no surrounding whitespace,
        /// Latin-1 without control characters or the punctuation a path is made of.
        /// </summary>
        public static void ValidateEntryName(string name, string paramName = "name")
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Entry names cannot be empty.", paramName);
            if (name.Length > 255)
                throw new ArgumentException($"Entry name '{name[..32]}...' is longer than 255 characters.", paramName);
            // These names would resolve to the current or parent directory in a path.
            if (name is "." or "..")
                throw new ArgumentException($"'{name}' is not a valid entry name.", paramName);
            if (char.IsWhiteSpace(name[0]) || char.IsWhiteSpace(name[^1]))
                throw new ArgumentException($"Entry name '{name}' cannot start or end with whitespace.", paramName);

            foreach (char c in name)
            {
                // Characters above 0xFF are rejected because they cannot be encoded in the Latin-1
                // NameEncoding. The listed punctuation is rejected as path or wildcard syntax.
                if (c is < ' ' or > (char)0xFF || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|')
                    throw new ArgumentException(
                        $"Entry name '{name}' contains the invalid character '{(c >= ' ' ? c.ToString() : $"\\x{(int)c:X2}")}'.",
                        paramName);
            }
        }
    }

    /// <summary>
    /// Compares entry names position by position, ignoring ASCII case, with a shorter prefix first.
    /// </summary>
    internal sealed class RpfNameComparer : IComparer<string>
    {
        public static readonly RpfNameComparer Instance = new();

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x is null)
                return -1;
            if (y is null)
                return 1;

            int length = Math.Min(x.Length, y.Length);
            for (int i = 0; i < length; i++)
            {
                // Only ASCII letters fold. Latin-1 letters such as accented capitals compare by
                // code unit, so this order must match the one used when the archive was sorted.
                int a = Lower(x[i]), b = Lower(y[i]);
                if (a != b)
                    return a - b;
            }
            // After an equal prefix the shorter name sorts first, so "ab" comes before "abc".
            return x.Length - y.Length;
        }

        private static int Lower(char c) => c is >= 'A' and <= 'Z' ? c + 32 : c;
    }

    /// <summary>A seekable byte source an archive is read from.</summary>
    internal abstract class RpfDataSource : IDisposable
    {
        public abstract long Length { get; }
        public abstract void ReadExactly(long offset, Span<byte> buffer);
        public abstract void Dispose();
    }
}
