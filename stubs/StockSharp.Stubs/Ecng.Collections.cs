// Stand-in for Ecng.Collections (vendor library, not available): only the members the installer calls.
using System.Collections;

namespace Ecng.Collections;

public class SynchronizedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
{
	private readonly Dictionary<TKey, TValue> _inner = [];

	private T Sync<T>(Func<Dictionary<TKey, TValue>, T> func)
	{
		lock (this)
			return func(_inner);
	}

	public TValue this[TKey key]
	{
		get => Sync(d => d[key]);
		set => Sync(d => d[key] = value);
	}

	public ICollection<TKey> Keys => Sync(d => d.Keys.ToArray());
	public ICollection<TValue> Values => Sync(d => d.Values.ToArray());
	public int Count => Sync(d => d.Count);
	public bool IsReadOnly => false;

	public void Add(TKey key, TValue value) => Sync(d => { d.Add(key, value); return 0; });
	public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
	public void Clear() => Sync(d => { d.Clear(); return 0; });
	public bool Contains(KeyValuePair<TKey, TValue> item) => Sync(d => ((ICollection<KeyValuePair<TKey, TValue>>)d).Contains(item));
	public bool ContainsKey(TKey key) => Sync(d => d.ContainsKey(key));
	public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => Sync(d => { ((ICollection<KeyValuePair<TKey, TValue>>)d).CopyTo(array, arrayIndex); return 0; });
	public bool Remove(TKey key) => Sync(d => d.Remove(key));
	public bool Remove(KeyValuePair<TKey, TValue> item) => Sync(d => ((ICollection<KeyValuePair<TKey, TValue>>)d).Remove(item));

	public bool TryGetValue(TKey key, out TValue value)
	{
		lock (this)
			return _inner.TryGetValue(key, out value);
	}

	public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => Sync(d => d.ToList()).GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// This stub adds nothing to its base, while the Ecng class also keeps cached arrays of its keys,
/// values and pairs.
/// </summary>
public class CachedSynchronizedDictionary<TKey, TValue> : SynchronizedDictionary<TKey, TValue>
{
}

public static class CollectionHelper
{
	public static IEnumerable<T> RemoveWhere<T>(this ICollection<T> collection, Func<T, bool> filter)
	{
		var removed = collection.Where(filter).ToArray();

		foreach (var item in removed)
			collection.Remove(item);

		return removed;
	}

	public static TResult SyncGet<TCollection, TResult>(this TCollection collection, Func<TCollection, TResult> func)
		where TCollection : class
	{
		lock (collection)
			return func(collection);
	}

	public static TValue SafeAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> handler, out bool isNew)
	{
		lock (dictionary)
		{
			isNew = !dictionary.TryGetValue(key, out var value);

			if (isNew)
				dictionary.Add(key, value = handler(key));

			return value;
		}
	}

	public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
	{
		foreach (var item in items)
			collection.Add(item);
	}
}
