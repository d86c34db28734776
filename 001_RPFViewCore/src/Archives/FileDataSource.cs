using System;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace RPFView.Core.Archives;

/// <summary>
/// Random-access source backed by a file. The handle is opened for random access and shared
/// for reading, writing and deletion, and reads go through <see cref="RandomAccess"/> at
/// explicit offsets.
/// </summary>
internal sealed class FileDataSource : RpfDataSource
{
    private SafeFileHandle? _handle;
    private long _length;
    private FileStamp _stamp;

    public FileDataSource(string path)
    {
        Path = path;
        Open();
    }

    public string Path { get; }

    public override long Length => this._length;

    public bool IsOpen => this._handle is { IsClosed: false };

    public override void ReadExactly(long offset, Span<byte> buffer)
    {
        SafeFileHandle? handle = this._handle;
        if (handle is null)
        {
            throw new ObjectDisposedException(this.Path, "The archive file is closed.");
        }

        // Offset plus length is checked against the length recorded at open time, not the live
        // file size, so a file that grew since then still refuses reads past the old end.
        if (offset < 0 || offset + buffer.Length > this._length)
        {
            throw new InvalidDataException(
                $"Read of {buffer.Length:N0} bytes at {offset:N0} is beyond the end of '{System.IO.Path.GetFileName(this.Path)}'.");
        }

        // RandomAccess.Read may return fewer bytes than asked; the loop keeps reading until the
        // span is full, and a zero return means the file shrank underneath the open handle.
        while (buffer.Length > 0)
        {
            int read = RandomAccess.Read(handle, buffer, offset);
            if (read <= 0)
            {
                throw new InvalidDataException($"Unexpected end of '{System.IO.Path.GetFileName(this.Path)}' at {offset:N0}.");
            }

            buffer = buffer[read..];
            offset += read;
        }
    }

    /// <summary>
    /// Closes the handle without leaving the object unable to reopen itself.
    /// </summary>
    public void Close() => Interlocked.Exchange(ref this._handle, null)?.Dispose();

    /// <summary>Opens the handle again and records the file's length and stamp.</summary>
    public void Open()
    {
        // Any previous handle is released first so that calling Open twice never leaks one.
        this.Close();
        SafeFileHandle handle = this.OpenHandle();
        try
        {
            this._stamp = FileStamp.Read(handle);
            this._length = RandomAccess.GetLength(handle);
        }
        catch
        {
            // The handle is only published after the stamp and length are read; on failure it is
            // disposed and the previous state stays closed.
            handle.Dispose();
            throw;
        }

        this._handle = handle;
    }

    /// <summary>
    /// Closes and immediately reopens the handle, keeping the recorded length and stamp.
    /// </summary>
    public void Reopen()
    {
        // Length and stamp are deliberately not refreshed, so DescribeChange still compares
        // against the file as first opened.
        this.Close();
        this._handle = this.OpenHandle();
    }

    private SafeFileHandle OpenHandle()
    {
        return File.OpenHandle(
            this.Path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            FileOptions.RandomAccess);
    }

    /// <summary>
    /// When the source file has been changed, modified, moved or deleted after it was opened,
    /// this describes the situation; <c>null</c> when it still matches what was opened.
    /// </summary>
    public string? DescribeChange()
    {
        SafeFileHandle? handle = this._handle;
        if (handle is null)
        {
            return "the file is no longer open";
        }

        FileStamp current;
        try
        {
            current = FileStamp.Read(handle);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return "the file is no longer open";
        }

        // Size is compared before write time because a size change gives the more specific
        // message.
        if (current.Length != this._stamp.Length)
        {
            return $"its size changed from {this._stamp.Length:N0} to {current.Length:N0} bytes";
        }

        if (current.LastWriteTimeUtc != this._stamp.LastWriteTimeUtc)
        {
            return "it was modified";
        }

        // The handle can still point at a file that was renamed or replaced; opening the path
        // again shows whether the name now refers to a different file.
        try
        {
            using SafeFileHandle at = File.OpenHandle(
                this.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            FileStamp target = FileStamp.Read(at);
            if (!target.IsSameFile(this._stamp))
            {
                return "it was replaced by another file";
            }
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return "it was moved or deleted";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The path cannot be checked right now; it is not reported as changed.
        }

        // Reaching here means the handle's file matches the stamp and the path either still names
        // it or could not be checked.
        return null;
    }

    public override void Dispose() => this.Close();
}
