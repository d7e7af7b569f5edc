namespace MeldeTia
{
	//The optional native regex engine of SerializableRegex
	public interface ISerializedRegexMatch
	{
		bool Success { get; }
		MatchGroup[] Groups { get; }
	}

	public interface IRemoteSession
	{
		/// <summary>
		/// The number of groups, used to size the array passed to Enumerate.
		/// </summary>
		int Count { get; }
		/// <summary>
		/// Fills groups in place (groupCount is its length) and returns whether the string matched.
		/// </summary>
		bool Enumerate(string str, MatchGroup[] groups, int groupCount);
		bool Exists(string str);
	}

	public interface IRemoteFactory
	{
		IRemoteSession Create(string expression, OpenFlags flags);
	}

	public enum OpenFlags
	{
		None,
		Enabled	//ignore case
	}
}
