/*
 * Holds three public fields that XmlSerializer can map to XML elements; the constant FileName is
 * never serialized.
 */
using System;
using System.Xml.Serialization;

namespace VisualTTY
{
  public class SysrootInfo
  {
    public System.DateTime UpdateTime;
    public string          HostNameOfOrigin;
    public string[]        SynchronizedDirectories;

    [XmlIgnore]
    public const string    FileName = "SysrootInfo.xml";
  }
}
