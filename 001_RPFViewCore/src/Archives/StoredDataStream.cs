using System;
using System.IO;

namespace RPFView.Core.Archives
{
    /// <summary>Compile surface only; the Core work replaces it.</summary>
    internal sealed class StoredDataStream : Stream
    {
        public StoredDataStream(RpfDataSource source, long offset, long length, BlockTransform? decryptor) => throw new NotImplementedException();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotImplementedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
