/*
 * Serves a stored file's bytes in order from an RpfDataSource, reading up to 64 KiB at a time and
 * decrypting each chunk in place before handing any of it out. Read fetches a new chunk only once
 * the previous one is used up, then copies what fits; seeking, length and writing are unsupported.
 */
using System;
using System.IO;

namespace RPFView.Core.Archives
{
    /// <summary>
    /// A forward-only read stream over <c>source[offset, offset + length)</c>. Data is read in 16-byte-aligned
    /// chunks (counted from <c>offset</c>) so that the decryptor always sees whole blocks; a trailing partial
    /// block passes through unchanged.
    /// </summary>
    internal sealed class StoredDataStream : Stream
    {
        private const int ChunkSize = 64 * 1024;

        private readonly RpfDataSource _source;
        private readonly long _offset;
        private readonly long _length;
        private readonly BlockTransform? _decryptor;
        private readonly byte[] _chunk;
        /// <summary>
        /// Counts bytes already fetched from the source, not bytes returned; _chunkStart.._chunkEnd
        /// is the unread part of _chunk.
        /// </summary>
        private long _position;
        private int _chunkStart;
        private int _chunkEnd;

        public StoredDataStream(RpfDataSource source, long offset, long length, BlockTransform? decryptor)
        {
            _source = source;
            _offset = offset;
            _length = length;
            _decryptor = decryptor;
            // Length 5 gives a 16-byte buffer (only 5 are read), 100000 gives 65536.
            _chunk = new byte[(int)Math.Min(ChunkSize, Math.Max(16, length))];
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            if (_chunkStart == _chunkEnd)
            {
                long left = _length - _position;
                // An empty buffer returns 0 without fetching, so it never consumes a chunk.
                if (left <= 0 || buffer.Length == 0)
                    return 0;

                // Every chunk but the last is a multiple of 16 bytes, so blocks never straddle two chunks.
                int size = (int)Math.Min(_chunk.Length, left);
                Span<byte> chunk = _chunk.AsSpan(0, size);
                _source.ReadExactly(_offset + _position, chunk);
                // For a 70005-byte file the second chunk is 4469 bytes: 279 whole blocks plus 5
                // trailing bytes.
                _decryptor?.Invoke(chunk);
                _position += size;
                _chunkStart = 0;
                _chunkEnd = size;
            }

            // A call may return fewer bytes than asked, at most the rest of the current chunk, so
            // callers must loop.
            int copied = Math.Min(buffer.Length, _chunkEnd - _chunkStart);
            _chunk.AsSpan(_chunkStart, copied).CopyTo(buffer);
            _chunkStart += copied;
            return copied;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
