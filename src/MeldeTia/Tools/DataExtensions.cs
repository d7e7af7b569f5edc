/*
 * Extension helpers for collections, dictionaries, strings and byte arrays, most of which turn
 * null or out-of-range input into a neutral result (an empty sequence, a default value, null or
 * -1) instead of an exception. The methods are stateless and independent of one another. The
 * dictionary helpers look a key up with TryGetValue and write only on a miss. Subtract uses the
 * nested comparer so that null and empty string values count as equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MeldeTia.Tools
{
	public static class DataExtensions
	{
		/// <summary>
		/// Returns a fresh empty array for null so callers can enumerate without a null check.
		/// </summary>
		public static IEnumerable<_Ty> EnsureNotNull<_Ty>(this IEnumerable<_Ty> coll) =>
			coll ?? new _Ty[0];

		public static IEnumerable EnsureNotNull(this IEnumerable coll) =>
			coll ?? new object[0];

		public static bool IsNullOrEmpty<_Ty>(this _Ty[] coll) => coll == null || coll.Length == 0;
		public static bool IsNullOrEmpty<_Ty>(this List<_Ty> coll) => coll == null || coll.Count == 0;


		/// <summary>
		/// Reads within bounds only; a null array or an index outside 0..Length-1 yields default,
		/// so a stored default and a miss look the same.
		/// </summary>
		public static _Ty TryGet<_Ty>(this _Ty[] arr, int index)
		{
			if (arr == null || index < 0 || index >= arr.Length)
				return default(_Ty);
			return arr[index];
		}

		public static void TrySet<_Ty>(this _Ty[] arr, int index, _Ty value)
		{
			if (arr == null || index < 0 || index >= arr.Length)
				return;

			arr[index] = value;
		}

		/// <summary>
		/// Nullable variant for value types: null means out of range, so a stored 0 stays
		/// distinguishable from a miss.
		/// </summary>
		public static _Ty? TryGet2<_Ty>(this _Ty[] arr, int index) where _Ty : struct
		{
			if (arr == null || index < 0 || index >= arr.Length)
				return null;
			return arr[index];
		}

		public static _Ty TryGet<_Ty>(this List<_Ty> arr, int index)
		{
			if (arr == null || index < 0 || index >= arr.Count)
				return default(_Ty);
			return arr[index];
		}

		public static bool AddIfNotNull<_Ty>(this List<_Ty> list, _Ty value) where _Ty : class
		{
			if (value == null)
				return false;
			list.Add(value);
			return true;
		}

		public static bool HasData<_Ty>(this _Ty[] array)
		{
			if (array == null) return false;
			return array.Length != 0;
		}

		/// <summary>
		/// Builds a new lazy sequence and leaves the source untouched; a null source becomes a
		/// one-element sequence.
		/// </summary>
		public static IEnumerable<_Ty> AppendSlow<_Ty>(this IEnumerable<_Ty> coll, _Ty element)
		{
			if (coll == null)
				return new _Ty[] { element };
			return coll.Concat(new _Ty[] { element });
		}

		/// <summary>
		/// Copies into a new array one longer than the source, so the caller must use the returned
		/// array.
		/// </summary>
		public static _Ty[] AppendSlow<_Ty>(this _Ty[] coll, _Ty element)
		{
			if (coll == null)
				return new _Ty[] { element };
			return coll.Concat(new _Ty[] { element }).ToArray();
		}

		public static IEnumerable<_Ty> PrependSlow<_Ty>(this IEnumerable<_Ty> coll, _Ty element)
		{
			return new _Ty[] { element }.Concat(coll);
		}

		public static IEnumerable<_Ty> WhereNotNull<_Ty>(this IEnumerable<_Ty> coll) where _Ty : class
		{
			return coll.Where(x => x != null);
		}

		public static _Ty[] WhereNotNullArray<_Ty>(this IEnumerable<_Ty> coll) where _Ty : class
		{
			return coll.Where(x => x != null).ToArray();
		}

		/// <summary>
		/// A null source gives an empty array rather than null.
		/// </summary>
		public static _Target[] ArraySelect<_Source, _Target>(this IEnumerable<_Source> coll, Func<_Source, _Target> selector)
			=> coll?.Select(selector)?.ToArray() ?? new _Target[0];

		public static _Source[] ArrayWhere<_Source>(this IEnumerable<_Source> coll, Func<_Source, bool> predicate)
			=> coll?.Where(predicate)?.ToArray() ?? new _Source[0];

		public static IEnumerable<string> ExceptNullOrEmpty(this IEnumerable<string> coll)
			=> coll.Where(x => !string.IsNullOrEmpty(x));

		public static _Value GetOrDefault<_Key, _Value>(this Dictionary<_Key, _Value> dict, _Key key)
		{
			if (dict.TryGetValue(key, out var result))
				return result;
			return default(_Value);
		}

		/// <summary>
		/// Inserts a default-constructed value only when the key is missing and returns that same
		/// stored instance, so later calls share it.
		/// </summary>
		public static _Value GetOrInsertNew<_Key, _Value>(this Dictionary<_Key, _Value> dict, _Key key)
			where _Value : new()
		{
			if (dict.TryGetValue(key, out var result))
				return result;
			return dict[key] = new _Value();
		}

		public static _Value GetOrInsertNew<_Key, _Value>(this OrderedDictionary<_Key, _Value> dict, _Key key, object p)
			where _Value : new()
		{
			if (dict.TryGetValue(key, out var result))
				return result;
			return dict[key] = new _Value();
		}

		/// <summary>
		/// The creator receives the key and runs only on a miss; its result is stored before being
		/// returned.
		/// </summary>
		public static _Value GetOrInsert<_Key, _Value>(this Dictionary<_Key, _Value> dict, _Key key, Func<_Key, _Value> creator)
		{
			if (dict.TryGetValue(key, out var result))
				return result;
			return dict[key] = creator(key);
		}

		public static _Value GetOrInsert<_Key, _Value>(this OrderedDictionary<_Key, _Value> dict, _Key key, Func<_Key, _Value> creator)
		{
			if (dict.TryGetValue(key, out var result))
				return result;
			return dict[key] = creator(key);
		}

		/// <summary>
		/// Later items overwrite earlier ones with the same key instead of throwing, so keys [1, 1]
		/// keep the second item. A null source gives an empty dictionary.
		/// </summary>
		public static Dictionary<_Key, _Value> ToOverridingDictionary<_Key, _Value>(this IEnumerable<_Value> coll, Func<_Value, _Key> keySelector, IEqualityComparer<_Key> comparer = null)
		{
			Dictionary<_Key, _Value> ret = comparer == null ? new Dictionary<_Key, _Value>() : new Dictionary<_Key, _Value>(comparer);
			if (coll != null)
			{
				foreach (var x in coll)
					ret[keySelector(x)] = x;
			}
			return ret;
		}

		public static Dictionary<_Key, _Value> ToOverridingDictionary<_Key, _Value, _Source>(this IEnumerable<_Source> coll, Func<_Source, _Key> keySelector, Func<_Source, _Value> valueSelector, IEqualityComparer<_Key> comparer = null)
		{
			Dictionary<_Key, _Value> ret = comparer == null ? new Dictionary<_Key, _Value>() : new Dictionary<_Key, _Value>(comparer);
			if (coll != null)
			{
				foreach (var x in coll)
					ret[keySelector(x)] = valueSelector(x);
			}
			return ret;
		}

		public static HashSet<_Ty> ToHashSet<_Ty>(this IEnumerable<_Ty> coll, IEqualityComparer<_Ty> comparer = null)
		{
			var ret = comparer == null ? new HashSet<_Ty>() : new HashSet<_Ty>(comparer);
			if (coll != null)
			{
				foreach (var x in coll)
					ret.Add(x);
			}
			return ret;
		}

		public static HashSet<_Ty> ToHashSet2<_Ty>(this IEnumerable<_Ty> coll, IEqualityComparer<_Ty> comparer = null)
		{
			return coll.ToHashSet(comparer);
		}
		public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);
		/// <summary>
		/// Trims first, so a whitespace-only string counts as trivial and null is handled through
		/// the null-conditional.
		/// </summary>
		public static bool IsNonTrivial(this string str) => !string.IsNullOrEmpty(str?.Trim());
		public static string ReplaceIfNullOrEmpty(this string str, string anotherStr) => string.IsNullOrEmpty(str) ? anotherStr : str;
		public static string WithForwardSlashes(this string str) => str?.Replace('\\', '/');
		public static string NullIfEmpty(this string str) => string.IsNullOrEmpty(str) ? null : str;
		public static Ty[] NullIfEmpty<Ty>(this Ty[] arr) => arr.Length == 0 ? null : arr;

		public static string[] SplitRemovingEmpty(this string str, params char[] separator)
		{
			return str.Split(separator, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// A null or empty needle matches anything, even a null haystack; otherwise the match
		/// ignores case under the invariant culture.
		/// </summary>
		public static bool ContainsInsensitive(this string str, string str2)
		{
			if (string.IsNullOrEmpty(str2))
				return true;
			if (str == null)
				return false;
			return str.IndexOf(str2, StringComparison.InvariantCultureIgnoreCase) != -1;
		}

		/// <summary>
		/// Uses Compare rather than Equals, so two nulls compare as equal.
		/// </summary>
		public static bool EqualsInsensitive(this string str, string str2)
		{
			return StringComparer.InvariantCultureIgnoreCase.Compare(str, str2) == 0;
		}

		public static string UpcaseFirstLetter(this string str)
		{
			if (string.IsNullOrEmpty(str))
				return str;
			// Upper-cases under the current culture: "abc" becomes "Abc".
			return char.ToUpper(str[0]) + str.Substring(1);
		}

		public static string OverrideIfDefault(this string str, string value)
		{
			if (string.IsNullOrEmpty(str))
				return value;
			return str;
		}

		/// <summary>
		/// Returns the position of the first item that satisfies the predicate, or null rather than
		/// -1 when nothing matches.
		/// </summary>
		public static int? IndexOf<_Ty>(this IEnumerable<_Ty> coll, Func<_Ty, bool> predicate)
		{
			int idx = 0;
			foreach(var item in coll)
			{
				if (predicate(item))
					return idx;
				idx++;
			}
			return null;
		}

		/// <summary>
		/// Returns null for an empty sequence, where Max alone would throw.
		/// </summary>
		public static int? MaxOrDefault<_Ty>(this IEnumerable<_Ty> coll, Func<_Ty, int> selector)
		{
			if (coll.ToArray().Length == 0)
				return null;
			return coll.Max(selector);
		}

		/// <summary>
		/// Treats null and "" as the same string for both equality and hashing, so the two stay
		/// consistent.
		/// </summary>
		class NullEqualsEmptyComparer : IEqualityComparer<string>
		{
			public static NullEqualsEmptyComparer Instance = new NullEqualsEmptyComparer();
			public bool Equals(string x, string y) => StringComparer.InvariantCulture.Equals(x ?? "", y ?? "");
			public int GetHashCode(string obj) => StringComparer.InvariantCulture.GetHashCode(obj ?? "");
		}

		/// <summary>
		/// Removes each key whose current value equals the given value; a key whose value differs
		/// is kept. Example: {a:"", b:"x"} minus {a:null, b:"y"} leaves {b:"x"}.
		/// </summary>
		public static Dictionary<_Key, _Value> Subtract<_Key, _Value>(this Dictionary<_Key, _Value> dict, IEnumerable<KeyValuePair<_Key, _Value>> values)
		{
			// With no values the same instance comes back; otherwise a copy is built and the input
			// dictionary is left unchanged.
			if (values == null)
				return dict;
			Dictionary<_Key, _Value> ret = new Dictionary<_Key, _Value>(dict);
			IEqualityComparer<_Value> comparer = EqualityComparer<_Value>.Default;
			if (typeof(_Value) == typeof(string))
				comparer = (IEqualityComparer<_Value>)NullEqualsEmptyComparer.Instance;

			foreach (var x in values)
			{
				if (ret.TryGetValue(x.Key, out var currentValue) && comparer.Equals(currentValue, x.Value))
					ret.Remove(x.Key);
			}
			return ret;
		}

		/// <summary>
		/// Scans from startIndex over at most maxLength bytes and returns the absolute index of the
		/// first match, or -1.
		/// </summary>
		public static int IndexOf(this byte[] array, byte value, int startIndex = 0, int maxLength = int.MaxValue)
		{
			// With the default maxLength and startIndex > 0 the sum wraps negative, and the check
			// below then falls back to array.Length. Example: start 2, maxLength 3 on 10 bytes
			// scans indexes 2 to 4.
			int maxIndex = startIndex + maxLength;
			if (maxIndex < startIndex || (array != null && maxIndex > array.Length))
				maxIndex = array.Length;
			for (int i = startIndex; i < maxIndex; i++)
				if (array[i] == value)
					return i;
			return -1;
		}
	}
}
