using System.Xml;

namespace MeldeTia
{
	public class SerializableCompiledRegexWithIndex : SerializableCompiledRegex
	{
		public int PrimaryIndex;

		public override void ReadXml(XmlReader reader)
		{
			PrimaryIndex = int.Parse(reader.GetAttribute("PrimaryIndex"));
			base.ReadXml(reader);
		}
	}
}
