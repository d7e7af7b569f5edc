/*
 * Pairs a Dictionary used for lookup with a List holding keys in the order they were first set.
 * Enumeration and Values walk that list. No member removes keys, so both collections hold the same
 * keys.
 */
using System.Collections.Generic;

public class OrderedDictionary<_Key, _Value> : IEnumerable<KeyValuePair<_Key, _Value>>
{
	Dictionary<_Key, _Value> _items;
	List<_Key> _keys;

	public OrderedDictionary(IEqualityComparer<_Key> comparer=null)
	{
		if (comparer==null)
			_items=new Dictionary<_Key, _Value>();
		else
			_items=new Dictionary<_Key, _Value>(comparer);
		_keys=new List<_Key>();
	}

	public _Value this[_Key key] {
		// A missing key throws, as the Dictionary indexer does.
		get {return _items[key];}
		set
		{
			// A key is appended only on its first assignment, so overwriting a value keeps the
			// key's original position.
			if (!_items.ContainsKey(key))
				_keys.Add(key);
			_items[key]=value;
		}
	}

	public IEnumerator<KeyValuePair<_Key, _Value>> GetEnumerator()
	{
		foreach (var key in _keys)
			yield return new KeyValuePair<_Key, _Value>(key, _items[key]);
	}

	public bool TryGetValue(_Key key, out _Value value)
	{
		return _items.TryGetValue(key, out value);
	}

	public IEnumerable<_Value> Values
	{
		get
		{
			foreach (var key in _keys)
			{
				_Value v;
				if (_items.TryGetValue(key, out v))
					yield return v;
			}
		}
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public int Count {get {return _items.Count;}}
}
