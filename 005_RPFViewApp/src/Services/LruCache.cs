namespace RPFView.App.Services;

/// <summary>
/// Thread-safe least-recently-used cache bounded both by entry count and by a total weight
/// (for example bytes of texture data).
/// </summary>
public sealed class LruCache<TKey, TValue> where TKey : notnull
{
    private readonly object _gate = new();
    /// <summary>
    /// Map and list share the same nodes: every key in the map has exactly one node in the list.
    /// The front of the list is the most recently used entry and the back is evicted first.
    /// </summary>
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long Weight)>> _map;
    private readonly LinkedList<(TKey Key, TValue Value, long Weight)> _order = new();
    private readonly Func<TValue, long> _weigher;
    /// <summary>
    /// Sum of the weights stored in the nodes, not re-weighed values.
    /// </summary>
    private long _totalWeight;

    /// <param name="maxCount">Maximum number of entries.</param>
    /// <param name="maxWeight">Maximum total weight (for example total bytes).</param>
    public LruCache(int maxCount, long maxWeight, Func<TValue, long>? weigher = null,
                    IEqualityComparer<TKey>? comparer = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxCount, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxWeight, 1);
        MaxCount = maxCount;
        MaxWeight = maxWeight;
        // Without a weigher every entry weighs 1, so the weight bound acts as a second count
        // bound.
        _weigher = weigher ?? (_ => 1);
        _map = new(comparer);
    }

    public int MaxCount { get; }

    public long MaxWeight { get; }

    public int Count { get { lock (_gate) return _map.Count; } }

    public long TotalWeight { get { lock (_gate) return _totalWeight; } }

    public bool TryGet(TKey key, out TValue value)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var node))
            {
                // move to the front (most recently used)
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }
        value = default!;
        return false;
    }

    public void Set(TKey key, TValue value)
    {
        // The weigher runs outside the lock. Negative weights are clamped to 0 so they cannot
        // lower the total.
        var weight = Math.Max(0, _weigher(value));
        lock (_gate)
        {
            // A replaced key's old weight is subtracted first, keeping the total equal to the sum
            // of stored entries.
            if (_map.TryGetValue(key, out var existing))
            {
                _order.Remove(existing);
                _totalWeight -= existing.Value.Weight;
                _map.Remove(key);
            }

            var node = _order.AddFirst((key, value, weight));
            _map[key] = node;
            _totalWeight += weight;

            // always keep the most recently inserted entry even if the cache is over budget
            while (_order.Count > 1 && (_order.Count > MaxCount || _totalWeight > MaxWeight))
            {
                // With a weight limit of 100, holding 60 then adding 50 gives 110 and evicts the
                // 60. A single entry of 150 stays alone with a total of 150.
                var last = _order.Last!;
                _order.RemoveLast();
                _map.Remove(last.Value.Key);
                _totalWeight -= last.Value.Weight;
            }
        }
    }

    /// <summary>Removes an entry if present. Returns true when it was found.</summary>
    public bool Remove(TKey key)
    {
        lock (_gate)
        {
            if (!_map.TryGetValue(key, out var node))
                return false;
            _order.Remove(node);
            _map.Remove(key);
            _totalWeight -= node.Value.Weight;
            return true;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _map.Clear();
            _order.Clear();
            _totalWeight = 0;
        }
    }
}
