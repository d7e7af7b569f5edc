/*
 * Wraps a regular expression that is loaded from XML and matched through either a pluggable native
 * engine or System.Text.RegularExpressions as the fallback. ReadXml reads the attributes,
 * including optional literal hint strings, then the element text, and hands them to SetRegex,
 * which picks the engine. Match and IsMatch first run the hints as a cheap prefilter and then
 * return results through ISerializedRegexMatch wrappers, so callers see the same shape from both
 * engines. Subclasses turn on case-insensitivity or read an extra index attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// One captured group; the MarshalAs attributes make it cross to native code as a BSTR and two
/// 32-bit ints, because the native engine fills arrays of this struct.
/// </summary>
[Serializable]
public struct MatchGroup
{
	[MarshalAs(UnmanagedType.BStr)] public string Value;
	[MarshalAs(UnmanagedType.I4)] public int Index;
	[MarshalAs(UnmanagedType.I4)] public int Length;

	public override string ToString() { return Value; }
}

namespace MeldeTia
{
	public class SerializableRegex : System.Xml.Serialization.IXmlSerializable
	{
		/// <summary>
		/// When set, this engine is used by every match call; _ManagedRegex is only built when this
		/// is null.
		/// </summary>
		private IRemoteSession _NativeRegex;
		/// <summary>
		/// Group count reported by the native engine, used to size the array it fills on each
		/// match.
		/// </summary>
		private int _FastRegexGroupCount;
		private System.Text.RegularExpressions.Regex _ManagedRegex;
		private string _Expression;
		private List<string> _Hints;
		/// <summary>
		/// Shared by all instances; when null, a request for the native engine quietly ends up with
		/// the managed one.
		/// </summary>
		public static IRemoteFactory NativeRegexEngine;
		internal Profiler.ProfilerScopeFactory ProfilerHandle;
		protected bool IsCaseInsensitive;

		/// <summary>
		/// With ignoreCase the managed regex gets only IgnoreCase; without it, only Compiled.
		/// </summary>
		protected void SetRegex(string str, bool ignoreCase, bool useNativeEngine)
		{
			_Expression = str;

			if (useNativeEngine)
			{
				_NativeRegex = NativeRegexEngine?.Create(str, ignoreCase ? OpenFlags.Enabled : OpenFlags.None);
				if (_NativeRegex != null) _FastRegexGroupCount = _NativeRegex.Count;
			}

			//managed engine as the fallback
			if (_NativeRegex == null)
				_ManagedRegex = new System.Text.RegularExpressions.Regex(str, ignoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.Compiled);
		}

		public override string ToString() { return _Expression ?? "empty"; }

		public SerializableRegex() { }
		public SerializableRegex(string regex) { SetRegex(regex, false, false); }

		public System.Xml.Schema.XmlSchema GetSchema() { return null; }

		public virtual void ReadXml(System.Xml.XmlReader reader)
		{
			// Attributes are read before ReadElementContentAsString, because that call moves the
			// reader past the element and its attributes.
			bool useFastRegex = reader.GetAttribute("UseNativeEngine") == "1";
			string hint = reader.GetAttribute("Hint");
			if (!string.IsNullOrEmpty(hint))
			{
				_Hints = new List<string>();
				// Hints are read as Hint, Hint2, Hint3 and so on, stopping at the first missing or
				// empty one: with Hint, Hint2 and Hint4 present, only two hints are kept.
				int hintIndex = 2;
				while (!string.IsNullOrEmpty(hint))
				{
					_Hints.Add(hint);
					hint = reader.GetAttribute("Hint" + hintIndex);
					hintIndex++;
				}
			}
			SetRegex(reader.ReadElementContentAsString(), IsCaseInsensitive, useFastRegex);
		}

		/// <summary>
		/// Returns true when there are no hints, the input is null, or any hint occurs as an
		/// ordinal substring; a false result lets Match and IsMatch skip the regex entirely.
		/// </summary>
		public bool HintMatches(string str)
		{
			if (_Hints == null || str == null) return true;
			foreach (string hint in _Hints)
				if (str.Contains(hint)) return true;
			return false;
		}

		/// <summary>
		/// Writes only the expression text, without the hint or engine attributes.
		/// </summary>
		public void WriteXml(System.Xml.XmlWriter writer)
		{
			if (_Expression != null)
				writer.WriteString(_Expression);
		}

		/// <summary>
		/// Shared failed match returned when the hint prefilter rejects the input, so no wrapper is
		/// allocated.
		/// </summary>
		private static readonly DummyMatchImpl DummyMatch = new DummyMatchImpl();

		private class DummyMatchImpl : ISerializedRegexMatch
		{
			bool ISerializedRegexMatch.Success { get { return false; } }
			MatchGroup[] ISerializedRegexMatch.Groups { get; } = new MatchGroup[0];
		}

		public virtual ISerializedRegexMatch Match(string str)
		{
			// ProfilerHandle is optional; with a null handle the using block disposes nothing.
			using (ProfilerHandle?.Begin(str, true))
			{
				if (str == null) str = "";

				if (!HintMatches(str)) return DummyMatch;
				if (_NativeRegex != null)
				{
					// A fresh group array is created per call because the returned wrapper keeps a
					// reference to it.
					var groups = new MatchGroup[_FastRegexGroupCount];
					return new FastMatchWrapper(_NativeRegex.Enumerate(str, groups, groups.Length), groups);
				}
				else return new SlowMatchWrapper(_ManagedRegex?.Match(str));
			}
		}

		public virtual bool IsMatch(string str)
		{
			using (ProfilerHandle?.Begin(str, false))
			{
				if (str == null) str = "";

				if (!HintMatches(str)) return false;
				if (_NativeRegex != null) return _NativeRegex.Exists(str ?? "");
				else return _ManagedRegex?.IsMatch(str ?? "") ?? false;
			}
		}

		private class SlowMatchWrapper : ISerializedRegexMatch
		{
			private System.Text.RegularExpressions.Match _Match;
			private MatchGroup[] _CachedGroups;

			public SlowMatchWrapper(System.Text.RegularExpressions.Match match) { _Match = match; }

			private MatchGroup TranslateGroup(System.Text.RegularExpressions.Group g)
			{
				return new MatchGroup() { Index = g.Index, Length = g.Length, Value = g.Value };
			}

			bool ISerializedRegexMatch.Success { get { return _Match?.Success ?? false; } }
			MatchGroup[] ISerializedRegexMatch.Groups
			{
				get
				{
					// Groups are translated once on first access and cached; a null managed match
					// yields an empty array.
					if (_CachedGroups == null)
						_CachedGroups = _Match?.Groups?.OfType<System.Text.RegularExpressions.Group>()?.Select(TranslateGroup)?.ToArray() ?? new MatchGroup[0];
					return _CachedGroups;
				}
			}
		}

		private class FastMatchWrapper : ISerializedRegexMatch
		{
			public FastMatchWrapper(bool match, MatchGroup[] groups) { Success = match; Groups = groups; }
			public bool Success { get; }
			public MatchGroup[] Groups { get; }
		}
	}

	public class SerializableRegexNocase : SerializableRegex
	{
		public SerializableRegexNocase() { IsCaseInsensitive = true; }
	}

	public class SerializableRegexNocaseWithIndex : SerializableRegexNocase
	{
		/// <summary>
		/// Set from the PrimaryIndex attribute before base.ReadXml consumes the element; it stays
		/// unchanged when the attribute is absent, and int.Parse throws on a non-numeric value.
		/// </summary>
		public int PrimaryIndex;

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			string primaryIndex = reader.GetAttribute("PrimaryIndex");
			if (primaryIndex != null) PrimaryIndex = int.Parse(primaryIndex);
			base.ReadXml(reader);
		}
	}

	public class SerializableCompiledRegex : SerializableRegex
	{
		public SerializableCompiledRegex() { }
	}
}
