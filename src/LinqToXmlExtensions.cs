/*
 * Extension helpers over System.Xml that filter XPath results to elements, so a single non-element
 * match becomes null, plus an attribute lookup that reports presence.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

public static class XmlExtensions
{
	public static IEnumerable<XmlElement> SelectElements(this XmlNode node, string path)
	{
		return node.SelectNodes(path).OfType<XmlElement>();
	}
	public static IEnumerable<XmlElement> SelectElementsNs(this XmlNode node, string path, XmlNamespaceManager namespaceManager)
	{
		return node.SelectNodes(path, namespaceManager).OfType<XmlElement>();
	}
	public static XmlElement SelectElement(this XmlNode node, string path)
	{
		return node.SelectSingleNode(path) as XmlElement;
	}

	public static bool TryGetAttribute(this XmlElement n, string attribute, out string value)
	{
		// GetAttribute yields an empty string for a missing attribute, so an attribute that is
		// present but empty also returns false.
		value = n.GetAttribute(attribute);
		return !value.IsNullOrEmpty();
	}
}
