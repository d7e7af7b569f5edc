/*
 * Reads an optional PrimaryIndex attribute from the current element, then hands the reader to the
 * base class. When the attribute is absent, the field keeps its current value.
 */
using System.Xml;

namespace MeldeTia
{
	public class SerializableCompiledRegexWithIndex : SerializableCompiledRegex
	{
		public int PrimaryIndex;

		public override void ReadXml(XmlReader reader)
		{
			string primaryIndex = reader.GetAttribute("PrimaryIndex");
			if (primaryIndex != null) PrimaryIndex = int.Parse(primaryIndex);
			base.ReadXml(reader);
		}
	}
}
