namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// A thread-safe least-recently-used cache bounded by the summed size of its values: setting a
/// value evicts the least recently used others until the total fits the budget again.
/// </summary>
internal sealed class BoundedLruCache<TKey, TValue> where TKey : notnull
{
    private readonly object _gate = new();
    private readonly long _maxSize;
    private readonly Func<TValue, long> _sizeOf;
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long Size)>> _entries;
    private readonly LinkedList<(TKey Key, TValue Value, long Size)> _recency = new();
    private long _totalSize;

    public BoundedLruCache(long maxSize, Func<TValue, long> sizeOf, IEqualityComparer<TKey> comparer)
    {
        _maxSize = maxSize;
        _sizeOf = sizeOf;
        _entries = new Dictionary<TKey, LinkedListNode<(TKey, TValue, long)>>(comparer);
    }

    public bool TryGet(TKey key, out TValue value)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var node))
            {
                _recency.Remove(node);
                _recency.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
            value = default!;
            return false;
        }
    }

    public void Set(TKey key, TValue value)
    {
        long size = _sizeOf(value);
        lock (_gate)
        {
            if (_entries.Remove(key, out var existing))
            {
                _recency.Remove(existing);
                _totalSize -= existing.Value.Size;
            }
            _entries[key] = _recency.AddFirst((key, value, size));
            _totalSize += size;
            // The value just set is never evicted, so one value over the budget stays until the next set.
            while (_totalSize > _maxSize && _recency.Last != _recency.First)
            {
                var oldest = _recency.Last!;
                _recency.RemoveLast();
                _entries.Remove(oldest.Value.Key);
                _totalSize -= oldest.Value.Size;
            }
        }
    }
}
