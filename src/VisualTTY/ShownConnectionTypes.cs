/*
 * Three per-kind connection flags and the two connection sort orders.
 */
namespace VisualTTY
{
	public class ShownConnectionTypes
	{
		public bool SSH, Serial, Telnet;
	}

	public enum ConnectionSortMode
	{
		LastUse,
		Name,
	}
}
