using System;
using System.IO;

namespace RPFView.Core.Archives
{
    /// <summary>A slice of another source: the bytes of a nested archive inside its parent.</summary>
    internal sealed class SubDataSource : RpfDataSource
    {
        private readonly RpfDataSource _parent;
        private readonly long _offset;
        private readonly long _length;

        public SubDataSource(RpfDataSource parent, long offset, long length)
        {
            _parent = parent;
            _offset = offset;
            _length = length;
        }

        public override long Length => _length;

        public override void ReadExactly(long offset, Span<byte> buffer)
        {
            if (offset < 0 || offset + buffer.Length > _length)
            {
                throw new InvalidDataException(
                    $"Read of {buffer.Length:N0} bytes at {offset:N0} is beyond the end of the nested archive.");
            }

            _parent.ReadExactly(_offset + offset, buffer);
        }

        /// <summary>The parent source belongs to the parent archive, which disposes it.</summary>
        public override void Dispose()
        {
        }
    }
}
