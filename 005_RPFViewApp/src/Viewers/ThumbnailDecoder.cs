using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using RPFView.Textures;

namespace RPFView.App.Viewers
{
    /// <summary>
    /// Background decoder feeding TextureViewer list thumbnails, using at most two workers.
    /// Pending requests are decoded newest-first, so the rows that most recently asked for
    /// a thumbnail (the ones on screen) are served before older ones.
    /// </summary>
    internal sealed class ThumbnailQueue : IDisposable
    {
        private const int MaxWorkers = 2;

        private readonly int _size;
        private readonly List<TextureListItem> _pending = new();
        private readonly CancellationTokenSource _cts = new();
        private readonly object _lock = new();
        private int _workers;

        public ThumbnailQueue(int size) => _size = size;

        /// <summary>
        /// A new worker starts only while fewer than two are running. A running worker keeps
        /// draining the list, so an item added while all workers are busy is still served.
        /// </summary>
        public void Request(TextureListItem item)
        {
            lock (_lock)
            {
                // Requests after Dispose are ignored.
                if (_cts.IsCancellationRequested)
                {
                    return;
                }
                _pending.Add(item);
                if (_workers >= MaxWorkers)
                {
                    return;
                }
                _workers++;
            }
            _ = Task.Run(Work);
        }

        private void Work()
        {
            while (true)
            {
                TextureListItem item;
                lock (_lock)
                {
                    if (_pending.Count == 0 || _cts.IsCancellationRequested)
                    {
                        // The count drops under the same lock Request uses, so no item is ever
                        // left pending without a worker.
                        _workers--;
                        break;
                    }
                    // The last item taken is the newest. An item requested twice is decoded twice.
                    item = _pending[^1];
                    _pending.RemoveAt(_pending.Count - 1);
                }

                try
                {
                    BitmapSource thumbnail = TextureImaging.DecodeThumbnail(item.Texture, _size);
                    // Results that finish after Dispose are dropped. The decode itself is not
                    // interrupted.
                    if (!_cts.IsCancellationRequested)
                    {
                        item.CompleteThumbnail(thumbnail, null);
                    }
                }
                catch (Exception ex)
                {
                    if (!_cts.IsCancellationRequested)
                    {
                        item.CompleteThumbnail(null, ViewerUtil.Describe(ex));
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _cts.Cancel();
                _pending.Clear();
            }
        }
    }

    /// <summary>A file entry exchanged with the host.</summary>
    public sealed record HostFile(string Name, string VirtualPath, long Size);

    /// <summary>An image supplied by the host as BGRA pixel data.</summary>
    public sealed record HostImage(byte[] Bgra, int Width, int Height);
}
