using System.IO;

//Base of the readers that wrap a remote stream
abstract class StreamHolder
{
	/// <summary>
	/// Derived readers read from this stream; the base class itself never uses it.
	/// </summary>
	protected Stream BaseStream;
}
