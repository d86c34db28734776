/*
 * Serves random-access reads from an in-memory byte array, rejecting any read that would run past
 * its end and otherwise copying the requested range out.
 */
using System;
using System.IO;

namespace RPFView.Core.Archives;

/// <summary>Random-access source backed by a byte array.</summary>
internal sealed class MemoryDataSource : RpfDataSource
{
    private byte[] _data;

    public MemoryDataSource(byte[] data)
    {
        // The caller's array is kept by reference rather than copied.
        this._data = data;
    }

    public override long Length => this._data.Length;

    public override void ReadExactly(long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset + buffer.Length > this._data.Length)
        {
            throw new InvalidDataException(
                $"Read of {buffer.Length:N0} bytes at {offset:N0} is beyond the end of the data.");
        }

        // The check above keeps offset within the array's length, so the cast to int cannot
        // overflow.
        this._data.AsSpan((int)offset, buffer.Length).CopyTo(buffer);
    }

    public override void Dispose()
    {
    }
}
