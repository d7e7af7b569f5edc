/*
 * Static helpers that redo common LINQ operations over sequences and arrays, taking the nested
 * Projection delegate where LINQ takes Func. Many of them accept a null source and return an empty
 * sequence, an empty collection, zero, -1 or a default value instead of throwing, but MaxBy,
 * Contains and JoinStrings do not. The iterator methods (Concat, Cast, Select, WhereSelect,
 * CastWhereSelect, Distinct, Range) are lazy, so their null checks and callbacks run only when the
 * caller enumerates them, and again on every enumeration. The array, list, dictionary and count
 * methods are eager. WhereSelectToArray combines WhereSelect with ToArray, and
 * ApplyCollectionChange replays an ObservableCollection change event onto a second list.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections;
using System.Text;

public static class EnumerableHelpers
{
    /// <summary>
    /// Yields every item of each argument in argument order and skips null sequences. Each sequence
    /// is enumerated only when the output reaches it, and a call with no arguments yields nothing.
    /// </summary>
    public static IEnumerable<_Ty> Concat<_Ty>(params IEnumerable<_Ty>[] enumerators)
    {
        foreach (var enumerator in enumerators)
        {
            if (enumerator == null)
                continue;
            foreach (var item in enumerator)
                yield return item;
        }
    }
    /// <summary>
    /// Converts from object enumerators to type given by template parameter.
    /// </summary>
    /// <typeparam name="_DestType">Destination type.</typeparam>
    /// <param name="source">Enumerator.</param>
    /// <returns>New collection.</returns>
    public static IEnumerable<_DestType> Cast<_DestType>(IEnumerable source)
    {
        // Filters by type with 'is' instead of casting each item, so nulls and items of other
        // types are dropped silently rather than throwing. For example, {1, "a", null, 2} cast to
        // int yields 1, 2.
        foreach (object item in source)
            if (item is _DestType)
                yield return (_DestType)item;
    }

    /// <summary>
    /// Converts from object enumerators to type given by template parameter using a conversion delegate.
    /// </summary>
    /// <typeparam name="_SourceType">Source type.</typeparam>
    /// <typeparam name="_DestType">Destination type.</typeparam>
    /// <param name="source">Source collection.</param>
    /// <param name="selector">Conversion procedure.</param>
    /// <returns>New collection.</returns>
    public static IEnumerable<_DestType> Select<_SourceType, _DestType>(IEnumerable<_SourceType> source, Projection<_SourceType, _DestType> selector)
    {
        // This check runs when enumeration starts, not at the call, and a null source gives an
        // empty sequence. The selector runs once per item on each enumeration.
        if (source == null)
            yield break;
        foreach (var item in source)
            yield return selector(item);
    }

    /// <summary>
    /// Eager counterpart of Select: null stays null, an empty array gives an empty array, and
    /// output index i always holds selector(source[i]).
    /// </summary>
    public static _DestType[] SelectToArray<_SourceType, _DestType>(_SourceType[] source, Projection<_SourceType, _DestType> selector)
    {
        if (source == null)
            return null;
        var r = new _DestType[source.Length];
        for (var i = 0; i < source.Length; i++)
            r[i] = selector(source[i]);
        return r;
    }

    /// <summary>
    /// Finds the item with the maximum value.
    /// </summary>
    /// <typeparam name="_SourceType">Type of object</typeparam>
    /// <param name="items">Enumerator</param>
    /// <param name="valueSelector">Function to get value from object</param>
    /// <param name="filter">Optional condition the item must satisfy</param>
    /// <returns>Maximum item</returns>
    public static _SourceType MaxBy<_SourceType>(IEnumerable<_SourceType> items, Projection<_SourceType, int> valueSelector, Projection<_SourceType, bool> filter = null)
    {
        // Starting at int.MinValue with a strict '>' means ties keep the earliest item. An item
        // whose value is exactly int.MinValue can never win, so if nothing passes the filter or
        // every value is int.MinValue, default is returned. For values 3, 7, 7 the first item
        // scoring 7 is returned.
        var maxValue = int.MinValue;
        var maxItem = default(_SourceType);
        foreach (var item in items)
        {
            // A null filter accepts every item. Rejected items are never passed to valueSelector.
            if (filter != null && !filter(item))
                continue;
            var val = valueSelector(item);
            if (val > maxValue)
            {
                maxValue = val;
                maxItem = item;
            }
        }
        return maxItem;
    }

    /// <summary>
    /// The predicate is tested before the selector, so the selector runs only on kept items, and a
    /// null predicate keeps everything.
    /// </summary>
    public static IEnumerable<_DestType> WhereSelect<_SourceType, _DestType>(IEnumerable<_SourceType> source, Projection<_SourceType, _DestType> selector, Projection<_SourceType, bool> predicate)
    {
        if (source == null)
            yield break;
        foreach (var item in source)
            if (predicate == null || predicate(item))
                yield return selector(item);
    }

    public static _DestType[] WhereSelectToArray<_SourceType, _DestType>(IEnumerable<_SourceType> source, Projection<_SourceType, _DestType> selector, Projection<_SourceType, bool> predicate = null)
    {
        // Runs eagerly, and a null source gives an empty array, not null, because WhereSelect
        // yields nothing and ToArray returns an empty array.
        return ToArray(WhereSelect(source, selector, predicate));
    }


    /// <summary>
    /// Works on a non-generic sequence and hands each item to the callbacks as object without any
    /// type check. Type filtering is left to the predicate, which keeps every item when null.
    /// </summary>
    public static IEnumerable<_DestType> CastWhereSelect<_DestType>(IEnumerable source, Projection<object, _DestType> selector, Projection<object, bool> predicate = null)
    {
        if (source == null)
            yield break;
        foreach (var item in source)
            if (predicate == null || predicate(item))
                yield return selector(item);
    }


    public static int CountWhere<_SourceType>(IEnumerable<_SourceType> source, Projection<_SourceType, bool> predicate)
    {
        if (source == null)
            return 0;
        // The predicate is required here. Unlike WhereSelect, a null predicate is not treated as
        // accept-all.
        var result = 0;
        foreach (var item in source)
            if (predicate(item))
                result++;
        return result;
    }

    /// <summary>
    /// A null predicate returns the first item. Enumeration stops at the first match, so later
    /// items are never read. A caller can pass defaultValue as a sentinel to tell "not found" or
    /// "null source" apart from a genuine default item.
    /// </summary>
    public static _SrcType FirstOrDefault<_SrcType>(IEnumerable<_SrcType> source, Projection<_SrcType, bool> predicate, _SrcType defaultValue = default(_SrcType))
    {
        if (source == null)
            return defaultValue;
        foreach (var item in source)
        {
            if (predicate == null || predicate(item))
                return item;
        }
        return defaultValue;
    }

    public static int FindArrayIndex<_SrcType>(_SrcType[] source, Projection<_SrcType, bool> cond)
    {
        // Returns -1 when the array or condition is null or nothing matches. Otherwise it returns
        // the lowest matching index, scanning from 0.
        if (source == null || cond == null)
            return -1;
        for (var itemIndex = 0; itemIndex < source.Length; itemIndex++)
        {
            if (cond(source[itemIndex]))
                return itemIndex;
        }

        return -1;
    }

    public static int FindListIndex<_SrcType>(List<_SrcType> source, Projection<_SrcType, bool> cond)
    {
        // Same rules as FindArrayIndex, indexing the list by position up to its current Count.
        if (source == null || cond == null)
            return -1;
        for (var itemIndex = 0; itemIndex < source.Count; itemIndex++)
        {
            if (cond(source[itemIndex]))
                return itemIndex;
        }

        return -1;
    }

    public static bool Contains<_Type>(IEnumerable<_Type> source, _Type val)
    {
        // A null val is matched by reference comparison to null. Otherwise val.Equals(item)
        // decides, so the override on val's type sets the meaning of equality. A null source
        // throws once enumerated.
        if (val == null)
        {
            foreach (var item in source)
                if (item == null)
                    return true;
        }
        else
        {
            foreach (var item in source)
                if (val.Equals(item))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Converts from any enumerator to an array.
    /// </summary>
    /// <typeparam name="_Type">Type of an item</typeparam>
    /// <param name="source">An enumerator</param>
    /// <returns>An array of items</returns>
    public static _Type[] ToArray<_Type>(IEnumerable<_Type> source)
    {
        // Buffers through a List, and a null source gives an empty array rather than null, unlike
        // SelectToArray.
        var arr = new List<_Type>();
        if (source != null)
            foreach (var item in source)
                arr.Add(item);
        return arr.ToArray();
    }

    public static List<_Type> ToList<_Type>(IEnumerable<_Type> source)
    {
        // Always returns a new list that the caller owns, and it is empty when the source is null.
        var arr = new List<_Type>();
        if (source != null)
            foreach (var item in source)
                arr.Add(item);
        return arr;
    }

    public static bool SequenceEqual<_Type>(IEnumerable<_Type> first, IEnumerable<_Type> second)
    {
        // Two null sequences count as equal, and one null sequence differs from any non-null one.
        if (first == null && second == null)
            return true;
        if (first == null || second == null)
            return false;
        // The using blocks dispose both enumerators on every return path out of the loop.
        using (var firstEnum = first.GetEnumerator())
        using (var secondEnum = second.GetEnumerator())
        {
            while (true)
            {
                // Both enumerators advance every round, so a length difference shows the moment
                // only one moves. For [1,2] against [1,2,3], the third round gives false and true,
                // so the result is false.
                var firstMoved = firstEnum.MoveNext();
                var secondMoved = secondEnum.MoveNext();
                if (!firstMoved && !secondMoved)
                    return true;
                if (!firstMoved || !secondMoved)
                    return false;
                var firstVar = firstEnum.Current;
                var secondVar = secondEnum.Current;
                // Null elements match each other. Otherwise firstVar.Equals decides, so the first
                // sequence's element type sets equality.
                if (firstVar == null && secondVar == null)
                    continue;
                if (firstVar == null || secondVar == null)
                    return false;
                if (!firstVar.Equals(secondVar))
                    return false;
            }
        }
    }

    public static bool IsNullOrEmpty<Ty>(Ty[] obj)
    {
        // A null array and a zero-length array are treated alike.
        return obj == null || obj.Length == 0;
    }

    /// <summary>
    /// Joins objects to the string with separator.
    /// </summary>
    /// <typeparam name="_SourceType">Type of elements</typeparam>
    /// <param name="items">Collection of elements</param>
    /// <param name="toString">Mapping function from element to string</param>
    /// <param name="separator">Separating string</param>
    /// <returns>Joined string</returns>
    public static string JoinStrings<_SourceType>(IEnumerable<_SourceType> items, Projection<_SourceType, string> toString, string separator = " ")
    {
        var result = new StringBuilder();
        foreach (_SourceType item in items)
        {
            // The separator depends on the builder already holding text, not on the item's
            // position. Items that map to "" at the start get no separator: mapping to "", "a",
            // "b" with " " gives "a b".
            if (result.Length != 0)
                result.Append(separator);
            result.Append(toString(item));
        }
        return result.ToString();
    }

    /// <summary>
    /// Converts enumerator to the dictionary
    /// </summary>
    /// <typeparam name="_KeyType">Key type</typeparam>
    /// <typeparam name="_ValueType">Value type</typeparam>
    /// <param name="keys">the enumerator</param>
    /// <param name="valueSelector">the conversion function</param>
    /// <returns>The dictionary</returns>
    public static Dictionary<_KeyType, _ValueType> ToDictionary<_KeyType, _ValueType>(IEnumerable<_KeyType> keys, Projection<_KeyType, _ValueType> valueSelector = null)
    {
        var result = new Dictionary<_KeyType, _ValueType>();
        if (keys != null)
        {
            // Keys are set through the indexer, so a duplicate key overwrites the earlier value
            // instead of throwing. Without a selector every value is default.
            foreach (_KeyType item in keys)
            {
                if (valueSelector == null)
                    result[item] = default(_ValueType);
                else
                    result[item] = valueSelector(item);
            }
        }
        return result;
    }

    public static Dictionary<_KeyType, _ValueType> ToDictionaryFromPairs<_KeyType, _ValueType, _InputType>(IEnumerable<_InputType> items, Projection<_InputType, KeyValuePair<_KeyType, _ValueType>> pairSelector = null)
    {
        var result = new Dictionary<_KeyType, _ValueType>();
        // A null item sequence gives an empty dictionary. When two pairs share a key, the later
        // pair's value replaces the earlier one.
        if (items != null)
            foreach (_InputType item in items)
            {
                var pair = pairSelector(item);
                result[pair.Key] = pair.Value;
            }
        return result;
    }

    public static Dictionary<string, _ValueType> ToDictionaryIgnoreCase<_ValueType>(IEnumerable<string> keys, bool caseSensitive, Projection<string, _ValueType> valueSelector = null)
    {
        // caseSensitive true selects invariant-culture comparison. False ignores case, so "Key"
        // and "key" share one entry and the later value replaces the earlier.
        var result = new Dictionary<string, _ValueType>(caseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase);
        if (keys != null)
        {
            foreach (string item in keys)
            {
                if (valueSelector == null)
                    result[item] = default(_ValueType);
                else
                    result[item] = valueSelector(item);
            }
        }
        return result;
    }

    /// <summary>
    /// Enumerates the items of a collection, skipping repeated ones
    /// </summary>
    /// <typeparam name="_KeyType">Type of items</typeparam>
    /// <param name="source">the collection</param>
    /// <returns>the enumerator</returns>
    public static IEnumerable<_KeyType> Distinct<_KeyType>(IEnumerable<_KeyType> source)
    {
        if (source == null)
            yield break;
        // The Dictionary serves only as a set. It cannot hold a null key, so null is tracked with
        // a separate flag and yielded at most once.
        var set = new Dictionary<_KeyType, bool>();
        var nullSeen = false;
        foreach (var item in source)
        {
            // The first occurrence of each item is yielded in source order, and later repeats are
            // skipped. Because this is an iterator, the set is rebuilt on each enumeration.
            if (item == null ? nullSeen : set.ContainsKey(item))
                continue;
            if (item == null)
                nullSeen = true;
            else
                set[item] = true;
            yield return item;
        }
    }

    /// <summary>
    /// Generates enumerator of integers between given constants inclusive.
    /// </summary>
    /// <param name="first">Begin integer</param>
    /// <param name="last">End integer</param>
    /// <returns>The enumerator</returns>
    public static IEnumerable<int> Range(int first, int last)
    {
        // Both ends are included, so Range(2, 4) yields 2, 3, 4. When first > last, nothing is
        // yielded.
        for (var i = first; i <= last; i++)
            yield return i;
    }

    public static _DestType[] RangeToArray<_DestType>(int first, int last, Projection<int, _DestType> selector)
    {
        // Eager form of Range. A reversed range gives an empty array.
        if (last < first)
            return new _DestType[] { };
        // The length is last - first + 1, and slot i - first holds selector(i). For example, (3,
        // 5) gives length 3 with result[0] = selector(3).
        var result = new _DestType[last - first + 1];
        for (var i = first; i <= last; i++)
            result[i - first] = selector(i);
        return result;
    }

    /// <summary>
    /// Compares arrays.
    /// </summary>
    /// <typeparam name="_Ty">Type of elements.</typeparam>
    /// <param name="first">First array.</param>
    /// <param name="second">Second array.</param>
    /// <param name="comparer">Equality comparer.</param>
    /// <returns>If equal - true, false otherwise.</returns>
    public static bool ArrayEquals<_Ty>(_Ty[] first, _Ty[] second, IEqualityComparer<_Ty> comparer = null)
    {
        // Null handling matches SequenceEqual. Lengths are compared before any elements.
        if (first == null && second == null)
            return true;
        if (first == null || second == null)
            return false;
        if (first.Length != second.Length)
            return false;
        if (comparer == null)
            comparer = EqualityComparer<_Ty>.Default;
        for (var i = 0; i < second.Length; i++)
            if (!comparer.Equals(first[i], second[i]))
                return false;
        return true;
    }

    public static bool BytesEqual(byte[] first, byte[] second)
    {
        // Same null and length rules as ArrayEquals, with direct byte comparison that stops at the
        // first mismatch.
        if (first == null && second == null)
            return true;
        if (first == null || second == null)
            return false;
        if (first.Length != second.Length)
            return false;
        for (var i = 0; i < second.Length; i++)
            if (first[i] != second[i])
                return false;
        return true;
    }

    /// <summary>
    /// Imitates actions of a source collection to the destination list - adds, removes, replaces, moves and clears the whole collection.
    /// </summary>
    /// <typeparam name="TSource">Source collection item.</typeparam>
    /// <typeparam name="TDest">Destination list item.</typeparam>
    /// <param name="source">Source collection.</param>
    /// <param name="e">Collection event.</param>
    /// <param name="destination">Destination list.</param>
    /// <param name="converter">Converter between items.</param>
    public static void ApplyCollectionChange<TSource, TDest>(ObservableCollection<TSource> source, NotifyCollectionChangedEventArgs e, IList<TDest> destination, Func<TSource, TDest> converter)
    {
        var singleIndex = 0;
        // The destination must be index-aligned with the collection that raised the event, because
        // every case reuses the event's indexes directly on the destination.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                // New items are inserted one after another from NewStartingIndex so their order is
                // kept. OfType drops any item that is not a TSource.
                singleIndex = e.NewStartingIndex;
                foreach (var item in e.NewItems.OfType<TSource>())
                    destination.Insert(singleIndex++, converter(item));
                break;
            case NotifyCollectionChangedAction.Remove:
                // Removes from the highest index down to OldStartingIndex so earlier positions do
                // not shift before they are removed. For OldStartingIndex 2 with 3 old items, it
                // removes 4, then 3, then 2.
                singleIndex = e.OldStartingIndex + e.OldItems.Count - 1;
                while (singleIndex >= e.OldStartingIndex)
                    destination.RemoveAt(singleIndex--);
                break;
            case NotifyCollectionChangedAction.Replace:
                // Each new item is converted and overwrites the slot at OldStartingIndex plus its
                // offset. The list length does not change.
                singleIndex = 0;
                while (singleIndex < e.NewItems.Count)
                {
                    destination[e.OldStartingIndex + singleIndex] = converter((TSource)e.NewItems[singleIndex]);
                    singleIndex++;
                }
                break;
            case NotifyCollectionChangedAction.Move:
                // Only single-item moves are handled, and multi-item moves throw.
                if (e.OldItems.Count != 1)
                    throw new Exception("Moving multiple items is not implemented");
                // An ObservableCollection destination uses its own Move so that it raises a single
                // Move notification instead of a Remove and an Add.
                var asObservable = destination as ObservableCollection<TDest>;
                if (asObservable != null)
                {
                    asObservable.Move(e.OldStartingIndex, e.NewStartingIndex);
                    break;
                }
                // The existing converted item is moved as is, not converted again. Removing it
                // first lets NewStartingIndex be read in the already shortened list.
                var moved = destination[e.OldStartingIndex];
                destination.RemoveAt(e.OldStartingIndex);
                singleIndex = e.NewStartingIndex;
                destination.Insert(singleIndex, moved);
                break;
            case NotifyCollectionChangedAction.Reset:
                // Reset only clears the destination, which stays empty after this call.
                destination.Clear();
                break;
            default:
                break;
        }
    }

    public static _Ty[] ConcatArrays<_Ty>(_Ty[] first, _Ty[] second)
    {
        // Returns null only when both arrays are null. A single null array counts as empty, and
        // the result is always a new array with first's items followed by second's.
        if (first == null && second == null)
            return null;
        var firstLength = first == null ? 0 : first.Length;
        var secondLength = second == null ? 0 : second.Length;
        var result = new _Ty[firstLength + secondLength];
        if (firstLength != 0)
            first.CopyTo(result, 0);
        if (secondLength != 0)
            second.CopyTo(result, firstLength);
        return result;
    }

    /// <summary>
    /// Type of conversion between two types.
    /// </summary>
    /// <typeparam name="_SourceType">Source type.</typeparam>
    /// <typeparam name="_DestType">Destination type.</typeparam>
    /// <param name="source">Source object.</param>
    /// <returns>Destination object.</returns>
    public delegate _DestType Projection<_SourceType, _DestType>(_SourceType source);

    /// <summary>
    /// Argumentless procedure.
    /// </summary>
    /// <typeparam name="_ReturnType">Return type.</typeparam>
    /// <returns>Result.</returns>
    public delegate _ReturnType Factory<_ReturnType>();

    /// <summary>
    /// Procedure with single argument.
    /// </summary>
    /// <typeparam name="_ArgType">Argument type.</typeparam>
    /// <param name="arg">Argument.</param>
    public delegate void Consumer<_ArgType>(_ArgType arg);
}
